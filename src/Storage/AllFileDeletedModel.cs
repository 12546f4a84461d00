// ReSharper disable InconsistentNaming

namespace Melmedex.Application.Azure.Storage
{
    /// <summary>
    /// Plain data carrier for a user id and key with a success flag and error text; it has no
    /// behaviour.
    /// </summary>
    public class AllFileDeletedModel
    {
        public string UserId { get; set; }
        public string Key { get; set; }
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }
}
