/*
 * Calls a local WCF service over net.tcp without security to run an installer file with arguments
 * in a given session. Each call opens its own channel, runs the synchronous operation on the
 * thread pool, and tells a service that answered, even with a fault, apart from one that could not
 * be reached.
 */
using System;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading.Tasks;
using log4net;
using Brarovo.Framework.Common;

namespace Brarovo.Deployment.Update
{
    /// <summary>The contract of the Troubleshooter service, which runs installers for the product's programs.</summary>
    [ServiceContract]
    public interface IUpdateService
    {
        [OperationContract]
        RunApplicationResult RunApplication(string fileName, string arguments, int sessionId);
    }

    [DataContract]
    public class RunApplicationResult
    {
        public enum ExecuteApplicationResult
        {
            Success,
            UnknownError,
            NonZeroExitCode
        }

        [DataMember]
        public ExecuteApplicationResult ExecutionResult { get; set; }

        [DataMember]
        public int ExitCode { get; set; }

        /// <summary>
        /// Not a data member, so it never crosses the wire; in the shown code only the caller sets
        /// it, from a fault.
        /// </summary>
        public Exception Error { get; set; }
    }

    public static class UpdateServiceCaller
    {
        public const string ServiceAddress = "net.tcp://localhost:8731/Brarovo.Troubleshooter.Service/UpdateService";

        private static readonly ILog Log = LogFactory.Instance.GetLogger(typeof(UpdateServiceCaller));

        public static NetTcpBinding CreateBinding() => new NetTcpBinding(SecurityMode.None);

        /// <summary>
        /// The flag tells whether the service was reached; when it was not, the result is null.
        /// </summary>
        public static async Task<(bool, RunApplicationResult)> TryInvokeAsync(string fileName, string arguments, int sessionId)
        {
            var factory = new ChannelFactory<IUpdateService>(CreateBinding(), ServiceAddress);
            try
            {
                var channel = factory.CreateChannel();
                var result = await Task.Run(() => channel.RunApplication(fileName, arguments, sessionId)).ConfigureAwait(false);
                return (true, result);
            }
            catch (FaultException ex)
            {
                Log.Error("Autoupdate service failed to run the update", ex);
                return (true, new RunApplicationResult { ExecutionResult = RunApplicationResult.ExecuteApplicationResult.UnknownError, Error = ex });
            }
            catch (Exception ex) when (ex is CommunicationException || ex is SocketException)
            {
                Log.Warn("Autoupdate service is not reachable: " + ex.Message);
                return (false, null);
            }
            finally
            {
                // Abort releases the factory and its channel on every path without a closing
                // handshake.
                factory.Abort();
            }
        }
    }
}
