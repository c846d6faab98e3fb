using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Collector;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Telemetry.Tests
{
    /// <summary>
    /// Initialize uploads the sessions that earlier launches left, on a background task.
    /// </summary>
    public partial class SessionTests
    {
        private static string FreeAddress()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        /// <summary>
        /// A session stopped with two files, then moved to the cache of a new Context. The uploads
        /// that StartSession started read the current session only when they run, so in the first
        /// cache a late one could send the stopped session a second time.
        /// </summary>
        private string StopTwoFilesInNewCache()
        {
            string sessionId = this.StartSession();
            this.mSession.LogEvent("First");
            this.mSession.OnStop(this.mContext);
            this.mSession.LogEvent("Second");
            this.mSession.OnStop(this.mContext);
            string stoppedDir = this.SessionDir(sessionId);
            this.mContext = this.NewContext("next");
            Directory.CreateDirectory(Path.GetDirectoryName(this.SessionDir(sessionId)));
            Directory.Move(stoppedDir, this.SessionDir(sessionId));
            return sessionId;
        }

        [Fact]
        public void EarlierSessionIsUploadedFileByFileThenClosed()
        {
            string stopped = this.StopTwoFilesInNewCache();
            string address = FreeAddress();
            var collector = new StatsCollector(address);
            Task.Run(() => collector.Run(line => { }));
            try
            {
                Environment.SetEnvironmentVariable("INSTRUMENTATION_SERVER", address);
                this.mSession.StartNewSession(this.mContext);
                for (int i = 0; i < 200 && Directory.Exists(this.SessionDir(stopped)); i++)
                {
                    Thread.Sleep(50);
                }
                Assert.False(Directory.Exists(this.SessionDir(stopped)));

                JObject[] packets = collector.Packets.Where(p => (string)p["sid"] == stopped.ToUpper()).ToArray();
                Assert.Equal(new[] { 1, 2, 3 }, packets.Select(p => (int)p["sequenceId"]));
                Assert.Equal(new[] { true, true, false }, packets.Select(p => (bool)p["moreData"]));
                Assert.Equal(new[] { SESSION_START, "First" }, Names(packets[0]));
                Assert.Equal(new[] { "Second" }, Names(packets[1]));
                Assert.Empty(Names(packets[2]));
            }
            finally
            {
                collector.Stop();
            }
        }

        [Fact]
        public void FailedUploadLeavesTheSessionForLater()
        {
            string stopped = this.StopTwoFilesInNewCache();
            this.mSession.StartNewSession(this.mContext);
            // Nothing marks the end of a failed upload, so the files are watched for a second.
            for (int i = 0; i < 20; i++)
            {
                Assert.Equal(2, Directory.GetFiles(this.SessionDir(stopped)).Length);
                Thread.Sleep(50);
            }
        }
    }
}
