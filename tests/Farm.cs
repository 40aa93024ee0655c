using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Calmebex.Example;
using Calmebex.ServiceLibrary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calmebex.Tests
{
    /// <summary>
    /// One farm for the whole run, joined the way the example joins it, over a stand-in triple
    /// store started on a free loopback port.
    /// </summary>
    public class Farm : IDisposable
    {
        public static readonly int StorePort = 18181;
        public static readonly string StoreUrl = "http://127.0.0.1:" + StorePort;
        private static readonly object sync = new object();
        private static CalmebexServiceApplication application;
        private static Process store;

        public CalmebexServiceApplication Application { get { return application; } }

        public Farm()
        {
            lock (sync)
            {
                if (application != null) return;
                store = StartStore(StorePort, null);
                application = Host.Start("generic", StoreUrl);
            }
        }

        public static Process StartStore(int port, string credentials)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TripleStore.exe");
            Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port + (credentials == null ? "" : " " + credentials)) { UseShellExecute = false });
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return p; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new Exception("triple store did not start");
        }

        public void Dispose() { }

        /// <summary>
        /// The rewriter chain is process-wide, and a virtuoso service leaves its rewriter in it;
        /// a service set up for the generic store clears it again for the hosted generic service.
        /// </summary>
        public static void UseGenericRewriters()
        {
            new Calmebex.ServiceLibrary.Services.CalmebexService().initializeForTesting("generic");
        }

        static Farm()
        {
            AppDomain.CurrentDomain.DomainUnload += (s, e) => { if (store != null && !store.HasExited) store.Kill(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { if (store != null && !store.HasExited) store.Kill(); };
        }
    }

    [CollectionDefinition("farm")]
    public class FarmCollection : ICollectionFixture<Farm> { }
}
