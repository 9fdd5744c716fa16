// Starts the recovery server's stand-in (see RecoveryServer.cs) until Ctrl+C.
// Argument "maintenance": the state check answers NOK.
using System;
using System.Linq;
using System.Threading;

namespace VGRecoveryServer.Stub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            RecoveryServer server = new RecoveryServer { Maintenance = args.Contains("maintenance") };
            server.Start();
            Console.WriteLine("Recovery server stand-in on " + RecoveryServer.API_PREFIX + " and " + RecoveryServer.WWW_PREFIX + (server.Maintenance ? " (maintenance)" : "") + "; Ctrl+C stops it.");
            ManualResetEventSlim stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
            server.Stop();
        }
    }
}
