/*
 * Checks the wire format and lifecycle of the shared session by going through small helpers.
 * StartSession initializes the session on the current Context and opens a fresh session whose id
 * names its folder. ReadFile parses numbered file n of that folder, and Names lists each
 * transaction's tp in order. The tests then compare those packets and their per-transaction device
 * fields with expected values. Because the session outlives each test instance, every test starts
 * its own session, and the constructor turns the session back on, so state from an earlier test
 * does not leak into the files read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Android.Content;
using Android.Net;
using Microsoft.ApplicationInsights.Telemetry.Droid;
using Newtonsoft.Json.Linq;
using Xunit;

// The session is one process-wide object.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telemetry.Tests
{
    /// <summary>
    /// Runs the jobs through ClientAnalyticsSession.Default on a stand-in Context whose cache is a
    /// fresh temporary directory, and reads back the files that OnStop writes.
    /// </summary>
    public partial class SessionTests : IDisposable
    {
        private const string SESSION_START = "App Lifecycle/Session Start";
        /// <summary>
        /// This is the single Default instance, so Enabled and the current session carry from one
        /// test into the next unless the constructor or StartSession resets them.
        /// </summary>
        private readonly ClientAnalyticsSession mSession = ClientAnalyticsSession.Default;
        /// <summary>
        /// xUnit creates the class anew for each test, so each test gets its own root, and Dispose
        /// removes it.
        /// </summary>
        private readonly string mCacheRoot = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This field is not readonly because StopTwoFilesInNewCache replaces it with a Context on
        /// a second cache under the same root.
        /// </summary>
        private Context mContext;

        public SessionTests()
        {
            this.mContext = this.NewContext("cache");
            // Without this, a test that turns logging off would leave it off for every later test.
            this.mSession.Enabled = true;
            // Uploads go to a port where nothing listens unless a test points them elsewhere.
            Environment.SetEnvironmentVariable("INSTRUMENTATION_SERVER", FreeAddress());
        }

        public void Dispose()
        {
            // An upload task that still runs may create the instrumentation directory again while
            // it is deleted; the temporary directory is then left behind.
            try
            {
                // The delete is recursive, so it removes every cache made by NewContext along with
                // the session folders in them.
                Directory.Delete(this.mCacheRoot, true);
            }
            catch (IOException)
            {
            }
        }

        private Context NewContext(string cacheName)
        {
            var context = new Context { CacheDir = new Java.IO.File(this.mCacheRoot, cacheName) };
            // CreateDirectory also makes the missing root on first use, which the stub's Mkdir
            // would refuse to do.
            Directory.CreateDirectory(context.CacheDir.AbsolutePath);
            return context;
        }

        /// <summary>
        /// A new session, so that its SessionData reads this test's Context.
        /// </summary>
        private string StartSession()
        {
            this.mSession.Initialize(this.mContext, "app-id");
            this.mSession.StartNewSession(this.mContext);
            // The id is read after StartNewSession, so it names the session the test logs into,
            // not the previous test's.
            return this.mSession.SessionInfo.SessionId;
        }

        private string SessionDir(string sessionId)
        {
            return Path.Combine(this.mContext.CacheDir.AbsolutePath, "instrumentation", sessionId);
        }

        private JObject ReadFile(string sessionId, int n)
        {
            string text = File.ReadAllText(Path.Combine(this.SessionDir(sessionId), n.ToString()));
            Assert.StartsWith("sessionData=", text);
            // For example, a file reading sessionData={"sid":…} is parsed from the opening brace
            // onward.
            return JObject.Parse(text.Substring("sessionData=".Length));
        }

        private static IEnumerable<string> Names(JObject packet)
        {
            return packet["transactions"].Select(t => (string)t["tp"]);
        }

        private JArray StopOneEvent()
        {
            string sessionId = this.StartSession();
            this.mSession.LogEvent("Event");
            this.mSession.OnStop(this.mContext);
            // The array holds the session-start page followed by Event, and each transaction
            // carries the device fields that the theories check.
            return (JArray)this.ReadFile(sessionId, 1)["transactions"];
        }

        [Fact]
        public void LoggedEventsAreWrittenOnStop()
        {
            string sessionId = this.StartSession();
            this.mSession.LogEvent("Plain");
            this.mSession.LogEvent("Menu/Open", "item", "new file");
            this.mSession.LogEvent("Stats", new Dictionary<string, object> { { "kind", "full" } }, new Dictionary<string, object> { { "count", 3 } });
            var built = new InstrumentationEvent(EventType.LogEvent, "Built", null, null);
            built.AddProperty("source", "test");
            built.AddMetric("size", 12);
            this.mSession.LogEvent(built);
            this.mSession.OnStop(this.mContext);

            JObject packet = this.ReadFile(sessionId, 1);
            Assert.Equal(1, (int)packet["sequenceId"]);
            // Stored files keep moreData true; the upload test shows that only the closing packet
            // sent afterwards carries false.
            Assert.True((bool)packet["moreData"]);
            // The sid in the packet is the session id upper-cased.
            Assert.Equal(sessionId.ToUpper(), (string)packet["sid"]);
            Assert.Equal(new[] { SESSION_START, "Plain", "Menu/Open", "Stats", "Built" }, Names(packet));
            JToken[] transactions = packet["transactions"].ToArray();
            Assert.Equal("page", (string)transactions[0]["jsa"]);
            Assert.Equal("{\"vh\":[{\"vN\":0,\"vP\":\"" + SESSION_START + "\"}]}", (string)transactions[0]["data"]);
            Assert.Equal("event", (string)transactions[1]["jsa"]);
            Assert.Equal("{\"evt\":[{\"eN\":\"Plain\",\"eP\":\"\",\"eV\":\"\"}]}", (string)transactions[1]["data"]);
            // A slash splits the name, so "Menu/Open" becomes eP "Menu" and eN "Open" with no eV
            // key, while a plain name gets empty eP and eV.
            Assert.Equal("{\"evt\":[{\"eN\":\"Open\",\"eP\":\"Menu\"}],\"prp\":[{\"pN\":\"item\",\"pV\":\"new file\"}]}", (string)transactions[2]["data"]);
            Assert.Equal("{\"evt\":[{\"eN\":\"Stats\",\"eP\":\"\",\"eV\":\"\"}],\"prp\":[{\"pN\":\"kind\",\"pV\":\"full\"}],\"met\":[{\"pN\":\"count\",\"pV\":3}]}", (string)transactions[3]["data"]);
            // A metric given as 3 in a dictionary stays a JSON number, while one added through
            // AddMetric, 12, is written as the string "12".
            Assert.Equal("{\"evt\":[{\"eN\":\"Built\",\"eP\":\"\",\"eV\":\"\"}],\"prp\":[{\"pN\":\"source\",\"pV\":\"test\"}],\"met\":[{\"pN\":\"size\",\"pV\":\"12\"}]}", (string)transactions[4]["data"]);

            this.mSession.LogEvent("Again");
            this.mSession.OnStop(this.mContext);
            // The second file holds only what was logged since the first stop, and the
            // session-start page is not repeated.
            packet = this.ReadFile(sessionId, 2);
            Assert.Equal(2, (int)packet["sequenceId"]);
            Assert.Equal(new[] { "Again" }, Names(packet));

            this.mSession.LogEvent("Third");
            this.mSession.OnStop(this.mContext);
            Assert.Equal(3, (int)this.ReadFile(sessionId, 3)["sequenceId"]);
        }

        [Fact]
        public void LogPageWritesAPageTransaction()
        {
            string sessionId = this.StartSession();
            this.mSession.LogPage("Home/Settings");
            this.mSession.OnStop(this.mContext);

            JToken page = this.ReadFile(sessionId, 1)["transactions"][1];
            Assert.Equal("page", (string)page["jsa"]);
            Assert.Equal("Home/Settings", (string)page["tp"]);
            Assert.Equal("{\"vh\":[{\"vN\":0,\"vP\":\"Home/Settings\"}]}", (string)page["data"]);
        }

        [Fact]
        public void TimedEventIsLoggedOnceWhenItEnds()
        {
            string sessionId = this.StartSession();
            TimedAnalyticsEvent timed = this.mSession.StartTimedEvent("Load");
            TimedAnalyticsEvent cancelled = this.mSession.StartTimedEvent("Abandoned");
            Thread.Sleep(20);
            timed.End();
            timed.End();
            cancelled.Cancel();
            // The second End, and End after Cancel, add nothing, so Load appears once and
            // Abandoned never does.
            cancelled.End();
            this.mSession.OnStop(this.mContext);

            JObject packet = this.ReadFile(sessionId, 1);
            Assert.Equal(new[] { SESSION_START, "Load" }, Names(packet));
            // d is a string of whole milliseconds; it must be at least the 20 ms slept, and the
            // upper bound only guards against nonsense.
            Assert.InRange(int.Parse((string)packet["transactions"][1]["d"]), 20, 60000);
        }

        [Fact]
        public void SessionIsKeptUntilANewOneStarts()
        {
            string first = this.StartSession();
            // OnStart keeps the running session, both before and after a stop; only
            // StartNewSession replaces it.
            this.mSession.OnStart(this.mContext);
            Assert.Equal(first, this.mSession.SessionInfo.SessionId);
            this.mSession.LogEvent("First");
            this.mSession.OnStop(this.mContext);
            this.mSession.OnStart(this.mContext);
            Assert.Equal(first, this.mSession.SessionInfo.SessionId);

            this.mSession.StartNewSession(this.mContext);
            string second = this.mSession.SessionInfo.SessionId;
            Assert.NotEqual(first, second);
            this.mSession.LogEvent("Second");
            this.mSession.OnStop(this.mContext);
            // The second session's first file starts with its own session-start page and holds
            // nothing logged in the first session.
            Assert.Equal(new[] { SESSION_START, "Second" }, Names(this.ReadFile(second, 1)));
        }

        [Fact]
        public void NothingIsLoggedOrWrittenWhileDisabled()
        {
            string sessionId = this.StartSession();
            this.mSession.Enabled = false;
            this.mSession.LogEvent("Dropped");
            this.mSession.LogPage("Dropped");
            this.mSession.StartTimedEvent("Dropped").End();
            this.mSession.OnStop(this.mContext);
            // With nothing logged while disabled, OnStop creates no session folder at all.
            Assert.False(Directory.Exists(this.SessionDir(sessionId)));

            this.mSession.Enabled = true;
            this.mSession.LogEvent("Kept");
            this.mSession.OnStop(this.mContext);
            // The session-start page logged before disabling survives the disabled OnStop and is
            // written together with Kept as file 1.
            Assert.Equal(new[] { SESSION_START, "Kept" }, Names(this.ReadFile(sessionId, 1)));
        }

        [Theory]
        [InlineData("ACME", "ACME X1", "ACME X1")]
        [InlineData("Acme", "x1", "ACME X1")]
        public void DeviceModelNamesTheManufacturerOnce(string manufacturer, string model, string expected)
        {
            Android.OS.Build.Manufacturer = manufacturer;
            Android.OS.Build.Model = model;
            Assert.All(this.StopOneEvent(), t => Assert.Equal(expected, (string)t["dm"]));
        }

        [Theory]
        [InlineData(ConnectivityType.Wifi, "WF")]
        [InlineData(ConnectivityType.Ethernet, "Et")]
        [InlineData(ConnectivityType.MobileHipri, "MB")]
        [InlineData(ConnectivityType.Bluetooth, "Ot")]
        [InlineData(null, "No")]
        public void NetworkTypeIsCoded(ConnectivityType? type, string expected)
        {
            // A null ActiveNetworkInfo is how the stub shows a device with no network, which is
            // coded No.
            this.mContext.ConnectivityManager.ActiveNetworkInfo = type == null ? null : new NetworkInfo { Type = type.Value };
            Assert.All(this.StopOneEvent(), t => Assert.Equal(expected, (string)t["msn"]));
        }

        [Fact]
        public void AppVersionIsUnknownWithoutThePackageAndDeviceIdIsKept()
        {
            JArray first = this.StopOneEvent();
            // The fresh Context lists no packages, so the version lookup fails and av becomes
            // "Unknown".
            Assert.All(first, t => Assert.Equal("Unknown", (string)t["av"]));
            this.mContext.PackageManager.InstalledPackages[this.mContext.PackageName] = "2.1";
            JArray second = this.StopOneEvent();
            Assert.All(second, t => Assert.Equal("2.1", (string)t["av"]));

            string uid = (string)first[0]["uid"];
            // The uid is upper-case hex and hyphens in braces, the shape of a formatted GUID.
            Assert.Matches("^\\{[0-9A-F-]{36}\\}$", uid);
            // The same uid appears in both sessions, so the device id is kept across sessions on
            // the same Context rather than made anew.
            Assert.All(first.Concat(second), t => Assert.Equal(uid, (string)t["uid"]));
        }
    }
}
