/*
 * Downloads release files into per-version folders under a machine-wide application-data directory
 * and starts an installer from them, publishing status and progress events along the way. A lookup
 * asks the registered providers, or a default manifest provider, for releases.
 * EnsureUpdateOnStorage then queues the chosen release's files with a download manager, verifies
 * them and deletes the other folders. ApplyAsync picks an executable and launches it through an
 * update service or directly. Status is the shared state: entry points refuse to start while
 * IsUpdating, and guarded operations end in Abort or Error on failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using log4net;
using Brarovo.Framework.Common;

namespace Brarovo.Deployment.Update
{
    [PublicAPI]
    public sealed class Updater
    {
        private const string UpdateIniFileName = "updates.ini";

        private const string UpdateCmdFileName = @"Update.cmd";

        /// <summary>
        /// This is joined under CommonApplicationData with the product subfolder appended, so the
        /// storage is shared by all users of the machine.
        /// </summary>
        private const string DefaultUpdatesDirectoryName = @"braratro\Updates";

        /// <summary>
        /// In the installer command line, {0} receives the context's update URI and {1} the restart
        /// switch of the component that started the update.
        /// </summary>
        private const string InstallerAutoUpdateParametersFormat = "/passive UPDATE_SERVER={0} {1}";

        private const string RestartFrontParameter = "RESTART_FRONT=TRUE";

        private const string RestartOfficeParameter = "RESTART_OFFICE=TRUE";

        private const string RestartAgentParameter = "RESTART_AGENT=TRUE";

        /// <summary>
        /// Starts with a space so it can be appended after the base parameters. The quotes keep a
        /// context value containing spaces together as one argument.
        /// </summary>
        private const string RestartContextParameterFormat = " \"RestartContext={0}\"";

        private static readonly ILog Log = LogFactory.Instance.GetLogger(typeof(Updater));

        /// <summary>
        /// Maps the initiating component to the switch that makes the installer restart it.
        /// GetUpdateParams indexes this directly, so an initiator without an entry throws
        /// KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<RmsComponentType, string> ComponentRestartParameter = new Dictionary<RmsComponentType, string>
        {
            { RmsComponentType.Unknown, string.Empty },
            { RmsComponentType.Agent, RestartAgentParameter },
            { RmsComponentType.Front, RestartFrontParameter },
            { RmsComponentType.Office, RestartOfficeParameter }
        };

        /// <summary>
        /// Providers are queried in registration order. When the list is empty,
        /// DefaultReleaseProvider is used instead.
        /// </summary>
        private readonly List<IReleaseInfoProvider> providers = new List<IReleaseInfoProvider>();

        private DownloadManager downloadManager;

        private readonly RmsComponentType updateInitiator;

        /// <summary>
        /// Set only while ExceptionGuardAsync runs an operation, and cleared afterwards. It is
        /// volatile so that Cancel on another thread reads the current source.
        /// </summary>
        private volatile CancellationTokenSource cancelationSource;

        /// <summary>
        /// The most recent download batch, which TryPause and Resume act on. It is replaced by each
        /// download and kept after that download finishes.
        /// </summary>
        private IDownloadFileBatch currentJob;

        private volatile UpdaterStatusType status;

        private readonly IProgress<UpdaterStatusType> statusUpdateInvoker;

        private readonly IProgress<DownloadProgressInfo> downloadProgressInvoker;

        /// <summary>
        /// Consulted only when no provider has been registered.
        /// </summary>
        public IReleaseInfoProvider DefaultReleaseProvider { get; set; } =
            new ServerManifestReleaseInfoProvider(new Uri(UpdateIniFileName, UriKind.Relative));

        public int UpdateRetryCount = 3;

        public TimeSpan UpdateRetryInterval = TimeSpan.FromMinutes(1);

        public Updater(RmsComponentType updateInitiator) : this(updateInitiator, String.Empty)
        {
        }

        public Updater(RmsComponentType updateInitiator, string productUpdateSubfolder)
        {
            Status = UpdaterStatusType.NotExecuted;
            this.updateInitiator = updateInitiator;
            // Progress<T> posts to the synchronization context captured here. Status and progress
            // events therefore reach subscribers asynchronously on the constructing thread's
            // context, or on the thread pool when there is none.
            statusUpdateInvoker = new Progress<UpdaterStatusType>(OnUpdaterStatusChanged);
            downloadProgressInvoker = new Progress<DownloadProgressInfo>(info =>
            {
                OnUpdaterProgressChanged(UpdaterOperationType.DownloadingInstallerExecutable, false, info);
            });

            UpdatesStorageRootPath = GetUpdatesStorePath(productUpdateSubfolder);
        }

        private DownloadManager DownloadManager => downloadManager ?? (downloadManager = GetDownloadManager());

        public string UpdatesStorageRootPath { get; }

        public UpdaterStatusType Status
        {
            get => status; private set
            {
                // Raises UpdaterStatusChanged only when the value actually changes, so assigning
                // the same status twice notifies once.
                if (status == value)
                    return;
                status = value;
                statusUpdateInvoker.Report(status);
            }
        }

        public string Version { get; private set; }

        public bool IsUpdating
        {
            get
            {
                // Only loading and downloading count as busy. Pause counts as idle, which lets
                // Resume proceed and lets a new operation start. A status not listed here throws.
                switch(Status)
                {
                    case UpdaterStatusType.NotExecuted:
                    case UpdaterStatusType.Pause:
                    case UpdaterStatusType.Abort:
                    case UpdaterStatusType.Error:
                    case UpdaterStatusType.Complete:
                    case UpdaterStatusType.UpdateVersionResolved:
                        return false;
                    case UpdaterStatusType.LoadingUpdateInfo:
                    case UpdaterStatusType.Downloading:
                        return true;
                }
                throw new ArgumentOutOfRangeException(nameof(Status), Status, null);
            }
        }

        /// <summary>
        /// Holds the last exception recorded by a guarded operation or by ApplyAsync. It is not
        /// cleared when a later call succeeds.
        /// </summary>
        public Exception InternalError { get; private set; }

        public event EventHandler<UpdaterStatusChangedEventArgs> UpdaterStatusChanged;

        public event EventHandler<UpdaterProgressChangedEventArgs> UpdaterProgressChanged;

        public Updater RegisterReleaseProvider(IReleaseInfoProvider provider)
        {
            // Registering an equal provider again has no effect. The method returns this so calls
            // can be chained.
            if (!providers.Contains(provider))
            {
                providers.Add(provider);
            }

            return this;
        }

        public Task<UpdateInfo> GetUpdateInfoAsync(DeploymentUpdateContext ctx)
        {
            if (ctx == null)
            {
                throw new ArgumentNullException(nameof(ctx));
            }

            if (IsUpdating)
            {
                throw new InvalidOperationException("Updater is already running an update procedure.");
            }

            return ExceptionGuardAsync(token =>
            {
                return InternalGetUpdateInfoAsync(ctx, token);
            });
        }

        public bool IsUpdateReady(ReleaseInfo target)
        {
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            // Ready means the version folder exists and every content entry's file is present and
            // accepted by target.EntryValidator, which receives the entry key and the full path.
            // The checks run in parallel, and empty content yields true once the folder exists.
            var updatePath = GetTargetDirectory(target.Version);

            if (!Directory.Exists(updatePath))
            {
                return false;
            }

            return target.Content.AsParallel().All(pair =>
            {
                var file = Path.Combine(updatePath, pair.Value);
                return File.Exists(file) && target.EntryValidator(pair.Key, file);
            });
        }

        public async Task ApplyAsync(DeploymentUpdateContext ctx, ReleaseInfo release)
        {
            if (ctx == null)
            {
                throw new ArgumentNullException(nameof(ctx));
            }

            if (release == null)
            {
                throw new ArgumentNullException(nameof(release));
            }

            var updateDir  = GetTargetDirectory(release.Version);
            var updateFiles = release.Content.Values.Select(s => Path.Combine(updateDir, s)).ToArray();

            // Launch failures are logged, stored in InternalError and shown as Status Error rather
            // than rethrown, so callers must check Status after awaiting.
            try
            {
                await InvokeUpdateAsync(ctx, updateFiles);
            }
            catch (UpdateLaunchingFailedException ex)
            {
                Log.Error($"Error while running update: {ex.Message}");
                InternalError = ex;
                Status = UpdaterStatusType.Error;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                InternalError = ex;
                Status = UpdaterStatusType.Error;
            }
        }

        public string GetTargetDirectory(Version version) =>
            Path.Combine(UpdatesStorageRootPath, FileHelper.NormalizeFileName(version.ToString(), ' '));

        public Task<ReleaseInfo> EnsureUpdateOnStorage(DeploymentUpdateContext ctx, ReleaseInfo target=null)
        {
            if (ctx == null)
            {
                throw new ArgumentNullException(nameof(ctx));
            }

            if (IsUpdating)
            {
                throw new InvalidOperationException("Updater is already running an update procedure.");
            }

            return ExceptionGuardAsync(async token =>
            {
                // Without an explicit target, the last entry of ApplicableUpdates from a fresh
                // lookup is downloaded.
                if (target == null)
                {
                    var updateInfo = await InternalGetUpdateInfoAsync(ctx, token).ConfigureAwait(false);
                    target = updateInfo?.ApplicableUpdates.LastOrDefault();
                }

                // With no applicable release nothing is downloaded and null is returned. Status
                // stays NotExecuted, as the lookup left it.
                if (target != null)
                {
                    token.ThrowIfCancellationRequested();

                    // Payload keys are download URIs that the context resolves from each content
                    // key, and the values are file names. ToDictionary throws if two keys resolve
                    // to the same URI. The validator ignores the downloaded list and re-runs
                    // IsUpdateReady on the target.
                    await InternalEnsureUpdateAsync(target.Version.ToString(),
                            target.Content.ToDictionary(pair => ctx.GetFileLocationUri(pair.Key), pair => pair.Value),
                            files => IsUpdateReady(target),
                            token)
                        .ConfigureAwait(false);
                }

                return target;
            });
        }

        public void Cancel()
        {
            Log.Info("Update procedure canceling");
            // Takes effect only while a guarded operation holds a source. The token then reaches
            // the provider calls and the running download job.
            cancelationSource?.Cancel();
        }

        public bool TryPause()
        {
            // Suspends the current job if there is one, but sets Pause and returns true even when
            // no download is running.
            Log.Info("TryPause operation initiated");
            currentJob?.Suspend();
            Status = UpdaterStatusType.Pause;
            return true;
        }

        public void Resume()
        {
            // Does nothing while loading or downloading, or before any batch has been queued.
            if (IsUpdating || currentJob == null)
            {
                return;
            }

            Log.Info("Resume operation initiated");
            Status = UpdaterStatusType.Downloading;
            currentJob.Resume();
        }

        public static bool IsAutoUpdatePossible() =>
            Process.GetProcesses().FirstOrDefault(process =>
                process.ProcessName.StartsWith("Brarovo.Troubleshooter.Service")) != null;

        private async Task<T> ExceptionGuardAsync<T>([NotNull] Func<CancellationToken, Task<T>> action)
        {
            // A new source is created for each guarded operation. Storing it in the field is what
            // lets Cancel reach it.
            using (var s = new CancellationTokenSource())
            {
                cancelationSource = s;
                try
                {
                    return await action(s.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation maps to Abort. Any other failure maps to Error, with the
                    // exception kept in InternalError. Both are rethrown to the caller.
                    Status = UpdaterStatusType.Abort;
                    throw;
                }
                catch (Exception ex)
                {
                    InternalError = ex;
                    Status = UpdaterStatusType.Error;
                    throw;
                }
                finally
                {
                    // Cleared before the using block disposes the source, so a Cancel after
                    // completion finds null.
                    cancelationSource = null;
                }
            }
        }

        private DownloadManager GetDownloadManager() => new DownloadManager(new BuiltinDownloadEngine(), UpdatesStorageRootPath);

        private async Task<UpdateInfo> InternalGetUpdateInfoAsync(DeploymentUpdateContext ctx,
            CancellationToken token)
        {
            Status = UpdaterStatusType.LoadingUpdateInfo;

            var currentVer = ctx.CurrentVersion;
            var providersToUse = providers.Any()?providers.AsEnumerable(): new [] { DefaultReleaseProvider };
            var loadTasks = from provider in providersToUse
                            select LoadReleasesAsync(provider, ctx, token);
            // All providers load concurrently. If any one fails, awaiting WhenAll rethrows and the
            // whole lookup fails, and ExceptionGuardAsync sets the status.
            var providerResults = await Task.WhenAll(loadTasks);

            // Releases from all providers are merged into one UpdateInfo relative to the context's
            // current version.
            var res = UpdateInfo.Create(currentVer, providerResults.SelectMany(items => items));

            Status = UpdaterStatusType.NotExecuted;
            return res;
        }

        private async Task<IEnumerable<ReleaseInfo>> LoadReleasesAsync(IReleaseInfoProvider provider, DeploymentUpdateContext ctx,
            CancellationToken token)
        {
            try
            {
                return await provider.GetReleasesAsync(ctx, DownloadManager, token);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                Log.Error("Provider '" + provider.GetType().Name + "' failed to load update info.");
                throw;
            }
        }

        private async Task<string[]> InternalEnsureUpdateAsync(
            string id,
            IDictionary<Uri, string> payload,
            Func<IEnumerable<string>, bool> validator,
            CancellationToken token)
        {
            Log.Info("Downloading installer files started");

            // The two assignments raise UpdateVersionResolved and then Downloading, in that order.
            Version = id;
            Status = UpdaterStatusType.UpdateVersionResolved;

            Status = UpdaterStatusType.Downloading;

            // The batch is stored before it runs so that TryPause and Resume can act on it
            // mid-download.
            currentJob = await DownloadManager.QueueBatchAsync(id, payload);
            var downloadResult = await currentJob
                .Run(downloadProgressInvoker, token)
                .ConfigureAwait(false);

            // Validation failure throws, so old version folders are deleted only after the new
            // files have passed the check.
            if (!validator(downloadResult))
            {
                throw new UpdateBinariesCorruptedException("Download result verification is failed");
            }

            CleanupUpdates(id);

            Status = UpdaterStatusType.Complete;
            return downloadResult;
        }
        private void CleanupUpdates(string target)
        {
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            // Deletes, in parallel, every top-level folder of the storage root whose name differs
            // from target, ignoring case. A folder that fails to delete is logged and skipped.
            Directory.EnumerateDirectories(UpdatesStorageRootPath, "*", SearchOption.TopDirectoryOnly)
                .Where(s => !target.Equals(Path.GetFileName(s), StringComparison.InvariantCultureIgnoreCase))
                .AsParallel()
                .ForAll(s =>
                {
                    Log.Debug("Removing content from: " + s);
                    try
                    {
                        Directory.Delete(s, true);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Cleanup error: [" + ex.GetType().Name + "] " + ex.Message);
                    }
                });
        }

        private string GetUpdateParams(DeploymentUpdateContext context)
        {
            var s = new StringBuilder();
            // Example: a Front initiator with restart context ctx1 yields /passive
            // UPDATE_SERVER=<UpdateUri> RESTART_FRONT=TRUE "RestartContext=ctx1".
            s.AppendFormat(InstallerAutoUpdateParametersFormat, context.UpdateUri, ComponentRestartParameter[updateInitiator]);
            if (context.ClientRestartContext != null)
            {
                s.AppendFormat(RestartContextParameterFormat, context.ClientRestartContext);
            }

            return s.ToString();
        }

        private async Task InvokeUpdateAsync(DeploymentUpdateContext context, string[] requestedFiles)
        {
            // Candidates are existing .exe files, ordered so that the shortest directory path
            // comes first.
            var files = requestedFiles
                .Where((s) => !String.IsNullOrEmpty(s) && ".exe".Equals(Path.GetExtension(s), StringComparison.InvariantCultureIgnoreCase) && File.Exists(s))
                .OrderBy(s => Path.GetDirectoryName(s)?.Length ?? 0).ToArray();

            // The first name starting with Setup wins, then UpdateLoader.exe, then the first
            // candidate. For example, given sub\Setup.exe and a root UpdateLoader.exe, Setup.exe
            // is chosen despite its deeper path. With no executables at all this throws.
            var startupFile = files.FirstOrDefault(s => Path.GetFileName(s).StartsWith("Setup", StringComparison.InvariantCultureIgnoreCase)) ??
                              files.FirstOrDefault(s => "UpdateLoader.exe".Equals(Path.GetFileName(s), StringComparison.InvariantCultureIgnoreCase)) ??
                              files.FirstOrDefault() ??
                              throw new InvalidOperationException("There is no setup executable in batch");

            var installerParams = GetUpdateParams(context);

            Log.InfoFormat(
                "Starting installer executable process; FilePath: '{0}'; Params: {1}; SpecialUserCredentials: {2}; Domain: '{3}'; UserName: '{4}'",
                startupFile, installerParams, context.Credential != null, context.Credential?.Domain, context.Credential?.UserName);

            // The command file is written before any launch attempt, and failures to write it are
            // only logged.
            CreateCommandFile(startupFile, installerParams);

            if (IsAutoUpdatePossible())
            {
                Log.Info("Trying to invoke autoupdate service");
                // When the service answers, its result is final: success returns, an unknown error
                // throws with the service's error as the inner exception, and any other result
                // throws with its code. Only an unavailable service falls through to a direct
                // launch.
                var (updateServiceAvailable, result) = await UpdateServiceCaller.TryInvokeAsync(startupFile, installerParams, context.SessionId);
                if (updateServiceAvailable)
                {
                    switch (result.ExecutionResult)
                    {
                        case RunApplicationResult.ExecuteApplicationResult.Success:
                            return;
                        case RunApplicationResult.ExecuteApplicationResult.UnknownError:
                            throw new UpdateLaunchingFailedException("Autoupdate service invocation error", result.Error);
                        default:
                            throw new UpdateLaunchingFailedException($"Autoupdate service encountered  a error ({result?.ExecutionResult}, ExitCode = {result?.ExitCode}).");
                    }
                }

                Log.Warn("Autoupdate service is failed to run update.");
            }
            else
            {
                Log.Warn("Autoupdate service is not running or installed!");
            }

            // A direct launch needs either an interactive session or an administrator identity.
            if (!Environment.UserInteractive &&
                !WindowsIdentity.GetCurrent().IsElevated())
            {
                throw new UpdateLaunchingFailedException("Running update in non elevated and non user interactive session is imposssible.");
            }

            try
            {
                Log.Info("Running update as regular application.");
                // Start errors are wrapped so that ApplyAsync reports them through its
                // launch-failure branch.
                Process.Start(GetProcessStartInfo(startupFile, installerParams, context.Credential));
            }
            catch (Exception ex)
            {
                throw new UpdateLaunchingFailedException("Error when starting update executable", ex);
            }
        }

        private void OnUpdaterStatusChanged(UpdaterStatusType statusType)
        {
            UpdaterStatusChanged?.Invoke(this, new UpdaterStatusChangedEventArgs(statusType));
        }

        private void OnUpdaterProgressChanged(UpdaterOperationType operationType, bool isIndeterminate, DownloadProgressInfo downloadProgressInfo)
        {
            UpdaterProgressChanged?.Invoke(this, new UpdaterProgressChangedEventArgs(operationType, isIndeterminate, downloadProgressInfo));
        }

        private static string GetUpdatesStorePath(string productUpdateSubfolder) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DefaultUpdatesDirectoryName, productUpdateSubfolder);

        private static ProcessStartInfo GetProcessStartInfo(string fileName, string arguments, NetworkCredential credential = null)
        {
            // UseShellExecute must be false for UserName and Password to take effect. The working
            // directory is the installer's own folder.
            var processStartInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(fileName)
            };

            if (credential != null)
            {
                Log.Info("Setting special user credentials");
                // Before the process starts under that account, the user gets full control of the
                // installer folder, inherited by its subfolders and files.
                AddDirectorySecurity(processStartInfo.WorkingDirectory, credential.UserName, FileSystemRights.FullControl, AccessControlType.Allow);

                processStartInfo.UserName = credential.UserName;
                // Password and domain are applied only when supplied.
                if (credential.SecurePassword != null && credential.SecurePassword.Length > 0)
                {
                    processStartInfo.Password = credential.SecurePassword;
                }

                if (!string.IsNullOrEmpty(credential.Domain))
                {
                    processStartInfo.Domain = credential.Domain;
                }
            }

            return processStartInfo;
        }

        private static void AddDirectorySecurity(string path, string account, FileSystemRights rights, AccessControlType controlType)
        {
            var directoryInfo = new DirectoryInfo(path);
            var directorySecurity = directoryInfo.GetAccessControl();
            directorySecurity.AddAccessRule(new FileSystemAccessRule(account, rights,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, controlType));
            directoryInfo.SetAccessControl(directorySecurity);
        }

        private void CreateCommandFile(string filePath, string arguments)
        {
            var stringBuilder = new StringBuilder();
            // chcp 65001 switches the console to UTF-8, matching the default encoding of
            // File.WriteAllText, so non-ASCII paths work.
            stringBuilder.AppendLine("@chcp 65001");
            stringBuilder.AppendLine("\"" + filePath + "\" " + arguments);

            var outputFile = Path.Combine(UpdatesStorageRootPath, UpdateCmdFileName);
            Log.Info(string.Format("Creating file '{0}', Content:{1}{2}", outputFile, Environment.NewLine, stringBuilder));

            try
            {
                // Only I/O and access errors are caught. The launch continues without the file.
                File.WriteAllText(outputFile, stringBuilder.ToString());
                Log.Info("File successfully created");
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Log.Error("Error creating file", e);
            }
        }
    }
}
