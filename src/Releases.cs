/*
 * Turns a server's release manifest into release descriptions and picks the ones newer than the
 * installed version. The provider resolves the manifest location against the context's update URI,
 * downloads it as a one-file batch without progress, and parses it into one ReleaseInfo per
 * section. Each ReleaseInfo holds that section's files keyed by version and path, plus a validator
 * that checks a stored file's SHA-256 against the manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Deployment.Update
{
    public class DeploymentUpdateContext
    {
        public Uri UpdateUri { get; set; }

        public Version CurrentVersion { get; set; }

        public string ClientRestartContext { get; set; }

        public NetworkCredential Credential { get; set; }

        public int SessionId { get; set; }

        public Uri GetFileLocationUri(string path)
        {
            // Without the trailing slash the last segment would be replaced: an update URI ending
            // in /updates with 2.0/Setup.exe resolves to .../updates/2.0/Setup.exe instead of
            // dropping updates.
            var root = UpdateUri.AbsoluteUri.EndsWith("/") ? UpdateUri : new Uri(UpdateUri.AbsoluteUri + "/");
            return new Uri(root, path);
        }
    }

    public class ReleaseInfo
    {
        public ReleaseInfo(Version version, IReadOnlyDictionary<string, string> content, Func<string, string, bool> entryValidator)
        {
            Version = version ?? throw new ArgumentNullException(nameof(version));
            Content = content ?? throw new ArgumentNullException(nameof(content));
            EntryValidator = entryValidator ?? throw new ArgumentNullException(nameof(entryValidator));
        }

        public Version Version { get; }

        public IReadOnlyDictionary<string, string> Content { get; }

        public Func<string, string, bool> EntryValidator { get; }
    }

    public class UpdateInfo
    {
        private UpdateInfo(IReadOnlyList<ReleaseInfo> applicableUpdates)
        {
            ApplicableUpdates = applicableUpdates;
        }

        public IReadOnlyList<ReleaseInfo> ApplicableUpdates { get; }

        /// <summary>
        /// Only strictly newer versions stay: with current 1.5 and releases 3.0, 1.0, 2.0 the
        /// result is 2.0 then 3.0; 1.5.0 counts as newer than 1.5 because unset parts compare
        /// lower.
        /// </summary>
        public static UpdateInfo Create(Version current, IEnumerable<ReleaseInfo> releases) =>
            new UpdateInfo(releases.Where(r => r.Version > current).OrderBy(r => r.Version).ToList());
    }

    public interface IReleaseInfoProvider
    {
        Task<IEnumerable<ReleaseInfo>> GetReleasesAsync(DeploymentUpdateContext ctx, DownloadManager downloadManager, CancellationToken token);
    }

    public sealed class ServerManifestReleaseInfoProvider : IReleaseInfoProvider
    {
        private const string ManifestBatchId = "manifest";

        private readonly Uri manifestUri;

        public ServerManifestReleaseInfoProvider(Uri manifestUri)
        {
            this.manifestUri = manifestUri ?? throw new ArgumentNullException(nameof(manifestUri));
        }

        public async Task<IEnumerable<ReleaseInfo>> GetReleasesAsync(DeploymentUpdateContext ctx, DownloadManager downloadManager, CancellationToken token)
        {
            // A relative manifest URI is resolved under the update URI; the fixed batch id gives
            // the manifest its own storage folder.
            var uri = manifestUri.IsAbsoluteUri ? manifestUri : ctx.GetFileLocationUri(manifestUri.OriginalString);
            var batch = await downloadManager
                .QueueBatchAsync(ManifestBatchId, new Dictionary<Uri, string> { { uri, Path.GetFileName(uri.LocalPath) } })
                .ConfigureAwait(false);
            var files = await batch.Run(null, token).ConfigureAwait(false);

            // The batch holds one file, so the first result is the manifest.
            return Parse(File.ReadAllLines(files[0]));
        }

        /// <summary>
        /// Lines are trimmed, blanks and ';' comments skipped, each [version] header starts a
        /// release and path=hash lines follow; a header that is not a version, such as [latest], or
        /// an entry without '=' or before any header throws InvalidUpdateManifestException.
        /// </summary>
        private static IEnumerable<ReleaseInfo> Parse(IEnumerable<string> lines)
        {
            var releases = new List<ReleaseInfo>();
            string section = null;
            Dictionary<string, string> content = null;
            Dictionary<string, string> hashes = null;

            foreach (var line in lines.Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith(";")))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    if (!Version.TryParse(section, out var version))
                    {
                        throw new InvalidUpdateManifestException();
                    }

                    content = new Dictionary<string, string>();
                    // The validator captures this per-section dictionary, not the reused variable,
                    // or every release would check against the last section's hashes.
                    var releaseHashes = hashes = new Dictionary<string, string>();
                    // Case is ignored because a manifest may carry upper-case hex while
                    // ComputeSha256 yields lower case; a key absent from the manifest fails.
                    releases.Add(new ReleaseInfo(version, content,
                        (key, storedFile) => releaseHashes.TryGetValue(key, out var hash) &&
                                             hash.Equals(ComputeSha256(storedFile), StringComparison.OrdinalIgnoreCase)));
                    continue;
                }

                var separator = line.IndexOf('=');
                if (section == null || separator < 0)
                {
                    throw new InvalidUpdateManifestException();
                }

                var path = line.Substring(0, separator).Trim();
                // Entry Data/Payload.cab in [2.0] gets key 2.0/Data/Payload.cab while the value
                // keeps the relative path; a repeated path keeps its last hash.
                var key = section + "/" + path;
                content[key] = path;
                hashes[key] = line.Substring(separator + 1).Trim();
            }

            return releases;
        }

        private static string ComputeSha256(string file)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(file))
            {
                return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
            }
        }
    }
}
