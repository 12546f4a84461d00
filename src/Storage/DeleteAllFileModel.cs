/*
 * Plain request data carrying a single target user id, with no behaviour.
 */
namespace Melmedex.Application.Azure.Storage
{
    public class DeleteAllFileModel
    {
        public string TargetUserId { get; set; }
    }
}
