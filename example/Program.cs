using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Android.Content;
using Microsoft.ApplicationInsights.Telemetry.Droid;

namespace Example
{
    /// <summary>
    /// Does what an app does with the library, on the stand-in device in stubs/Android.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var context = new Context { CacheDir = new Java.IO.File(Path.GetTempPath(), Guid.NewGuid().ToString("N")) };
            context.CacheDir.Mkdir();
            // Registering the package under the context's own name gives the session a version
            // name of "1.0"; without it, GetPackageInfo throws and the tests show the version
            // reported as "Unknown".
            context.PackageManager.InstalledPackages[context.PackageName] = "1.0";

            var session = ClientAnalyticsSession.Default;
            session.Enabled = true;
            session.Initialize(context, "example-app");
            session.LogEvent("Started");
            session.LogEvent("Menu/Open", "item", "file");
            session.LogEvent("Download", new Dictionary<string, object> { { "kind", "full" } }, new Dictionary<string, object> { { "bytes", 2048 } });
            session.LogPage("Home");
            TimedAnalyticsEvent load = session.StartTimedEvent("Load");
            Thread.Sleep(50);
            load.End();
            // As the tests show, a cancelled timed event is never logged, so only Load reaches the
            // file.
            session.StartTimedEvent("Abandoned").Cancel();
            session.OnStop(context);

            string sessionDir = Path.Combine(context.CacheDir.AbsolutePath, "instrumentation", session.SessionInfo.SessionId);
            // The first OnStop of a session writes a file named "1", and later stops write "2",
            // "3" and so on.
            string file = Path.Combine(sessionDir, "1");
            Console.WriteLine("Wrote " + file);
            Console.WriteLine(File.ReadAllText(file));

            // The new session's Initialize uploads the stopped one on a background task.
            session.StartNewSession(context);
            // The loop waits at most 100 times 100 ms, about ten seconds, and ends early once the
            // directory is gone.
            for (int i = 0; i < 100 && Directory.Exists(sessionDir); i++)
            {
                Thread.Sleep(100);
            }
            Console.WriteLine(Directory.Exists(sessionDir) ? "Upload did not complete: the session stays for a later launch" : "Upload completed");
        }
    }
}
