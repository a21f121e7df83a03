/*
 * Event argument types that carry updater state to subscribers. One holds a newly entered status.
 * The other pairs the running operation with an indeterminate flag and download progress details.
 */
using System;

namespace Brarovo.Deployment.Update
{
    public class UpdaterStatusChangedEventArgs : EventArgs
    {
        public UpdaterStatusChangedEventArgs(UpdaterStatusType statusType)
        {
            UpdaterStatus = statusType;
        }

        public UpdaterStatusType UpdaterStatus { get; }
    }

    public class UpdaterProgressChangedEventArgs : EventArgs
    {
        public UpdaterProgressChangedEventArgs(
            UpdaterOperationType operationType, 
            bool isIndeterminate, 
            DownloadProgressInfo downloadProgressInfo)
        {
            UpdaterOperation = operationType;
            IsIndeterminate = isIndeterminate;
            ProgressInfo = downloadProgressInfo;
        }

        public UpdaterOperationType UpdaterOperation { get; }
        /// <summary>
        /// When true, there is no measurable progress to show. Updater's own download reports
        /// always pass false.
        /// </summary>
        public bool IsIndeterminate { get; }
        public DownloadProgressInfo ProgressInfo { get; }
    }
}
