// The module's example: the host's part of an encrypted session upload and download, against
// Azurite and the stand-in server (run it with: stubs/run dotnet run --project example [folder]).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Melmedex.Application.Azure;
using Melmedex.Application.Core;
using Melmedex.DataModel.Core;
using Melmedex.HPC.Users;
using Melmedex.Permissions.Core;
using Melmedex.Tools.Common;
using MongoDb;
using PrivateAzureTools;

// The key vault address given to the session manager below. The port comes from STANDIN_PORT, or
// 10050 when it is unset.
var vault = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("STANDIN_PORT") ?? "10050");
// The one shared collection that StatsHelper and SessionSummary also read services from.
var services = ServiceCollection.Instance;
// The services a module service requires are registered before it.
foreach (var settings in new ServiceSettings[]
{
    new DataStoreServiceSettings(),
    new AzureDbServiceSettings()
    {
        Storages = { new StorageInfo() { Name = "local", Region = "local", ConnectionString = "UseDevelopmentStorage=true" } },
        RegionConfigs = { new RegionConfig() { Region = "local", EncryptionLevel = EncryptionLevel.MandatoryClientsideEncryption } }
    },
    new AzureStorageHelperSettings(),
    new UserManagerSettings(),
    new PermissionsServiceSettings(),
    new DecryptorServiceSettings() { Plugins = { ["acc"] = typeof(ACCKeyDecryptorPlugin).GetTypeAndAssemblyName() } },
    new AzureSessionManagerSettings() { KeyVaultUrl = vault },
    new ApplicationsServiceSettings() { Applications = { new Melmedex.Application.Core.Application() { Id = "example", Name = "Example", Version = "1" } } },
})
    await services.AddServiceAsync(settings);

var apps = services.GetService<ApplicationsService>();
// "local" matches the Region of the only storage and region config registered above.
var options = new Dictionary<string, object>() { ["region"] = "local" };
// The cast throws InvalidCastException if the registered session manager creates a session of
// another class.
var session = (AzureSession)await apps.InitSessionAsync("example", apps.GetApplication("example"), "example-user", "example", options);
Console.WriteLine($"Session {session.GetId()} in storage {session.StorageName}, user key version {session.PublicKeyVersion}");

// The folder to upload is the first argument, or a temporary folder named after the session id.
var source = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "melmedex-example-" + session.GetId());
// Sample files are written only when no folder was given. output.csv holds 1 to 1000, one per line
// with no final newline, inside a subfolder.
if (args.Length == 0)
{
    Directory.CreateDirectory(Path.Combine(source, "results"));
    File.WriteAllText(Path.Combine(source, "input.txt"), "Example input\n");
    File.WriteAllText(Path.Combine(source, "results", "output.csv"), string.Join("\n", Enumerable.Range(1, 1000)));
}

// A fresh AES key, wrapped with the user's public key as the accek_acc_<key version> metadata.
var aes = Aes.Create();
// The IV is wrapped as well as the key. "acc" is the same name the ACCKeyDecryptorPlugin is
// registered under above.
var keys = new Dictionary<string, Tuple<byte[], byte[]>>()
{
    ["accek_acc_" + session.PublicKeyVersion] = Tuple.Create(session.EncryptSymmetricKey(aes.Key), session.EncryptSymmetricKey(aes.IV))
};
var up = await AzureHelper.UploadFolderToAzureAsync(session, session.ContainerUri, source, "data", false, aes: aes, keys: keys);
Console.WriteLine($"Uploaded {up.TransCount} files ({up.BytesTransferred}) from {source}, encrypted");

// The callback drops every message it is given.
var listing = await AzureHelper.ListFolderContentAsync(new Uri(session.ContainerUri), "data", null, null, true, msg => { });
foreach (var file in listing.Files)
    Console.WriteLine($"  data/{file.Name}  {file.Size} bytes  encrypted: {file.Encrypted}");

// Trimming the slash turns "/tmp/x/" into "/tmp/x-copy" rather than "/tmp/x/-copy".
var target = source.TrimEnd('/') + "-copy";
// The using block disposes the decryptor as soon as the download ends.
using (var decryptor = services.GetService<DecryptorService>().CreateDecryptor())
{
    var down = await AzureHelper.DownloadFolderFromAzureAsync(session, session, new Uri(session.ContainerUri), false, "data", target, false, decryptor: decryptor);
    Console.WriteLine($"Downloaded {down.TransCount} files ({down.BytesTransferred}) to {target}, decrypted");
}
foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
{
    // The relative name, such as "results/output.csv", finds the matching file under the copy
    // folder.
    var name = Path.GetRelativePath(source, file);
    // Whole files are compared byte for byte. A file with no copy throws FileNotFoundException
    // here.
    var equal = File.ReadAllBytes(file).SequenceEqual(File.ReadAllBytes(Path.Combine(target, name)));
    Console.WriteLine($"  {name}: copy {(equal ? "equals" : "DIFFERS FROM")} the original");
}
