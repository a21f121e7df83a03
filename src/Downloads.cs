/*
 * Downloads sets of files into per-batch folders, with progress, pause, resume and cancel.
 * DownloadManager maps a batch id to a folder under its storage root and returns a batch that does
 * nothing until Run is called. Run fetches each URI to its relative path, one file at a time,
 * through an IDownloadEngine whose chunk callback is awaited before the next read. That callback
 * reports progress and then waits while the batch is suspended, so pausing takes effect only
 * between chunks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Framework.Common;

namespace Brarovo.Deployment.Update
{
    public class DownloadProgressInfo
    {
        public DownloadProgressInfo(string fileName, long bytesReceived, long totalBytesToReceive)
        {
            FileName = fileName;
            BytesReceived = bytesReceived;
            TotalBytesToReceive = totalBytesToReceive;
        }

        public string FileName { get; }

        public long BytesReceived { get; }

        /// <summary>The file's length, or -1 when the server does not tell it.</summary>
        public long TotalBytesToReceive { get; }
    }

    public interface IDownloadEngine
    {
        /// <summary>Downloads <paramref name="source"/> into <paramref name="targetFile"/>, awaiting
        /// <paramref name="chunkReceived"/> (bytes received, file length) after each chunk.</summary>
        Task DownloadAsync(Uri source, string targetFile, Func<long, long, Task> chunkReceived, CancellationToken token);
    }

    public sealed class BuiltinDownloadEngine : IDownloadEngine
    {
        /// <summary>
        /// Each read asks for at most 64 KiB; a network stream can return less, so the number of
        /// callbacks is not fixed.
        /// </summary>
        private const int ChunkSize = 64 * 1024;

        public async Task DownloadAsync(Uri source, string targetFile, Func<long, long, Task> chunkReceived, CancellationToken token)
        {
            // Only the reads and writes observe the token, not the wait for the response.
            var request = WebRequest.Create(source);
            using (var response = await request.GetResponseAsync().ConfigureAwait(false))
            using (var input = response.GetResponseStream())
            using (var output = File.Create(targetFile))
            {
                var buffer = new byte[ChunkSize];
                long received = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                    received += read;
                    // The running total and the server's length go out after every write, so a 300
                    // KiB file ends with (307200, 307200), or (307200, -1) without a length;
                    // awaiting the call lets the caller stall the download.
                    await chunkReceived(received, response.ContentLength).ConfigureAwait(false);
                }
            }
        }
    }

    public interface IDownloadFileBatch
    {
        Task<string[]> Run(IProgress<DownloadProgressInfo> progress, CancellationToken token);

        void Suspend();

        void Resume();
    }

    public sealed class DownloadManager
    {
        private readonly IDownloadEngine engine;

        private readonly string storageRoot;

        public DownloadManager(IDownloadEngine engine, string storageRoot)
        {
            this.engine = engine ?? throw new ArgumentNullException(nameof(engine));
            this.storageRoot = storageRoot ?? throw new ArgumentNullException(nameof(storageRoot));
        }

        /// <summary>
        /// Builds the batch at once without downloading; the id becomes a folder name, so "2.0"
        /// lands in the root's 2.0 folder and a '/' in an id becomes a space rather than a
        /// subfolder.
        /// </summary>
        public Task<IDownloadFileBatch> QueueBatchAsync(string id, IDictionary<Uri, string> payload)
        {
            if (id == null)
            {
                throw new ArgumentNullException(nameof(id));
            }

            if (payload == null)
            {
                throw new ArgumentNullException(nameof(payload));
            }

            var directory = Path.Combine(storageRoot, FileHelper.NormalizeFileName(id, ' '));
            return Task.FromResult<IDownloadFileBatch>(new DownloadFileBatch(engine, directory, payload));
        }

        private sealed class DownloadFileBatch : IDownloadFileBatch
        {
            private readonly IDownloadEngine engine;

            private readonly string directory;

            private readonly IDictionary<Uri, string> payload;

            private TaskCompletionSource<bool> resumeSignal;

            public DownloadFileBatch(IDownloadEngine engine, string directory, IDictionary<Uri, string> payload)
            {
                this.engine = engine;
                this.directory = directory;
                this.payload = payload;
            }

            public async Task<string[]> Run(IProgress<DownloadProgressInfo> progress, CancellationToken token)
            {
                var files = new List<string>();
                // Files go in the payload's enumeration order; if one throws, the rest are skipped
                // and files already written stay on disk.
                foreach (var pair in payload)
                {
                    var file = Path.Combine(directory, pair.Value);
                    // The value may hold subfolders, such as Data/Payload.cab, which must exist
                    // before the engine creates the file.
                    Directory.CreateDirectory(Path.GetDirectoryName(file));

                    await engine.DownloadAsync(pair.Key, file, async (received, length) =>
                    {
                        progress?.Report(new DownloadProgressInfo(file, received, length));
                        await WaitWhileSuspendedAsync(token).ConfigureAwait(false);
                    }, token).ConfigureAwait(false);

                    files.Add(file);
                }

                return files.ToArray();
            }

            /// <summary>
            /// Installs a new signal only when none is set, so repeated calls keep the one waiters
            /// already hold and one Resume frees them all; asynchronous continuations keep Resume
            /// from running the download inline.
            /// </summary>
            public void Suspend() =>
                Interlocked.CompareExchange(ref resumeSignal,
                    new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously), null);

            /// <summary>
            /// Clears the field before completing the old signal, so later chunks run on; when not
            /// suspended it does nothing.
            /// </summary>
            public void Resume() => Interlocked.Exchange(ref resumeSignal, null)?.TrySetResult(true);

            private async Task WaitWhileSuspendedAsync(CancellationToken token)
            {
                var signal = Volatile.Read(ref resumeSignal);
                if (signal != null)
                {
                    // Cancelling the token cancels the awaited signal, so a paused batch ends with
                    // TaskCanceledException instead of waiting for Resume; the check after it also
                    // stops an unpaused download at its next chunk.
                    using (token.Register(() => signal.TrySetCanceled(token)))
                    {
                        await signal.Task.ConfigureAwait(false);
                    }
                }

                token.ThrowIfCancellationRequested();
            }
        }
    }
}
