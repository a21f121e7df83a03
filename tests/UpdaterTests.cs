/*
 * End-to-end tests for the Updater against a local UpdateServer, with current version 1.5. xUnit
 * builds a fresh instance per test, so each gets its own server folder, its own storage root under
 * a unique name and its own event queues; Dispose removes both folders. Events are checked with
 * WaitUntil so the assertions do not depend on when they arrive. Pause and cancel tests start a
 * 256 KiB download that the server halts halfway through Hold.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Brarovo.Deployment.Update.Tests
{
    public sealed class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Upper bound for every wait, and the timeout for downloads expected to finish.
        /// </summary>
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);

        private readonly UpdateServer server = new UpdateServer();

        private readonly Updater updater = new Updater(RmsComponentType.Front, "tests-" + Guid.NewGuid());

        private readonly ConcurrentQueue<UpdaterStatusType> statuses = new ConcurrentQueue<UpdaterStatusType>();

        private readonly ConcurrentQueue<DownloadProgressInfo> progress = new ConcurrentQueue<DownloadProgressInfo>();

        private readonly DeploymentUpdateContext ctx;

        public UpdaterTests()
        {
            // ClientRestartContext reappears in the installer arguments checked by the ApplyAsync
            // test.
            ctx = new DeploymentUpdateContext { UpdateUri = server.Uri, CurrentVersion = new Version(1, 5), ClientRestartContext = "after-update" };
            updater.UpdaterStatusChanged += (s, e) => statuses.Enqueue(e.UpdaterStatus);
            updater.UpdaterProgressChanged += (s, e) => progress.Enqueue(e.ProgressInfo);
        }

        public void Dispose()
        {
            server.Dispose();
            if (Directory.Exists(updater.UpdatesStorageRootPath))
            {
                Directory.Delete(updater.UpdatesStorageRootPath, true);
            }
        }

        [Fact]
        public async Task GetUpdateInfoAsync_ListsNewerReleasesOldestFirst()
        {
            // Publishing out of order checks the sorting; 1.0 is below the current 1.5 and must be
            // dropped.
            server.Publish("3.0", ("Setup.exe", "three"));
            server.Publish("1.0", ("Setup.exe", "one"));
            server.Publish("2.0", ("Setup.exe", "two"));

            var info = await updater.GetUpdateInfoAsync(ctx);

            Assert.Equal(new[] { new Version(2, 0), new Version(3, 0) }, info.ApplicableUpdates.Select(r => r.Version));
            // Listing releases is expected to leave the status at NotExecuted, though
            // LoadingUpdateInfo is raised on the way.
            Assert.Equal(UpdaterStatusType.NotExecuted, updater.Status);
            WaitUntil(() => statuses.Contains(UpdaterStatusType.LoadingUpdateInfo));
        }

        [Fact]
        public async Task EnsureUpdateOnStorage_DownloadsNewestReleaseAndRemovesOthers()
        {
            var payload = new string('p', 300 * 1024);
            server.Publish("2.0", ("Setup.exe", "two"), ("Data/Payload.cab", payload));
            // A leftover release folder that the call is expected to remove.
            Directory.CreateDirectory(Path.Combine(updater.UpdatesStorageRootPath, "1.0"));

            await updater.EnsureUpdateOnStorage(ctx);

            var target = updater.GetTargetDirectory(new Version(2, 0));
            Assert.Equal(payload, File.ReadAllText(Path.Combine(target, "Data", "Payload.cab")));
            Assert.Equal("2.0", updater.Version);
            Assert.Equal(UpdaterStatusType.Complete, updater.Status);
            Assert.Equal(new[] { "2.0" }, Directory.GetDirectories(updater.UpdatesStorageRootPath).Select(Path.GetFileName));
            // The last progress report must give the full 300 KiB payload length as both received
            // and total.
            WaitUntil(() => progress.Any(p => p.BytesReceived == payload.Length && p.TotalBytesToReceive == payload.Length));
            WaitUntil(() => statuses.Contains(UpdaterStatusType.UpdateVersionResolved) && statuses.Contains(UpdaterStatusType.Downloading));
        }

        [Fact]
        public async Task TryPause_HoldsDownloadUntilResume()
        {
            var download = await StartHeldDownloadAsync();

            // While a download runs, another operation is expected to throw
            // InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => updater.GetUpdateInfoAsync(ctx));
            Assert.True(updater.TryPause());
            // The pause is set before the server sends the second 128 KiB, so the next chunk waits
            // and the download must not finish within 300 ms.
            server.Hold.SetResult(true);
            Assert.False(await CompletesAsync(download, TimeSpan.FromMilliseconds(300)));
            Assert.Equal(UpdaterStatusType.Pause, updater.Status);

            updater.Resume();

            Assert.True(await CompletesAsync(download, Patience));
            Assert.Equal(UpdaterStatusType.Complete, updater.Status);
        }

        [Fact]
        public async Task IsUpdateReady_TellsWhetherReleaseIsStored()
        {
            server.Publish("2.0", ("Setup.exe", "two"));
            var release = (await updater.GetUpdateInfoAsync(ctx)).ApplicableUpdates.Single();
            Assert.False(updater.IsUpdateReady(release));

            await updater.EnsureUpdateOnStorage(ctx, release);
            Assert.True(updater.IsUpdateReady(release));
        }

        [Fact]
        public async Task ApplyAsync_RunsSetupWithUpdateParameters()
        {
            var setup = PublishSetupScript();
            var release = await updater.EnsureUpdateOnStorage(ctx);

            await updater.ApplyAsync(ctx, release);

            Assert.Null(updater.InternalError);
            // The script saved its arguments, so this compares the exact command line built for
            // the installer, including the update URI and restart text.
            Assert.Equal($"/passive UPDATE_SERVER={server.Uri} RESTART_FRONT=TRUE RestartContext=after-update", ReadWhenWritten(setup + ".args"));
            // ApplyAsync is also expected to write Update.cmd in the storage root naming the
            // stored setup file.
            Assert.Contains(setup, File.ReadAllText(Path.Combine(updater.UpdatesStorageRootPath, "Update.cmd")));
        }

        [Fact]
        public async Task UpdateAsync_DownloadsAndAppliesNewestRelease()
        {
            var setup = PublishSetupScript();

            Assert.True(await updater.UpdateAsync(ctx));

            Assert.StartsWith("/passive", ReadWhenWritten(setup + ".args"));
        }

        /// <summary>
        /// Each case breaks one rule: a header that is not a version, an entry before any header,
        /// an entry without '='.
        /// </summary>
        [Theory]
        [InlineData("[latest]\nSetup.exe=00\n")]
        [InlineData("Setup.exe=00\n[2.0]\n")]
        [InlineData("; comment\n\n[2.0]\nSetup.exe\n")]
        public async Task GetUpdateInfoAsync_RejectsMalformedManifest(string manifest)
        {
            File.WriteAllText(Path.Combine(server.Root, "updates.ini"), manifest);

            await Assert.ThrowsAsync<InvalidUpdateManifestException>(() => updater.GetUpdateInfoAsync(ctx));
            Assert.Equal(UpdaterStatusType.Error, updater.Status);
            Assert.IsType<InvalidUpdateManifestException>(updater.InternalError);
        }

        [Fact]
        public async Task EnsureUpdateOnStorage_RejectsFileWhoseHashDiffers()
        {
            server.Publish("2.0", ("Setup.exe", "two"));
            // Changing the served file after publishing leaves the manifest hash stale, so the
            // download fails validation.
            File.WriteAllText(Path.Combine(server.Root, "2.0", "Setup.exe"), "tampered");

            await Assert.ThrowsAsync<UpdateBinariesCorruptedException>(() => updater.EnsureUpdateOnStorage(ctx));
            Assert.Equal(UpdaterStatusType.Error, updater.Status);
        }

        [Fact]
        public async Task Cancel_AbortsPausedDownloadAndNextCallWorks()
        {
            var download = await StartHeldDownloadAsync();
            updater.TryPause();
            // Releasing Hold lets the download reach its next chunk, where it waits on the pause.
            server.Hold.SetResult(true);

            updater.Cancel();

            Assert.True(await CompletesAsync(download, Patience));
            // The download task ends canceled, which ThrowsAnyAsync accepts as any
            // OperationCanceledException subtype.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => download);
            Assert.Equal(UpdaterStatusType.Abort, updater.Status);
            // A fresh call after the abort must start over and complete.
            await updater.EnsureUpdateOnStorage(ctx);
            Assert.Equal(UpdaterStatusType.Complete, updater.Status);
        }

        [Fact]
        public async Task ApplyAsync_EndsInErrorWhenReleaseHasNoExecutable()
        {
            // With no executable the download succeeds, but ApplyAsync is expected to record
            // InvalidOperationException and end in Error rather than throw.
            server.Publish("2.0", ("readme.txt", "no setup here"));
            var release = await updater.EnsureUpdateOnStorage(ctx);

            await updater.ApplyAsync(ctx, release);

            Assert.Equal(UpdaterStatusType.Error, updater.Status);
            Assert.IsType<InvalidOperationException>(updater.InternalError);
        }

        [Fact]
        public async Task UpdateServiceCaller_ReportsUnreachableService()
        {
            // Nothing listens at the service address during tests, so the caller reports it
            // unreachable with no result.
            var (available, result) = await UpdateServiceCaller.TryInvokeAsync("Setup.exe", string.Empty, 0);

            Assert.False(available);
            Assert.Null(result);
        }

        private async Task<Task<ReleaseInfo>> StartHeldDownloadAsync()
        {
            server.Publish("2.0", ("Setup.exe", new string('s', 256 * 1024)));
            var release = (await updater.GetUpdateInfoAsync(ctx)).ApplicableUpdates.Single();
            // Hold is set only after the manifest is fetched, so only the release download is
            // held.
            server.Hold = new TaskCompletionSource<bool>();
            var download = updater.EnsureUpdateOnStorage(ctx, release);
            // The first progress report shows the first half has arrived before the test pauses.
            WaitUntil(() => progress.Any());
            return download;
        }

        /// <summary>Publishes release 2.0 with a Setup.exe script that writes its arguments to Setup.exe.args.</summary>
        private string PublishSetupScript()
        {
            // The script writes its arguments next to the path it was started from, into
            // Setup.exe.args.
            server.Publish("2.0", ("Setup.exe", "#!/bin/sh\necho \"$@\" > \"$0.args\"\n"));

            // Mono starts a program with each '\' of its path turned into '/': make braratro/Updates lead to the store braratro\Updates.
            var store = Path.GetDirectoryName(updater.UpdatesStorageRootPath);
            var link = store.Replace('\\', '/');
            // Creating the link once keeps later tests from running ln on an existing path.
            if (!Directory.Exists(link))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(link));
                Run("ln", $"-s \"{store}\" \"{link}\"");
            }

            // The download keeps the mode of the file it overwrites, so the stored copy gets its run bit first.
            var setup = Path.Combine(updater.GetTargetDirectory(new Version(2, 0)), "Setup.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(setup));
            File.WriteAllText(setup, string.Empty);
            Run("chmod", $"+x \"{setup}\"");
            return setup;
        }

        private static void Run(string fileName, string arguments) => Process.Start(fileName, arguments).WaitForExit();

        /// <summary>
        /// True when the task finishes within the timeout; its outcome is not observed here.
        /// </summary>
        private static async Task<bool> CompletesAsync(Task task, TimeSpan timeout) =>
            await Task.WhenAny(task, Task.Delay(timeout)) == task;

        private static string ReadWhenWritten(string file)
        {
            // The file comes from the separately started script, so it is polled until it has
            // content.
            WaitUntil(() => File.Exists(file) && new FileInfo(file).Length > 0);
            return File.ReadAllText(file).Trim();
        }

        /// <summary>
        /// SpinUntil polls until the condition holds or Patience passes; a timeout fails the test.
        /// </summary>
        private static void WaitUntil(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, Patience));
    }
}
