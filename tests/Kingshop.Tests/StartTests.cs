using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Kingshop.Tests
{
    // The start, KingshopAutoSync.exe JOB: every job first lists its shops from the ERP database.
    [Collection("settings")]
    public class StartTests
    {
        private static readonly string[] JobNames = { "download", "stockout", "oxooutstock", "jitxwait", "skunotify", "goods",
            "stock", "fullstock", "delivery", "refund", "refundstatus", "agintentrefund", "exchange", "sendgoodscancel", "safelog",
            "jdlog", "fulllink" };

        public static IEnumerable<object[]> Jobs()
        {
            return JobNames.Select(job => new object[] { job });
        }

        private static int Run(out string output, params string[] args)
        {
            TextWriter saved = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                return KingshopAutoSync.Program.Main(args);
            }
            finally
            {
                Console.SetOut(saved);
                output = writer.ToString();
            }
        }

        [Theory]
        [InlineData]
        [InlineData("nosuchjob")]
        public void NoOrUnknownJobPrintsTheJobsAndReturns1(params string[] args)
        {
            string output;
            Assert.Equal(1, Run(out output, args));
            foreach (string job in JobNames)
            {
                Assert.Contains("  " + job + " ", output);
            }
        }

        // Each job's shop list is read from the database that [Database] ConnectionString names; with no
        // SQL Server there, the job stops with 2 before any platform is called.
        [Theory]
        [MemberData(nameof(Jobs))]
        public void JobReachesTheConfiguredDatabase(string job)
        {
            var db = new TcpListener(IPAddress.Loopback, 0);
            db.Start();
            int connections = 0;
            var acceptor = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        db.AcceptTcpClient().Close();
                        Interlocked.Increment(ref connections);
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true };
            acceptor.Start();
            int port = ((IPEndPoint)db.LocalEndpoint).Port;
            try
            {
                using (new Settings("[Database]", "ConnectionString=Server=127.0.0.1," + port + ";Database=Kingshop;User ID=sa;Password=x;Connect Timeout=3;Pooling=false"))
                {
                    string output;
                    Assert.Equal(2, Run(out output, job.ToUpperInvariant()));
                    Assert.Contains("Cannot list the shops", output);
                }
                Assert.True(connections > 0, "no connection to the configured database");
            }
            finally
            {
                db.Stop();
            }
        }
    }
}
