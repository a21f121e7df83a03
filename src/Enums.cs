/*
 * Names the program kinds an updater serves, the statuses it reports and one operation; zero means
 * Unknown, NotExecuted or DownloadingInstallerExecutable.
 */
namespace Brarovo.Deployment.Update
{
    public enum RmsComponentType
    {
        Unknown,
        Agent,
        Front,
        Office
    }

    public enum UpdaterStatusType
    {
        NotExecuted,
        Pause,
        Abort,
        Error,
        Complete,
        UpdateVersionResolved,
        LoadingUpdateInfo,
        Downloading
    }

    public enum UpdaterOperationType
    {
        DownloadingInstallerExecutable
    }
}
