/*
 * Moves files between local disk and an Azure Blob Storage container, lists the blobs under a name
 * prefix treated as a folder, deletes such prefixed blob sets and reads heartbeat blobs. Each
 * folder transfer starts a size worker, then runs an iterator that calls a per-file DoWork
 * delegate. Every delegate adds its bytes to one shared running total, which feeds the worker's
 * progress reports and the TransferData returned at the end. Downloads fetch an AES key for any
 * blob whose metadata has a key starting with "accek_" and decrypt after the transfer. Uploads
 * instead encrypt through a CryptoStream and then attach key metadata. Name filters are
 * semicolon-separated regular expressions that must match a whole name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Azure.Storage.Auth;
using Microsoft.Azure.Storage.DataMovement;
using Melmedex.Tools.Common;
using Melmedex.Monitoring.Core;
using Melmedex.Application.Core;
using Melmedex.Application.Analytics;
using Melmedex.Storage.Core;
using Newtonsoft.Json;
using System.Net.Http;

namespace Melmedex.Application.Azure
{

    /// <summary>
    /// Stateless static helpers: apart from the shared HttpClient field, every method builds its
    /// container and blob references from the URI or session it is given.
    /// </summary>
    public static class AzureHelper
    {
        static HttpClient _clientApps = new HttpClient();

        /// <summary>
        /// Splits the filter on ';' and anchors each piece with ^ and $, so "data_.*;.*\.csv" gives
        /// ^data_.*$ and ^.*\.csv$. Pieces are regular expressions, not wildcards, so "." matches
        /// any character. A null, empty or blank filter gives an empty list; callers read that as
        /// "match all" for includes and as "exclude nothing" for excludes.
        /// </summary>
        static IEnumerable<Regex> GetExactMatchRegex(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter)) 
                return new List<Regex>();
            return filter.Split(';').Select(f => new Regex(@"^" + f + @"$"));
        }

        /// <summary>
        /// Resolves a blob-relative name under a local folder, or throws IOException when it would
        /// land elsewhere. For a base of "C:\data", "sub/a.txt" gives "C:\data\sub\a.txt", while
        /// "../x.txt" resolves to "C:\x.txt" and throws. An absolute relativePath replaces the base
        /// in Path.Combine, so it passes only if it already lies under the folder.
        /// </summary>
        static string GetPathUnderFolder(string baseFolder, string relativePath)
        {
            var basePath = Path.GetFullPath(baseFolder);
            var fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
            // The trailing separator keeps a sibling such as "C:\data2\x" from passing as a child
            // of "C:\data". The comparison is ordinal, so it is case-sensitive. A relative path
            // that resolves to the folder itself has no trailing separator and is rejected.
            var prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(prefix, StringComparison.Ordinal))
                throw new IOException("Blob " + relativePath + " resolves outside of folder " + baseFolder + ".");
            return fullPath;
        }

        /// <summary>
        /// Downloads one blob from the container in session.ContainerUri into targetPath. Any
        /// failure comes back as an exception, so the result is always true when the method
        /// returns.
        /// </summary>
        public static async Task<bool> DownloadFileFromAzure(AzureSession session, string blobName, string targetPath)
        {
            // get storage handle a target container id + blob path
            CloudBlockBlob blockBlob = new CloudBlobContainer(new Uri(session.ContainerUri)).GetBlockBlobReference(blobName);
            // Create truncates an existing file, so no old trailing bytes stay after the download.
            using (FileStream outputStream = File.Create(targetPath))
            {
                await blockBlob.DownloadToStreamAsync(outputStream);
            }
            
            return true;
        }
        /// <summary>
        /// Uploads one local file as a block blob named blobName in the session's container. Errors
        /// come back as exceptions, never as a false result.
        /// </summary>
        public static async Task<bool> UploadFileToAzure(AzureSession session, string sourcePath, string blobName)
        {
            // get storage handle a target container id + blob path
            CloudBlockBlob blockBlob = new CloudBlobContainer(new Uri(session.ContainerUri)).GetBlockBlobReference(blobName);
            using (FileStream outputStream = File.OpenRead(sourcePath))
            {
                await blockBlob.UploadFromStreamAsync(outputStream);
            }

            return true;
        }

        /// <summary>
        /// Return blobs list of a folder.
        /// </summary>
        /// <param name="containerUri">A Uri to a container, to which a Shared Access token has been appended.</param>
        /// <param name="folderArg">The path of the folder to list in the container.</param>
        /// <param name="log">A function invoked to log intermediate steps, mostly for debugging.</param>
        /// <param name="filter">A string contains the filter that return file names should pass with ';' as spliter.</param>
        /// <returns></returns>
        public static async Task<FolderContent> ListFolderContentAsync(Uri containerUri, string folderArg, string filter, string exclude, bool flatList, Action<string> log)
        { 

            // The URI is expected to carry a Shared Access token, which is how the container
            // reference is authorised.
            return await ListFolderContentAsync(new CloudBlobContainer(containerUri), folderArg, filter, exclude, flatList, log);
        }

        /// <summary>
        /// Return blobs list of a folder.
        /// </summary>
        /// <param name="container">A Uri to a container, to which a Shared Access token has been appended.</param>
        /// <param name="folderArg">The path of the folder to list in the container.</param>
        /// <param name="flatList">Whether to use a flat list (with all sub-directories) or not.</param>
        /// <param name="log">A function invoked to log intermediate steps, mostly for debugging.</param>
        /// <param name="filter">A string contains the filter that return file names should pass with ';' as spliter.</param>
        /// <param name="exclude">A string that specified a filter used to exclude files out of the list</param>
        /// <returns></returns>
        public static async Task<FolderContent> ListFolderContentAsync(CloudBlobContainer container, string folderArg, string filter, string exclude, bool flatList, Action<string> log)
        {
            // Gathers the folders and files of every listing segment into one result.
            var dict = new FolderContent();

            try
            {
                // Each pass fetches one page and resumes from the token the previous page
                // returned. The loop ends when the service returns a null token. If any page
                // fails, the catch below logs the error and the pages gathered so far are returned
                // instead of an exception.
                BlobContinuationToken continuationToken = null;
                do
                {
                    var token = new FolderContent();
                    (continuationToken, token) = await ListFolderContentSegmentedAsync(container, folderArg, flatList, null, log, filter, exclude, continuationToken);
                    dict.Folders.AddRange(token.Folders);
                    dict.Files.AddRange(token.Files);
                    // NextMarker is null on the last page, so the final log line ends with an
                    // empty marker.
                    log.Invoke("Continuation token " + continuationToken?.NextMarker);
                } while (continuationToken != null);
            }
            catch (Exception ex)
            {
                log.Invoke(ex.Message);
                log.Invoke(ex.StackTrace);
            }

            return dict;
        }

        /// <summary>
        /// Returns the raw listing items of a folder across all pages, with no name filtering and
        /// no per-blob attribute fetch. An empty folderArg becomes a null prefix and lists the
        /// whole container. "reports" becomes "reports/", so blobs under "reports2/" are left out.
        /// </summary>
        public static async Task<List<IListBlobItem>> GetBlobItemsAsync(CloudBlobContainer container, string folderArg, bool flatList)
        {
            string folder = "";
            if (string.IsNullOrEmpty(folderArg))
                folder = null;
            else
                folder = folderArg + "/";

            BlobResultSegment resultSegment;
            BlobContinuationToken continuationToken = null;
            var blobItems = new List<IListBlobItem>();
            do
            {
                // With flatList true, every blob under the prefix comes back as a blob item. With
                // false, deeper levels come back as CloudBlobDirectory entries.
                resultSegment = await container.ListBlobsSegmentedAsync(folder, flatList, BlobListingDetails.None, null, continuationToken, null, null);
                continuationToken = resultSegment.ContinuationToken;
                blobItems.AddRange(resultSegment.Results);
            } while (continuationToken != null);

            return blobItems;
        }

        /// <summary>
        /// Lists one page of a folder and splits it into subfolder names and filtered file details.
        /// Names are relative to the folder. The returned token lets the caller ask for the next
        /// page, and a null token means the listing is complete.
        /// </summary>
        public static async Task<(BlobContinuationToken, FolderContent)> ListFolderContentSegmentedAsync(CloudBlobContainer container, 
            string folderArg,
            bool flatList,
            int? maxResults,
            Action<string> log,
            string filter,
            string exclude,
            BlobContinuationToken continuationToken)
        {
            string folder = "";
            if (string.IsNullOrEmpty(folderArg))
                folder = null;
            else
                folder = folderArg + "/";

            IEnumerable<Regex> filters = new List<Regex>();
            if (filter != null)
                filters = GetExactMatchRegex(filter);

            IEnumerable<Regex> excludes = new List<Regex>();
            if (exclude != null)
                excludes = GetExactMatchRegex(exclude);

            var resultSegment = await container.ListBlobsSegmentedAsync(folder, flatList, BlobListingDetails.None, maxResults, continuationToken, null, null);
            log.Invoke("Got list storage segment");
            var dict = new FolderContent();
            foreach (var item in resultSegment.Results)
            {
                if (item is CloudBlobDirectory dir)
                {
                    // A directory prefix "reports/2020/" under folder "reports/" becomes "2020/",
                    // and then "2020" once the slashes are removed. With no folder, the whole
                    // prefix is used.
                    if (folder != null)
                        dict.Folders.Add(dir.Prefix.Substring(folder.Length).Replace("/", ""));
                    else
                        dict.Folders.Add(dir.Prefix.Replace("/", ""));
                }
                else
                {
                    var file = (CloudBlob)item;
                    // Every listed name starts with the folder prefix; the name is what follows it.
                    var fileName = folder != null ? file.Name.Substring(folder.Length) : file.Name;
                    // A listing made with BlobListingDetails.None carries no metadata, so each
                    // blob costs one extra request here to get its metadata and properties.
                    await file.FetchAttributesAsync();
                    // With no include patterns every file starts as a match. Otherwise a file
                    // needs at least one pattern to match its relative name.
                    bool match = !filters.Any();
                    foreach (var f in filters)
                    {
                        if (f.IsMatch(fileName))
                        {
                            match = true;
                            break;
                        }
                    }
                    // Exclusions run after inclusions and win: a name matching both is dropped. In
                    // a flat listing the tested name keeps its inner slashes, for example
                    // "2020/a.csv".
                    foreach (var f in excludes)
                    {
                        if (f.IsMatch(fileName))
                        {
                            match = false;
                            break;
                        }
                    }
                    if (match)
                    {
                        // FullName is the blob's full URI. DateTimeOffset.DateTime keeps the clock
                        // time and drops the offset.
                        var fd = new FileDetails { Name = fileName, FullName = file.Uri.ToString(), Size = file.Properties.Length, LastModifiedUtc = file.Properties.LastModified.Value.DateTime, Encrypted = false };
                        foreach (var m in file.Metadata)
                        {
                            // A blob counts as encrypted when any metadata key starts with
                            // "accek_". This is the same test the download path uses to decide
                            // whether it needs a decryption key.
                            if (m.Key.StartsWith("accek_"))
                            {
                                fd.Encrypted = true;
                                break;
                            }
                        }
                        dict.Files.Add(fd);
                    }
                }
            }

            return (resultSegment.ContinuationToken, dict);
        }

        /// <summary>
        /// Download a blob folder from a given Azure Storage container.
        /// </summary>
        /// <param name="session">Session to debug messages.</param>
        /// <param name="containerUri">A Uri to a container, to which a Shared Access token has been appended.</param>
        /// <param name="blobName">The name of the folder in the container.</param>
        /// <param name="targetPath">The path to download the blob to.</param>
        /// <param name="parallel">When turn to true, the Azure transfert is done in parallel.</param>
        /// <param name="logFct">A function invoked to log intermediate steps, mostly for debugging.</param>
        public static TransferData DownloadFolderFromAzure(AzureSession session, AzureSession fsession, Uri containerUri,
            bool unzip, string blobName, string targetPath, bool parallel, string filter = null, string exclude = null, 
            DateTime? dateFilter = null, Decryptor decryptor = null, List<string> fileList = null,
            Func<string, Task> logFct = null, ComputeWorker.ProgressReportDelegate progressReportFct = null, ThreadReference progressThread = null, Func<string, double, Task> publishState = null,
            CancellationTokenSource cancellationSource = null)
        {
            // Runs the async version on the thread pool and blocks on Result. The caller's
            // synchronization context is then not needed to finish the await, and a failure
            // reaches the caller wrapped in an AggregateException.
            return Task.Run(async () => { return await DownloadFolderFromAzureAsync(session, fsession, containerUri,
                unzip, blobName, targetPath, parallel, filter, exclude, dateFilter, decryptor, fileList, logFct, progressReportFct, progressThread, publishState, cancellationSource).ConfigureAwait(false); }).Result;
        }

        /// <summary>
        /// Downloads every blob under blobName, or only the names in fileList, into targetPath.
        /// Each blob may be decrypted and gunzipped after it arrives. A size worker reports
        /// progress from the shared byte counter. Cancellation through cancellationSource ends the
        /// run with an "interrupted" message instead of an exception, and the returned TransferData
        /// holds the byte total, the rate and the file counts.
        /// </summary>
        public static async Task<TransferData> DownloadFolderFromAzureAsync(AzureSession session, AzureSession fsession, Uri containerUri, 
            bool unzip, string blobName, string targetPath, bool parallel, string filter = null, string exclude = null, 
            DateTime? dateFilter = null, Decryptor decryptor = null, List<string> fileList = null, 
            Func<string, Task> logFct = null, ComputeWorker.ProgressReportDelegate progressReportFct = null, ThreadReference progressThread = null, Func<string, double, Task> publishState = null,
            CancellationTokenSource cancellationSource = null)
        {
            var tData = new TransferData();

            if (session != null) session.LogDebugMessageAsync($"DefaultConnectionLimit={ServicePointManager.DefaultConnectionLimit}");
            // Expect100Continue lives on ServicePointManager and applies to the whole process. It
            // is switched off for the transfer and put back from saved near the end, so other
            // requests in the process see the change meanwhile.
            var saved = ServicePointManager.Expect100Continue;
            ServicePointManager.Expect100Continue = false;

            // The prefix is stripped from each blob name to get its path relative to targetPath.
            // It stays null when blobName is empty, so names are used whole.
            string folderPrefix = "";
            if (string.IsNullOrEmpty(blobName))
                folderPrefix = null;
            else
                folderPrefix = blobName + "/";

            IEnumerable<Regex> filters = new List<Regex>();
            if (filter != null)
                filters = GetExactMatchRegex(filter);

            IEnumerable<Regex> excludes = new List<Regex>();
            if (exclude != null)
                excludes = GetExactMatchRegex(exclude);

            var container = new CloudBlobContainer(containerUri);

            // length is the running byte total for the whole run. The progress callbacks and the
            // per-file code update it, and the final statistics read it.
            long length = 0;
            ThreadReference progThread = null;
            // A local source is created when none is given, so the iterator always gets a token,
            // though only this method can then cancel it.
            if (cancellationSource == null)
                cancellationSource = new CancellationTokenSource();
            if (session != null)
                progThread = session.DebugThread;
            var chrono = new Stopwatch();
            Directory.CreateDirectory(targetPath);
            // Keeps the thread-count settings from being logged again once a file has finished.
            bool firstFile = true;
            
            ComputeWorker sizeW;
            // The size worker and the iterator are chosen by the same test. With no fileList both
            // walk the folder with the date and regex filters; otherwise both use the explicit
            // list. The total and the processed set are therefore worked out the same way.
            if (fileList == null)
                sizeW = new ComputeBlobFolderSizeWorker(container, blobName, dateFilter, filters, excludes, progressThread, progThread, publishState, logFct, progressReportFct);
            else
                sizeW = new ComputeBlobFileListSizeWorker(container, blobName, fileList, progressThread, progThread, publishState, logFct, progressReportFct);

            using (sizeW)
            {
                // The worker is started before the iterator runs. It then receives cumulative byte
                // counts through SendProgressInfo, and the using block disposes it.
                sizeW.Start();     
                
                BlobIterator it;
                if (fileList == null)
                    it = new BlobFolderIterator(container, blobName, dateFilter, filters, excludes);
                else
                    it = new BlobFileListIterator(container, blobName, fileList);

                // Called by the iterator for each selected blob, with the run's cancellation
                // token.
                it.DoWork = async (file, ct) =>
                {
                    try
                    {
                        // This fills Properties.Length, used for the block size, and Metadata,
                        // used for the encryption key.
                        await file.FetchAttributesAsync();

                        // this is the configuration for downloading big files
                        var blockSize = 128L * 1024; // default to 128k

                        // sanity check to ensure the blob size isn't greater than what we can support
                        if (file.Properties.Length >= (blockSize * 50000))
                        {
                            blockSize = 4L * 1024 * 1024; // 4MB
                        }

                        // This test uses the block size already raised above, so it compares
                        // against 4 MiB × 50000 = 209,715,200,000 bytes. The first test compared
                        // against 128 KiB × 50000 = 6,553,600,000 bytes. A 10 GB blob therefore
                        // reads in 4 MiB blocks, and a 300 GB blob in 100 MiB blocks.
                        if (file.Properties.Length >= (blockSize * 50000))
                        {
                            blockSize = 100L * 1024 * 1024; // 100MB
                        }
                        file.StreamMinimumReadSizeInBytes = (int)blockSize;

                        // TransferManager.Configurations is static, so ParallelOperations is set
                        // process-wide and is reset for every file. A non-numeric
                        // ACC_TRANSFER_THREAD_COUNT makes int.Parse throw, and the catch at the
                        // end of the delegate logs and rethrows that. Without the variable, 4
                        // processors give 32 operations.
                        if (parallel)
                        {
                            var str = System.Environment.GetEnvironmentVariable("ACC_TRANSFER_THREAD_COUNT");
                            if (!string.IsNullOrWhiteSpace(str))
                            {
                                if (firstFile) if (session != null) session.LogDebugMessageAsync("ACC_TRANSFER_THREAD_COUNT is set to " + str);
                                TransferManager.Configurations.ParallelOperations = int.Parse(str);
                            }
                            else
                            {
                                int val = 8 * System.Environment.ProcessorCount;
                                TransferManager.Configurations.ParallelOperations = val;
                                if (firstFile)
                                {
                                    if (session != null) session.LogDebugMessageAsync($"ProcessorCount: {System.Environment.ProcessorCount}");
                                    if (session != null) session.LogDebugMessageAsync($"ParallelOperations: {val}");
                                }
                            }
                        }

                        // The context carries the progress handler and the checkpoint that a retry
                        // resumes from.
                        var context = new SingleTransferContext();

                        // The first metadata key starting with "accek_" selects a key lookup: by
                        // fsession when one is given, otherwise by user. The decryptor is
                        // dereferenced here, so callers must pass one whenever blobs may carry
                        // such metadata. Without such a key aes stays null and the file is copied
                        // as is.
                        Aes aes = null;
                        foreach (var m in file.Metadata)
                        {
                            if (m.Key.StartsWith("accek_"))
                            {
                                if (fsession != null)
                                {
                                    aes = await decryptor.GetSessionBlobKeyAsync(fsession, file.Name ?? "", file.Metadata);
                                }
                                else
                                {
                                    aes = await decryptor.GetUserBlobKeyAsync(file.Name ?? "", file.Metadata);
                                }
                                break;
                            }
                        }

                        // Each blob name is resolved under targetPath and rejected with an
                        // IOException if it would land outside it, for example a name holding
                        // "../". The name is taken after its leading "blobName/" prefix.
                        var pName = GetPathUnderFolder(targetPath, folderPrefix != null ? file.Name.Substring(folderPrefix.Length) : file.Name);

                        // With unzip on, a name ending in ".gz" is downloaded to a ".part" file
                        // and decompressed into the name without ".gz". For example
                        // "data/a.csv.gz" downloads to "data/a.csv.part" and ends as "data/a.csv".
                        bool fileUnzip = unzip && pName.EndsWith(".gz");

                        FileInfo fi;
                        if (fileUnzip)
                        {
                            pName = pName.Substring(0, pName.Length - 3);
                            fi = new System.IO.FileInfo(pName + ".part");
                        }
                        else
                        {
                            fi = new System.IO.FileInfo(pName);
                        }

                        // A stale file from an earlier run is removed first. The parent folder is
                        // created because blob names can hold subfolders.
                        if (fi.Exists) fi.Delete();
                        if (!fi.Directory.Exists) Directory.CreateDirectory(fi.Directory.FullName);

                        // BytesTransferred counts only this file, so the run total is the snapshot
                        // from before the file plus that count. For example, a snapshot of 10 MiB
                        // plus 3 MiB transferred gives 13 MiB. prev throttles reports to one per
                        // MiB gained.
                        long prevLen = length;
                        long prev = length;
                        context.ProgressHandler = new Progress<TransferStatus>((Microsoft.Azure.Storage.DataMovement.TransferStatus progress) =>
                        {
                            length = prevLen + progress.BytesTransferred;
                            if (length - prev >= 1024 * 1024)
                            {
                                prev = length;
                                sizeW.SendProgressInfo(length);
                            }
                            return;
                        });

                        if (session != null) session.LogDebugMessageAsync("Downloading file " + file.Name);

                        // Content MD5 checks are turned off for the download.
                        var options = new DownloadOptions() { DisableContentMD5Validation = true };
                        // An OperationCanceledException that did not come from ct, or an error
                        // holding an HttpRequestException or TimeoutException, is logged and
                        // retried. Any other error, or a cancellation through ct, is rethrown. The
                        // loop ends only on success or on one of those rethrows.
                        bool retry = true;
                        while (retry)
                        {
                            try
                            {
                                await TransferManager.DownloadAsync(file, fi.FullName, options, context, ct);
                                retry = false;
                            }
                            catch (OperationCanceledException ex)
                            {
                                if (ct.IsCancellationRequested)
                                {
                                    if (session != null) session.LogDebugMessageAsync($"Cancel requested.");
                                    throw;
                                }
                                if (session != null) session.LogDebugMessageAsync($"{ex}");
                            }
                            catch (Exception ex)
                            {
                                if (ExceptionsHelper.Contains<HttpRequestException>(ex) || ExceptionsHelper.Contains<TimeoutException>(ex))
                                {
                                    if (session != null) session.LogDebugMessageAsync($"{ex}");
                                }
                                else
                                    throw;
                            }
                            if (retry)
                            {
                                if (session != null) session.LogDebugMessageAsync($"Retry...");

                                // The new context is built from the last checkpoint so the
                                // transfer library can resume instead of starting over. The
                                // progress handler has to be attached again because it belongs to
                                // the old context.
                                var checkpoint = context.LastCheckpoint;
                                context = new SingleTransferContext(checkpoint);
                                context.ProgressHandler = new Progress<TransferStatus>((Microsoft.Azure.Storage.DataMovement.TransferStatus progress) =>
                                {
                                    length = prevLen + progress.BytesTransferred;
                                    if (length - prev >= 1024 * 1024)
                                    {
                                        prev = length;
                                        sizeW.SendProgressInfo(length);
                                    }
                                    return;
                                });
                            }
                        }

                        // When unzipping, the ".part" file is only read, so its handle can deny
                        // writers. Otherwise the same file is opened again for writing below, so
                        // the read handle must share ReadWrite.
                        var fs = fileUnzip ? FileShare.Read : FileShare.ReadWrite;
                        Stream readStream;
                        // The downloaded file holds ciphertext. Reading it through the
                        // CryptoStream yields plaintext.
                        if (aes != null)
                        {
                            if (session != null) session.LogDebugMessageAsync("Decrypt file " + file.Name);
                            var cryptoTransform = aes.CreateDecryptor();
                            var sr = fi.Open(FileMode.Open, FileAccess.Read, fs);
                            readStream = new CryptoStream(sr, cryptoTransform, CryptoStreamMode.Read);
                        }
                        else
                        {
                            if (session != null) session.LogDebugMessageAsync("No encryption for file " + file.Name);
                            readStream = fi.Open(FileMode.Open, FileAccess.Read, fs);
                        }                

                        // Without unzip, the content read from the file is written back into the
                        // same file from offset 0. Each chunk written was first produced from
                        // bytes already read off that file, so the write position stays at or
                        // behind the read position.
                        FileStream sf;
                        if (fileUnzip)
                        {
                            readStream = new System.IO.Compression.GZipStream(readStream, CompressionMode.Decompress);

                            var fi2 = new System.IO.FileInfo(pName);
                            sf = fi2.Open(FileMode.Create, FileAccess.Write);
                        }
                        else
                        {
                            sf = fi.Open(FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
                        }
                        long size = 0;

                        using (sf)
                        {
                            using (readStream)
                            {
                                // Copies in 128 KiB chunks and counts the bytes written, which
                                // gives the file's final length.
                                byte[] buffer = new byte[128 * 1024];
                                int numRead = 0;
                                while ((numRead = await readStream.ReadAsync(buffer, 0, buffer.Length, ct)) != 0)
                                {
                                    ct.ThrowIfCancellationRequested();
                                    size += numRead;
                                    await sf.WriteAsync(buffer, 0, numRead, ct);
                                }
                            }
                            await sf.FlushAsync(ct);
                            // Truncating to the written count drops trailing bytes left over when
                            // the decrypted content is shorter than the downloaded file. An
                            // unencrypted file copied onto itself keeps its length.
                            sf.SetLength(size);
                        }

                        // Once decompressed, the intermediate ".part" file is no longer needed.
                        if (fileUnzip && File.Exists(fi.FullName))
                            fi.Delete();

                        if (session != null) session.LogDebugMessageAsync(file.Name + " downloaded.");
                        // logFct receives the full blob name of each finished file.
                        logFct?.Invoke(file.Name ?? "");
                        sizeW.SendProgressInfo(length);

                        firstFile = false;
                    }
                    catch (Exception ex)
                    {
                        // The error is logged with the folder name and rethrown, so the iterator
                        // and the outer catch see the failure.
                        logFct?.Invoke($"Error while downloading {blobName}:\n{ex}");
                        throw;
                    }
                    return;
                };

                // The stopwatch covers only the iteration, not the size worker's setup.
                chrono.Start();
                try
                {
                    // Any exception that arrives after cancellation was requested is treated as an
                    // interruption. It is reported at 100% on progressThread, and the partial
                    // statistics are still returned. Every other exception propagates.
                    await it.Run(cancellationSource.Token);
                }
                catch (Exception)
                {
                    if (cancellationSource.IsCancellationRequested)
                    {
                        if (progressThread != null)
                        {
                            var pmsg = new ProgressMessage() { CurrentValue = 100, MinValue = 0, MaxValue = 100 };
                            pmsg.Message = "Download interrupted.";
                            await Melmedex.Monitoring.Core.Monitor.InstancePublishMessageAsync(progressThread, pmsg);
                        }
                    }
                    else
                        throw;
                }

                // The rate is computed from the elapsed time before the stopwatch is stopped.
                // Reading a running Stopwatch gives the time so far.
                tData.BytesTransferred = new ByteSize(length);
                sizeW.Stop(tData.BytesTransferred);
                tData.SkipCount = it.SkippedFileCount;
                tData.TransCount = it.ProcessedFileCount;
                tData.Ratio = new TransferRate(tData.BytesTransferred, chrono.ElapsedMilliseconds);
                chrono.Stop();
            }

            // A summary is written only when a log function was given, and each line is awaited in
            // order.
            if (logFct != null)
            {
                await logFct($"{tData.BytesTransferred}.");
                await logFct($"{tData.Ratio}.");
                await logFct($"{tData.TransCount} files downloaded.");
                await logFct($"{tData.SkipCount} files skipped.");
            }

            // Restores the process-wide setting changed at the start.
            ServicePointManager.Expect100Continue = saved;

            return tData;
        }

        /// <summary>
        /// Upload a local folder to Azure Storage.
        /// </summary>
        /// <param name="session">Session to debug messages.</param>
        /// <param name="containerUri">A Uri to a container, to which a Shared Access token has been appended.</param>
        /// <param name="folder">The folder path in the container to upload the file set to.</param>
        /// <param name="sourcePath">The path to the folder to upload.</param>
        /// <param name="parallel">When turn to true, the Azure transfert is done in parallel.</param>
        /// <param name="logFct">A function invoked to log intermediate steps, mostly for debugging.</param>
        public static TransferData UploadFolderToAzure(Session session, string containerUri, 
            string sourcePath, string blobName, bool parallel, 
            string filter = null, string exclude = null, DateTime? dateFilter = null, List<string> fileList = null,
            Func<string, Task> logFct = null, ComputeWorker.ProgressReportDelegate progressReportFct = null, ThreadReference progressThread = null, Func<string, double, Task> publishState = null, 
            Aes aes = null, Dictionary<string, Tuple<byte[], byte[]>> keys = null,
            CancellationTokenSource cancellationSource = null)
        {
            // Blocks on the async upload run on the thread pool. Failures arrive wrapped in an
            // AggregateException.
            return Task.Run(async () => { return await UploadFolderToAzureAsync(session, containerUri, sourcePath, blobName,
                parallel, filter, exclude, dateFilter, fileList, logFct, progressReportFct, progressThread, publishState, aes, keys, cancellationSource).ConfigureAwait(false); }).Result;
        }

        /// <summary>
        /// Uploads the files of sourcePath, or the names in fileList, as block blobs under
        /// blobName. Each file may be encrypted through aes, and each gets the entries of keys
        /// stored as metadata. Progress, cancellation and statistics work as in the download: a
        /// size worker, an iterator calling DoWork, a shared byte counter and a TransferData
        /// result.
        /// </summary>
        public static async Task<TransferData> UploadFolderToAzureAsync(Session session, string containerUri,
            string sourcePath, string blobName, bool parallel,
            string filter = null, string exclude = null, DateTime? dateFilter = null, List<string> fileList = null,
            Func<string, Task> logFct = null, ComputeWorker.ProgressReportDelegate progressReportFct = null, ThreadReference progressThread = null, Func<string, double, Task> publishState = null,
            Aes aes = null, Dictionary<string, Tuple<byte[], byte[]>> keys = null,
            CancellationTokenSource cancellationSource = null)
        {
            var tData = new TransferData();

            // DefaultConnectionLimit is process-wide and applies to connections opened later. It
            // is taken from ACC_CONNECTION_LIMIT when set, otherwise 8 per processor, and this
            // method does not put it back.
            if (parallel)
            {
                var str = System.Environment.GetEnvironmentVariable("ACC_CONNECTION_LIMIT");
                if (!string.IsNullOrWhiteSpace(str))
                {
                    if (session != null) session.LogDebugMessageAsync("ACC_CONNECTION_LIMIT is set to " + str);
                    ServicePointManager.DefaultConnectionLimit = int.Parse(str);
                }
                else
                {
                    if (session != null) session.LogDebugMessageAsync($"ProcessorCount: {System.Environment.ProcessorCount}");
                    ServicePointManager.DefaultConnectionLimit = System.Environment.ProcessorCount * 8;
                }
            }

            var saved = ServicePointManager.Expect100Continue;
            ServicePointManager.Expect100Continue = false;

            // A folder with a parent has its trailing separators trimmed. A relative name then
            // starts one character after dir.FullName, past the separator. A root such as "C:\"
            // has no parent, and its FullName already ends with a separator. For example,
            // "C:\data\" makes "C:\data\sub\a.txt" into "sub\a.txt", and root "C:\" makes
            // "C:\x.txt" into "x.txt".
            var trimEnd = Directory.GetParent(sourcePath) != null;
            DirectoryInfo dir;
            if (trimEnd)
                dir = new System.IO.DirectoryInfo(sourcePath.TrimEnd(new char[] { '/', '\\' }));
            else
                dir = new System.IO.DirectoryInfo(sourcePath);
            if (!dir.Exists)
                throw new DirectoryNotFoundException("Folder " + sourcePath + " not found.");

            IEnumerable<Regex> filters = new List<Regex>();
            if (filter != null)
                filters = GetExactMatchRegex(filter);
            IEnumerable<Regex> excludes = new List<Regex>();
            if (exclude != null)
                excludes = GetExactMatchRegex(exclude);

            long length = 0;
            ThreadReference progThread = null ;
            if (cancellationSource == null)
                cancellationSource = new CancellationTokenSource();
            if (session != null)
                progThread = session.DebugThread;
            var chrono = new Stopwatch();

            ComputeWorker sizeW;
            if (fileList == null)
                sizeW = new ComputeDirectorySizeWorker(dir, dateFilter, filters, excludes, progressThread, progThread, publishState, progressReportFct);
            else
                sizeW = new ComputeFileListSizeWorker(dir, fileList, progressThread, progThread, publishState, progressReportFct);

            using (sizeW)
            {
                sizeW.Start();

                var container = new CloudBlobContainer(new Uri(containerUri));

                FileIterator it;
                if( fileList == null)
                    it = new DirectoryFileIterator(dir, dateFilter, filters, excludes);
                else
                    it = new FileListIterator(dir, fileList);
                                
                it.DoWork = async (file, ct) => 
                {
                    try
                    {
                        string filename;
                        if (trimEnd)
                            filename = file.FullName.Substring(dir.FullName.Length + 1);
                        else
                            filename = file.FullName.Substring(dir.FullName.Length);
                        // Newline and tab characters in a name become the two-character texts "\n"
                        // and "\t", so "a<tab>b.txt" is uploaded as "a\tb.txt".
                        filename = filename.Replace("\n", "\\n").Replace("\t", "\\t");
                        string folderPrefix = "";
                        if (string.IsNullOrEmpty(blobName))
                            folderPrefix = null;
                        else
                            folderPrefix = blobName + "/";
                        // Concatenating a null prefix in C# yields just the file name, so an empty
                        // blobName puts files at the container root.
                        var blockBlob = container.GetBlockBlobReference(folderPrefix + filename);

                        // this is the configuration for uploading big files
                        var blockSize = 128L * 1024; // default to 128k;

                        // Same thresholds as the download, here from the local file length. 128
                        // KiB blocks cover files under 6,553,600,000 bytes, and 4 MiB blocks cover
                        // files under 209,715,200,000 bytes.
                        if (file.Length >= (blockSize * 50000))
                        {
                            blockSize = 4L * 1024 * 1024; // 4MB
                        }

                        if (file.Length >= (blockSize * 50000))
                        {
                            blockSize = 100L * 1024 * 1024; // 100MB
                        }
                        blockBlob.StreamWriteSizeInBytes = (int)blockSize;

                        // logFct receives the short file name before the upload starts.
                        logFct?.Invoke(file.Name);

                        var ac = new AccessCondition();
                        var bro = new BlobRequestOptions();
                        // The thread count comes from ACC_TRANSFER_THREAD_COUNT, otherwise from 16
                        // per processor capped at 64. 2 processors give 32; 8 processors give 128,
                        // capped to 64. Parallel uploads also neither store nor check a content
                        // MD5.
                        if (parallel)
                        {
                            var str = System.Environment.GetEnvironmentVariable("ACC_TRANSFER_THREAD_COUNT");
                            if (!string.IsNullOrWhiteSpace(str))
                            {
                                if (session != null) session.LogDebugMessageAsync("ACC_TRANSFER_THREAD_COUNT is set to " + str);
                                bro.ParallelOperationThreadCount = int.Parse(str);
                            }
                            else
                            {
                                var val = 16 * System.Environment.ProcessorCount;
                                if (val > 64)
                                    val = 64;

                                bro.ParallelOperationThreadCount = val;
                                if (session != null) session.LogDebugMessageAsync($"ProcessorCount: {System.Environment.ProcessorCount}");
                                if (session != null) session.LogDebugMessageAsync($"ParallelOperationThreadCount: {val}");
                            }
                            bro.DisableContentMD5Validation = true;
                            bro.StoreBlobContentMD5 = false;
                        }

                        if (session != null) session.LogDebugMessageAsync("Uploading file " + filename + "...");
                        var context = new OperationContext();
                        Stream writeStream;
                        // With a key, the blob receives ciphertext. Disposing the outer
                        // CryptoStream at the end of the using block writes the final cipher block
                        // and closes the blob stream under it.
                        if (aes != null)
                        {
                            var encryptor = aes.CreateEncryptor();
                            var cs = await blockBlob.OpenWriteAsync(ac, bro, context);
                            writeStream = new CryptoStream(cs, encryptor, CryptoStreamMode.Write);
                        }
                        else 
                        {
                            writeStream = await blockBlob.OpenWriteAsync(ac, bro, context);
                        }

                        bool retry = true;
                        long totalRead = 0;
                        while (retry)
                        {
                            try
                            {
                                using (writeStream)
                                {
                                    using (var fileStream = file.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                    {
                                        byte[] buffer = new byte[128 * 1024];
                                        // On a later pass, the first totalRead bytes of the file
                                        // are read and discarded, so reading continues after the
                                        // bytes already counted.
                                        if (totalRead != 0)
                                        {
                                            // the open stream is retried; need to move to the point where we were
                                            long left = totalRead;
                                            while (left > 0)
                                            {
                                                var toRead = buffer.Length;
                                                if (toRead > left)
                                                    toRead = (int)left;
                                                int read = await fileStream.ReadAsync(buffer, 0, toRead, ct);
                                                ct.ThrowIfCancellationRequested();
                                                left -= read;
                                            }
                                        }
                                        int numRead = 0;
                                        long prev = length;
                                        while ((numRead = await fileStream.ReadAsync(buffer, 0, buffer.Length, ct)) != 0)
                                        {
                                            ct.ThrowIfCancellationRequested();
                                            await writeStream.WriteAsync(buffer, 0, numRead);

                                            totalRead += numRead;

                                            // Both the per-file count and the run total grow by
                                            // each chunk. A progress report goes out for every MiB
                                            // gained since the last one.
                                            length += numRead;
                                            if (length - prev >= 1024 * 1024)
                                            {
                                                prev = length;
                                                sizeW.SendProgressInfo(length);
                                            }
                                        }
                                    }
                                }
                                retry = false;
                            }
                            catch (OperationCanceledException ex)
                            {
                                if (ct.IsCancellationRequested)
                                {
                                    if (session != null) session.LogDebugMessageAsync($"Cancel requested.");
                                    throw;
                                }
                                if (session != null) session.LogDebugMessageAsync($"{ex}");
                                if (session != null) session.LogDebugMessageAsync($"Retry...");
                            }
                            catch (Exception ex)
                            {
                                // Errors holding an HttpRequestException or TimeoutException go
                                // back to the top of the loop. Other errors leave the delegate
                                // through the outer catch.
                                if (ExceptionsHelper.Contains<HttpRequestException>(ex) || ExceptionsHelper.Contains<TimeoutException>(ex))
                                {
                                    if (session != null) session.LogDebugMessageAsync($"{ex}");
                                    if (session != null) session.LogDebugMessageAsync($"Retry...");
                                    continue;
                                }
                                throw;
                            }
                        }

                        // Each key entry becomes a metadata item whose value is the JSON form of
                        // the tuple. Json.NET writes each byte array as base64, as in
                        // {"Item1":"...","Item2":"..."}. The metadata is saved in a separate
                        // request after the content is written.
                        if (keys != null)
                        {
                            foreach (var key in keys)
                                blockBlob.Metadata.Add(key.Key, JsonConvert.SerializeObject(key.Value));                           
                            await blockBlob.SetMetadataAsync();
                        }
                        // Sends the run total once more so the last partial MiB of this file is
                        // reported.
                        sizeW.SendProgressInfo(length);

                        if (session != null) session.LogDebugMessageAsync(filename + " uploaded.");

                        return;
                    }
                    catch (Exception ex)
                    {
                        logFct?.Invoke($"Error while uploading {file.Name}:\n{ex}");
                        throw;
                    }                
                };

                chrono.Start();
                try
                {
                    await it.Run(cancellationSource.Token);
                }
                catch (Exception)
                {
                    // As in the download, any failure after cancellation was requested becomes an
                    // "Upload interrupted." message at 100%, and the partial statistics are
                    // returned.
                    if (cancellationSource.IsCancellationRequested)
                    {
                        if (progressThread != null)
                        {
                            var pmsg = new ProgressMessage() { CurrentValue = 100, MinValue = 0, MaxValue = 100 };
                            pmsg.Message = "Upload interrupted.";
                            await Melmedex.Monitoring.Core.Monitor.InstancePublishMessageAsync(progressThread, pmsg);
                        }
                    }
                    else
                        throw;
                }

                tData.BytesTransferred = new ByteSize(length);
                sizeW.Stop(tData.BytesTransferred);
                tData.SkipCount = it.SkippedFileCount;
                tData.TransCount = it.ProcessedFileCount;
                tData.Ratio = new TransferRate(tData.BytesTransferred, chrono.ElapsedMilliseconds);
                chrono.Stop();
            }

            if (logFct != null)
            {
                await logFct($"{tData.BytesTransferred}.");
                await logFct($"{tData.Ratio}.");
                await logFct($"{tData.TransCount} files uploaded.");
                await logFct($"{tData.SkipCount} files skipped.");
            }

            ServicePointManager.Expect100Continue = saved;

            return tData;
        }

        /// <summary>
        /// Delete a blob folder from the cloud.
        /// </summary>
        /// <param name="containerUri">A Uri to a container, to which a Shared Access token has been appended.</param>
        /// <param name="blobName">The name of the folder in the container.</param>
        public static async Task DeleteFolderFromAzure(Uri containerUri, string blobName)
        {
            // Lists the folder flat and unfiltered, so every blob at any depth comes back with its
            // name relative to blobName. A listing error is only logged, leaving whatever was
            // gathered before it.
            FolderContent cloudGuids = await ListFolderContentAsync(containerUri, blobName, null, null, true, msg => { });
            
            if (cloudGuids != null)
            {
                var targetContainer = new CloudBlobContainer(containerUri);

                foreach (FileDetails fidel in cloudGuids.Files)
                {
                    // The full blob name is rebuilt from the folder and the relative name, and the
                    // blobs are deleted one at a time.
                    var blobRef = targetContainer.GetBlockBlobReference(blobName + "/" + fidel.Name);
                    await blobRef.DeleteAsync();
                }
            }
        }

        /// <summary>
        /// Returns the name of the server heartbeat folder blob name
        /// </summary>
        public static string GetHeartbeatFolderBlobName()
        {
            // Get the current slot and the app build number to not conflict
            // with other instances of the application
            var slot = PrivateAzureTools.AzureEnvironmentVariable.GetSlotName();
            // An empty slot name falls back to "master". Slot "staging" with BuildNumber "1234"
            // gives "staging_1234", and an unset BuildNumber gives "master_".
            var str1 = string.IsNullOrWhiteSpace(slot) ? "master" : slot;
            var str2 = System.Environment.GetEnvironmentVariable("BuildNumber");
            return str1 + "_" + str2;
        }

        /// <summary>
        /// List the heartbeats blob present in the storage
        /// under the specifed container.
        /// </summary>
        /// <param name="container">The container in which to look for heratbeats</param>
        /// <returns></returns>
        public static async Task<IEnumerable<string>> ListHeartbeatsNamesAsync(CloudBlobContainer container)
        {
            // we only want one level from the folder used and not the ones in there
            var hb = await ListFolderContentAsync(container, GetHeartbeatFolderBlobName(), null, null, false, msg => { });
            // The listing is not flat, so only blobs directly in the heartbeat folder are named,
            // and subfolders are ignored.
            return hb.Files.Select(f => f.Name);
        }

        /// <summary>
        /// Return the blob name of a given heartbeat name
        /// </summary>
        /// <param name="heartbeatName">The name of a heartbeat blob</param>
        /// <returns></returns>
        public static string GetHeartbeatBlobName(string heartbeatName)
        {
            // Prefixes a heartbeat name with the folder of the current slot and build.
            return GetHeartbeatFolderBlobName() + "/" + heartbeatName;
        }

        /// <summary>
        /// Returns the CloudBlob objet of a given heartbeat name
        /// </summary>
        public static CloudBlockBlob GetHeartbeatBlob(CloudBlobContainer container, string heartbeatName)
        {
            return container.GetBlockBlobReference(GetHeartbeatBlobName(heartbeatName));
        }

        /// <summary>
        /// Read the content of a Heartbeat blob file
        /// </summary>
        /// <param name="container">The container in which the heartbeat blob is located</param>
        /// <param name="heartbeatName">The name of the heartbeat blob</param>
        /// <returns></returns>
        public static Task<string> ReadHeartbeatFileAsync(CloudBlobContainer container, string heartbeatName, string leaseId = null)
        {
            // The whole blob is downloaded and returned as a string.
            var blob = GetHeartbeatBlob(container, heartbeatName);
            return blob.DownloadTextAsync();
        }

        /// <summary>
        /// Returns a dictionnary describing all the heartbeats present in the storage
        /// under the specifed container.
        /// </summary>
        public static async Task<Dictionary<string, string>> ListHeartbeatsAsync(CloudBlobContainer container)
        {
            // Names come from a single listing, so each key is added once. Each blob is read in
            // turn, one request after another.
            var dic = new Dictionary<string, string>();
            foreach (var hbName in await ListHeartbeatsNamesAsync(container))
                dic.Add(hbName, await ReadHeartbeatFileAsync(container, hbName));
            return dic;
        }

        /// <summary>
        /// Get the blob meta data 
        /// </summary>
        /// <param name="sasKey"></param>
        /// <returns></returns>
        public static async Task<IDictionary<string, string>> GetBlobMetaDataAsync(string sasKey)
        {
            // The argument is a full blob URI carrying its SAS token. Fetching the attributes
            // fills Metadata, which is then returned as it is.
            CloudBlockBlob blob = new CloudBlockBlob(new Uri(sasKey));
            await blob.FetchAttributesAsync();
            return blob.Metadata;
        }

  }
}
