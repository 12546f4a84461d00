using Melmedex.DataModel.Core;

namespace Melmedex.Application.Azure
{
  /// <summary>
  /// Container URI and blob directory prefix used by BlobSessionDataStore.
  /// </summary>
  public class BlobSessionDataStoreSettings : DataStoreSettings
  {
    public string ContainerUri
    {
      get;
      set;
    }

    public string Directory
    {
      get;
      set;
    }
  }
}
