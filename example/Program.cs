// The library's example: dotnet run --project example -- <update server Uri> <current version>
using System;
using System.Threading.Tasks;
using log4net.Config;

namespace Brarovo.Deployment.Update.Example
{
    internal static class Program
    {
        private static async Task Main(string[] args)
        {
            // Sends log4net output, including the library's own loggers, to the console with
            // default settings.
            BasicConfigurator.Configure();

            var updater = new Updater(RmsComponentType.Front);
            updater.UpdaterStatusChanged += (sender, e) => Console.WriteLine($"Status: {e.UpdaterStatus}");
            updater.UpdaterProgressChanged += (sender, e) =>
                Console.WriteLine($"Progress: {e.ProgressInfo.FileName} {e.ProgressInfo.BytesReceived}/{e.ProgressInfo.TotalBytesToReceive} bytes");

            // With fewer than two arguments the indexing throws IndexOutOfRangeException, and the
            // version needs at least major and minor parts, such as 1.5.
            var ctx = new DeploymentUpdateContext { UpdateUri = new Uri(args[0]), CurrentVersion = Version.Parse(args[1]) };

            // Only lists the releases newer than the given version, oldest first, printing each
            // one's version and file keys.
            var info = await updater.GetUpdateInfoAsync(ctx).ConfigureAwait(false);
            foreach (var release in info.ApplicableUpdates)
            {
                Console.WriteLine($"Release {release.Version}: {string.Join(", ", release.Content.Keys)}");
            }

            // UpdateAsync returns a flag, printed together with the final status and any stored
            // error.
            var applied = await updater.UpdateAsync(ctx).ConfigureAwait(false);
            Console.WriteLine($"Applied: {applied}; Status: {updater.Status}; InternalError: {updater.InternalError}");
        }
    }
}
