using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Melmedex.Tools.Common;

namespace Melmedex.Storage.Core
{
    public class FileDetails
    {
        public string Name { get; set; }
        public string FullName { get; set; }
        public long Size { get; set; }
        public DateTime LastModifiedUtc { get; set; }
        public bool Encrypted { get; set; }
    }

    /// <summary>
    /// The sub-folder names and the files of one folder.
    /// </summary>
    public class FolderContent
    {
        public List<string> Folders { get; set; } = new List<string>();
        public List<FileDetails> Files { get; set; } = new List<FileDetails>();
    }

    /// <summary>
    /// An item chosen in a folder view.
    /// </summary>
    public class FolderContentItem
    {
    }

    public class StorageApiSettings : ServiceSettings
    {
        public StorageApiSettings()
        {
            ServiceType = typeof(StorageApi).GetTypeAndAssemblyName();
        }
    }

    /// <summary>
    /// The platform's file storage: files of a storage id, listed, linked and deleted.
    /// </summary>
    public abstract class StorageApi : Service
    {
        protected StorageApi(StorageApiSettings settings) : base(settings)
        {
        }

        public abstract void DeleteFile(string storageId, string file);

        /// <summary>
        /// A link that reads the file.
        /// </summary>
        public abstract Task<string> GetReferenceAsync(string storageId, string file);

        public abstract Task<FolderContent> ListFolderAsync(string storageId, string folder);
    }
}
