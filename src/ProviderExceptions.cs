/*
 * Exception types for three update failures: a manifest judged invalid, an installer that could
 * not be started (optionally wrapping the cause), and downloaded files that failed verification.
 */
using System;

namespace Brarovo.Deployment.Update
{
    public sealed class InvalidUpdateManifestException : Exception
    {
        public InvalidUpdateManifestException()
        {
        }
    }

    public sealed class UpdateLaunchingFailedException : Exception
    {
        public UpdateLaunchingFailedException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    public sealed class UpdateBinariesCorruptedException : Exception
    {
        public UpdateBinariesCorruptedException(string message) : base(message)
        {
        }
    }
}
