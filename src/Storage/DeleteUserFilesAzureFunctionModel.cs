/*
 * Plain data holding a target user id plus a callback key and URL, with no behaviour.
 */
namespace Melmedex.Application.Azure.Storage
{
    public class DeleteUserFilesAzureFunctionModel
    {
        public string TargetUserId { get; set; }
        public string CallbackKey { get; set; }

        public string CallbackOnActionFinishUrl { get; set; }
    }
}
