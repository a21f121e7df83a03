/*
 * Convenience extensions over Updater. UpdateAsync runs the full cycle: it downloads and verifies
 * the newest applicable release, and returns false unless Status then reads Complete, for example
 * when no release applies. Otherwise it launches the installer and returns true. IsElevated checks
 * membership in the built-in Administrators role.
 */
using System;
using System.Security.Principal;
using System.Threading.Tasks;
using log4net;
using Brarovo.Framework.Common;

namespace Brarovo.Deployment.Update
{
    public static class UpdaterExtensions
    {
        private static readonly ILog Log = LogFactory.Instance.GetLogger(typeof(UpdaterExtensions));
        public static async Task<bool> UpdateAsync(this Updater updater, DeploymentUpdateContext ctx)
        {
            if (updater == null)
            {
                throw new ArgumentNullException(nameof(updater));
            }

            if (ctx == null)
            {
                throw new ArgumentNullException(nameof(ctx));
            }

            Log.Info("Update procedure initiated");

            var release = await updater.EnsureUpdateOnStorage(ctx).ConfigureAwait(false);

            if (updater.Status != UpdaterStatusType.Complete)
            {
                return false;
            }

            // ApplyAsync records launch failures in Status and InternalError rather than throwing,
            // so true is still returned after such a failure.
            await updater.ApplyAsync(ctx, release).ConfigureAwait(false);
            Log.Info("Update procedure completed.");

            return true;
        }

        public static bool IsElevated(this WindowsIdentity userIdentity) =>
            new WindowsPrincipal(userIdentity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
