/*
 * Runs StorageManagementClient against configurations that SaveQueue writes into temp folders. One
 * has a local queue whose files move by OS copy into a staging folder; the other has no file
 * transfer. The first test takes a storage through create, upload, content listing, download and
 * release, checking which files each step moves. The second covers the no-copy case and an unknown
 * queue; the third checks environment-variable expansion in the socket and OS transfer paths. Each
 * async call is awaited with WaitUntilDone before its result is read.
 */
using System;
using System.IO;
using System.Linq;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.StorageManagement;
using Melmedex.Rsm.StorageManagement.UserProxy.OS;
using Melmedex.Rsm.StorageManagement.UserProxy.Socket;
using Melmedex.Rsm.Utilities;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    public class StorageManagementTests
    {
        [Fact]
        public void StorageIsCreatedFilledListedDownloadedAndReleased()
        {
            string root = Path.Combine(Path.GetTempPath(), "rsm038_" + Guid.NewGuid().ToString("N"));
            string configDir = Path.Combine(root, "config"), staging = Path.Combine(root, "staging");
            string clientDir = Path.Combine(root, "client"), downloadDir = Path.Combine(root, "download");
            // All four folders exist before the client runs, and all sit under one root deleted in
            // finally.
            foreach (var d in new[] { configDir, staging, clientDir, downloadDir }) Directory.CreateDirectory(d);
            try
            {
                // A local cluster whose files move by OS copy into a shared staging folder.
                SaveQueue(configDir, FileTransferOption.NativeOS, staging);
                File.WriteAllText(Path.Combine(clientDir, "a.dat"), "first input");
                File.WriteAllText(Path.Combine(clientDir, "b.dat"), "second input");
                File.WriteAllText(Path.Combine(clientDir, "notes.txt"), "not an input");

                var client = new StorageManagementClient(configDir);
                // The storage's persistable id maps to a folder that already exists inside the
                // staging folder.
                IStorageCreationResult created = client.CreateStorageAsync("q").WaitUntilDone();
                Assert.True(created.Success);
                string storageDir = client.PlatformDependentPath(created.StorageId.PersistableId);
                Assert.True(Directory.Exists(storageDir));
                Assert.StartsWith(staging, storageDir);

                var inputs = new FileHandlingDefinition();
                // Only names matching *.dat are uploaded, so notes.txt stays behind.
                inputs.AddSearchPattern(FileHandlingDefinition.NormalTag, FileTransferDirection.Upload, "*.dat");
                IStorageTransferResult upload = client.UploadStorageAsync(created.StorageId, clientDir, inputs).WaitUntilDone();
                Assert.True(upload.Success);

                Assert.Equal(new[] { "a.dat", "b.dat" }, upload.FilesTransferred.OrderBy(f => f));
                Assert.False(File.Exists(Path.Combine(storageDir, "notes.txt")));

                // The job rewrites one input and writes a result; the listing leaves out inputs
                // unchanged since their upload.
                File.WriteAllText(Path.Combine(storageDir, "b.dat"), "second input, changed");
                File.WriteAllText(Path.Combine(storageDir, "result.out"), "result");
                // The listing has the changed b.dat and the new result.out, while the unchanged
                // a.dat is left out.
                IStorageContentsResult contents = client.GetContentsStorageAsync(created.StorageId).WaitUntilDone();
                Assert.True(contents.Success);
                Assert.Equal(new[] { "b.dat", "result.out" }, contents.FilesTransferred.OrderBy(f => f));

                var outputs = new FileHandlingDefinition();
                outputs.AddSearchPattern(FileHandlingDefinition.NormalTag, FileTransferDirection.Download, "*.out");
                // The *.out pattern brings back result.out alone, not the changed b.dat.
                IStorageTransferResult download = client.DownloadStorageAsync(created.StorageId, downloadDir, outputs).WaitUntilDone();
                Assert.True(download.Success);
                Assert.Equal("result", File.ReadAllText(Path.Combine(downloadDir, "result.out")));
                Assert.Equal(new[] { "result.out" }, Directory.GetFiles(downloadDir).Select(Path.GetFileName));

                Assert.True(client.ReleaseStorageAsync(created.StorageId).WaitUntilDone().Success);
                // Releasing deletes the storage folder.
                Assert.False(Directory.Exists(storageDir));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void NoCopyStorageMovesNothingAndAnUnknownQueueFails()
        {
            string root = Path.Combine(Path.GetTempPath(), "rsm038_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                SaveQueue(root, FileTransferOption.None, null);
                File.WriteAllText(Path.Combine(root, "a.dat"), "input");
                var client = new StorageManagementClient(root);

                IStorageCreationResult created = client.CreateStorageAsync("q").WaitUntilDone();
                // With no transfer, the storage path is the literal "no copy" rather than a
                // folder.
                Assert.Equal("no copy", client.PlatformDependentPath(created.StorageId.PersistableId));
                var inputs = new FileHandlingDefinition();
                inputs.AddSearchPattern(FileHandlingDefinition.NormalTag, FileTransferDirection.Upload, "*.dat");
                IStorageTransferResult upload = client.UploadStorageAsync(created.StorageId, root, inputs).WaitUntilDone();
                Assert.True(upload.Success);
                // The upload succeeds yet moves nothing, and the release below leaves the client's
                // a.dat where it was.
                Assert.Empty(upload.FilesTransferred);
                Assert.True(client.ReleaseStorageAsync(created.StorageId).WaitUntilDone().Success);
                Assert.True(File.Exists(Path.Combine(root, "a.dat")));

                // A missing queue surfaces as an exception out of WaitUntilDone; the text is
                // searched in ToString so an inner exception's message also counts.
                var failure = Assert.ThrowsAny<Exception>(() => client.CreateStorageAsync("missing").WaitUntilDone());
                Assert.Contains("Queue does not exist", failure.ToString());
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void TransferPathsExpandTheirEnvironmentVariables()
        {
            string root = Path.Combine(Path.GetTempPath(), "rsm038_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            // The variable is process-wide, so finally clears it.
            Environment.SetEnvironmentVariable("RSM038_DIR", root);
            try
            {
                // A base directory given as a variable is expanded before it must be rooted.
                File.WriteAllText(Path.Combine(root, "a.dat"), "input");
                using (var transferer = new SocketTransferer(SocketTransferMode.Send, "$RSM038_DIR", "a.dat", 1024))
                {
                    // $RSM038_DIR is expanded before the base directory has to be rooted, giving
                    // the full local file path.
                    Assert.Equal(Path.Combine(root, "a.dat"), transferer.LocalFilePath);
                }

                // The path asked for is expanded, not the package's remote path.
                var package = new TransferPackage(TransferDirection.Upload) { Machine = "localhost", RemotePath = "/package" };
                var provider = new ExpandingProvider(package);
                // The argument path is expanded, and RemotePath "/package" does not appear in the
                // result.
                Assert.Equal(Path.Combine(root, "sub"), provider.Expand("$RSM038_DIR/sub"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("RSM038_DIR", null);
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// Subclass that exposes the protected DoGetRemoteExpandedPath; the base constructor gets
        /// id 1, the package and two callbacks that do nothing.
        /// </summary>
        private sealed class ExpandingProvider : OperatingSystemStorageProvider
        {
            public ExpandingProvider(TransferPackage package) : base(1, package, m => { }, id => { }) { }

            public string Expand(string remotePath)
            {
                return DoGetRemoteExpandedPath(remotePath);
            }
        }

        /// <summary>
        /// Saves a localhost configuration named local with the given transfer option and staging
        /// folder, plus a queue q mapped to it with cluster queue local. A StorageManagementClient
        /// built on the same folder then reads them.
        /// </summary>
        private static void SaveQueue(string configDir, FileTransferOption transfer, string networkStaging)
        {
            var manager = new ConfigurationManager(configDir);
            var config = ConfigurationTools.CreateBasicLocalhostClusterConfiguration("local", ClusterType.None, null);
            config.FileTransferOption = transfer;
            config.NetworkStagingDirectory = networkStaging;
            manager.AddConfiguration(config);
            manager.AddQueue("q", "local", "local");
            manager.Save();
        }
    }
}
