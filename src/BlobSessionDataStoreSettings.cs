using Melmedex.DataModel.Core;

namespace Melmedex.Application.Azure
{
  /// <summary>
  /// Container URI and blob directory prefix used by BlobSessionDataStore.
  /// </summary>
  public class BlobSessionDataStoreSettings : DataStoreSettings
  {
    /// <summary>
    /// Points these settings at BlobSessionDataStore as the store type they create.
    /// </summary>
    public BlobSessionDataStoreSettings()
    {
      Type = Tools.Common.TypeExtensions.GetTypeAndAssemblyName(typeof(BlobSessionDataStore));
    }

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
