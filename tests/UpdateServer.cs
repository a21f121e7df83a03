/*
 * Publish writes each release file under Root/version and appends a manifest section with each
 * file's SHA-256 to updates.ini. A background loop answers each request from the matching file
 * under Root, or with 404. Every response sends the first half, flushes and waits on Hold before
 * the rest, so a test can freeze a download midway. Dispose stops the listener and deletes Root.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Brarovo.Deployment.Update.Tests
{
    /// <summary>An update server folder that the test writes, served over HTTP on 127.0.0.1.</summary>
    public sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public UpdateServer()
        {
            Directory.CreateDirectory(Root);
            // Binding port 0 lets the system choose a free port, which is read and then released
            // so HttpListener can use it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Uri = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
            probe.Stop();
            listener.Prefixes.Add(Uri.AbsoluteUri);
            listener.Start();
            Task.Run(ServeAsync);
        }

        public string Root { get; } = Path.Combine(Path.GetTempPath(), "update-server-" + Guid.NewGuid());

        public Uri Uri { get; }

        /// <summary>While set, the second half of every file waits for it.</summary>
        public TaskCompletionSource<bool> Hold { get; set; }

        public void Publish(string version, params (string Name, string Content)[] files)
        {
            var section = $"[{version}]\n";
            foreach (var (name, content) in files)
            {
                var path = Path.Combine(Root, version, name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, content);
                using (var sha = SHA256.Create())
                {
                    // BitConverter gives upper-case hex with dashes; removing them leaves the 64
                    // digits the manifest expects.
                    section += name + "=" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", "") + "\n";
                }
            }

            // Appending lets several Publish calls build one manifest in call order, not version
            // order.
            File.AppendAllText(Path.Combine(Root, "updates.ini"), section);
        }

        public void Dispose()
        {
            listener.Close();
            Directory.Delete(Root, true);
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync().ConfigureAwait(false);
                // Each request gets its own task, so a held response does not block others.
                _ = Task.Run(() => RespondAsync(context.Response, Path.Combine(Root, context.Request.Url.LocalPath.TrimStart('/'))));
            }
        }

        private async Task RespondAsync(HttpListenerResponse response, string path)
        {
            using (response)
            {
                if (!File.Exists(path))
                {
                    response.StatusCode = 404;
                    return;
                }

                var data = File.ReadAllBytes(path);
                response.KeepAlive = false;
                response.ContentLength64 = data.Length;
                // For a 256 KiB file, 131072 bytes are sent and flushed before waiting, while the
                // declared length covers the whole file.
                await response.OutputStream.WriteAsync(data, 0, data.Length / 2).ConfigureAwait(false);
                await response.OutputStream.FlushAsync().ConfigureAwait(false);
                await (Hold?.Task ?? Task.CompletedTask).ConfigureAwait(false);
                await response.OutputStream.WriteAsync(data, data.Length / 2, data.Length - data.Length / 2).ConfigureAwait(false);
            }
        }
    }
}
