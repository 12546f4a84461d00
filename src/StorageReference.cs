/*
 * Defines the kinds of storage reference and a static check for whether a reference carries any
 * location data.
 */
namespace Melmedex.Application.Azure
{
    public class StorageReference
    {
        /// <summary>
        /// Checks by runtime type: a session reference needs a Session, a current-user reference a
        /// non-empty Region, and a generic reference either one of the two.
        /// </summary>
        public static bool IsNullOrEmpty(StorageReference storageReference)
        {
            if (storageReference == null)
                return true;

            if (storageReference is SessionStorageReference sessionRef)
                return sessionRef.Session == null;

            if (storageReference is CurrentUserStorageReference userStorageRef)
                return string.IsNullOrEmpty(userStorageRef.Region);

            if (storageReference is GenericStorageReference genericStorageRef)
                return genericStorageRef.Session == null  && string.IsNullOrEmpty(genericStorageRef.Region);

            // Any other subclass, or a plain StorageReference instance, throws
            // NotImplementedException.
            throw new System.NotImplementedException();
        }
    }

    public class SessionStorageReference : StorageReference
    {
        public AzureSession Session { get; set; }
    }

    public class CurrentUserStorageReference : StorageReference
    {
        public string Region { get; set; }
    }

    public class GenericStorageReference : StorageReference
    {
        public AzureSession Session { get; set; }
        public string Region { get; set; }

        public string CurrentFolder { get; set; }
        public Storage.Core.FolderContentItem[] SelectedItems { get; set; }
    }
}
