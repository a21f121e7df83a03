// A stand-in, not the product: the Troubleshooter Windows service can't be had here. This console program hosts
// the library's IUpdateService where UpdateServiceCaller looks for it, runs the file it is asked to run, waits
// for it to end and answers with its exit code.
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Threading;
using Brarovo.Deployment.Update;

namespace Brarovo.Troubleshooter.Service
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class UpdateService : IUpdateService
    {
        public RunApplicationResult RunApplication(string fileName, string arguments, int sessionId)
        {
            Console.WriteLine($"Running '{fileName}' {arguments} (session {sessionId})");
            Process process;
            try
            {
                process = Process.Start(new ProcessStartInfo(fileName, arguments)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(fileName)
                });
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }

            using (process)
            {
                process.WaitForExit();
                Console.WriteLine($"'{fileName}' ended with exit code {process.ExitCode}");
                return new RunApplicationResult
                {
                    ExecutionResult = process.ExitCode == 0
                        ? RunApplicationResult.ExecuteApplicationResult.Success
                        : RunApplicationResult.ExecuteApplicationResult.NonZeroExitCode,
                    ExitCode = process.ExitCode
                };
            }
        }
    }

    internal static class Program
    {
        private static void Main()
        {
            using (var host = new ServiceHost(new UpdateService()))
            {
                host.AddServiceEndpoint(typeof(IUpdateService), UpdateServiceCaller.CreateBinding(), UpdateServiceCaller.ServiceAddress);
                host.Open();
                Console.WriteLine($"Listening at {UpdateServiceCaller.ServiceAddress}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
