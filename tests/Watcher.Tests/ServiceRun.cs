/*
 * Runs the built service as a child process and gives the tests helpers over its temporary tree.
 * The constructor lays out directories and settings before starting mono-service, captures its
 * output into a locked buffer, and blocks until docs is reported as watched, throwing otherwise.
 * Dispose kills a still-running process and waits for it before deleting the root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Lorraro.Watcher.Tests
{
    // Starts the built Watcher.exe under mono-service, as the README does, in a temporary directory
    // that holds watcher/watcher.properties, docs/ and the update directory docs/updates.
    public class ServiceRun : IDisposable
    {
        public readonly string Root;
        public readonly string Updates;
        /// <summary>
        /// Taken as the object is built, before the process starts; the time-log check measures its
        /// deadline from here.
        /// </summary>
        public readonly DateTime Started = DateTime.Now;
        private readonly Process process;
        private readonly StringBuilder console = new StringBuilder();

        public ServiceRun(string settings)
        {
            Root = Path.Combine(Path.GetTempPath(), "watcher-test-" + Guid.NewGuid().ToString("N"));
            Updates = Path.Combine(Root, "docs", "updates");
            Directory.CreateDirectory(Path.Combine(Root, "watcher"));
            Directory.CreateDirectory(Path.Combine(Root, "docs", "avoid", "keep"));
            Directory.CreateDirectory(Updates);
            WriteSettings(settings);

            // --no-daemon keeps the service in this child so its output can be read, and Stop
            // reads the process id from the lock file named by -l.
            ProcessStartInfo start = new ProcessStartInfo("mono-service",
                "--no-daemon -l:" + Path.Combine(Root, "lock") + " " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Watcher.exe"));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.WorkingDirectory = Root;
            start.EnvironmentVariables["WATCHER_PROPERTIES"] = Path.Combine(Root, "watcher", "watcher.properties");
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Root, "events");
            process = new Process();
            process.StartInfo = start;
            // Output arrives on another thread, hence the lock that Console shares.
            process.OutputDataReceived += (sender, e) => { lock (console) console.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            if (!WaitFor(() => Console.Contains("Directory found: " + Path.Combine(Root, "docs")), 30))
                throw new Exception("The service did not start watching:\n" + Console);
        }

        public string Console
        {
            get { lock (console) return console.ToString(); }
        }

        public void WriteSettings(string settings)
        {
            // Every settings file gets the same update directory and a 500 ms high pause ahead of
            // the test's own lines.
            File.WriteAllText(Path.Combine(Root, "watcher", "watcher.properties"),
                "updateDirectory=" + Updates + "\nhighPriorityPause=500\n" + settings.Replace("ROOT", Root));
        }

        public string Create(string relative)
        {
            string path = Path.Combine(Root, relative);
            // Close releases the handle at once so the service sees a finished empty file; the
            // parent directories must already exist.
            File.Create(path).Close();
            return path;
        }

        // The record for a path, in the file named by the hash that BackgroundService gives the path.
        public string Record(string path)
        {
            // For "ab": 31 × 97 + 98 = 3105; in the default unchecked context long paths overflow
            // and wrap, so the name can be negative.
            int hash = 0;
            foreach (char c in path)
                hash = 31 * hash + c;
            string file = Path.Combine(Updates, "" + hash);
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        public void Stop()
        {
            Process.Start("kill", File.ReadAllText(Path.Combine(Root, "lock")).Trim()).WaitForExit();
        }

        /// <summary>
        /// Polls every 200 ms and tests the condition before the deadline, so a zero or negative
        /// timeout still gives one try; it returns false so callers can assert.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, double seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(200);
            }
            return true;
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
            // Waiting for exit first keeps the service from writing into the directory being
            // deleted.
            process.WaitForExit();
            Directory.Delete(Root, true);
        }
    }
}
