/*
 * Exercises a real Watcher process through ServiceRun and judges it only by what it leaves behind:
 * console lines, one record file per changed path, its log and event log files.
 * RunningServiceTests share one service through the class fixture, so their checks must not depend
 * on each other or on run order. ReloadTests and StopTests start their own service because they
 * rewrite settings or end the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Lorraro.Watcher.Tests
{
    // One service, watching docs and docs/avoid/keep, shared by the checks that leave its configuration alone.
    public class RunningServiceTests : IClassFixture<RunningServiceTests.Service>
    {
        public class Service : ServiceRun
        {
            /// <summary>
            /// docs/avoid is avoided while its child keep is listed, and a 20000 ms low pause sets
            /// the two priorities well apart; no priorityExtensions are given, so the priority
            /// check relies on the service's own choice for .TXT and .dat.
            /// </summary>
            public Service() : base("directories=ROOT/docs,ROOT/docs/avoid/keep\ndirectoriesToAvoid=ROOT/docs/avoid\n"
                + "regexToAvoid=skip-me\nlowPriorityPause=20000\nlogging=true\n") { }
        }

        private readonly Service service;

        public RunningServiceTests(Service service)
        {
            this.service = service;
        }

        [Fact]
        public void Start_WatchesEveryListedDirectory()
        {
            // The trailing newline pins the whole line, since the docs line is a prefix of the
            // docs/avoid/keep line.
            Assert.Contains("Directory found: " + Path.Combine(service.Root, "docs") + "\n", service.Console);
            Assert.Contains("Directory found: " + Path.Combine(service.Root, "docs", "avoid", "keep") + "\n", service.Console);
        }

        [Fact]
        public void Record_EachChangeLeavesItsLastEventInUpdateDirectory()
        {
            string created = service.Create("docs/created.txt");
            string changed = service.Create("docs/changed.txt");
            string renamed = service.Create("docs/renamed.txt");
            string deleted = service.Create("docs/deleted.txt");
            // Waiting for deleted's CREATED record first ensures its DELETED record later replaces
            // a known event, as each record file holds one event per path.
            Assert.True(ServiceRun.WaitFor(() => service.Record(deleted) == "CREATED," + deleted, 5));

            File.AppendAllText(changed, "more");
            string newName = Path.Combine(service.Root, "docs", "new-name.txt");
            // A rename as a user makes it: Mono's File.Move links and unlinks.
            Process.Start("mv", renamed + " " + newName).WaitForExit();
            File.Delete(deleted);

            // A rename is recorded under the new path as RENAMEDNEWNAME.
            Assert.True(ServiceRun.WaitFor(() => service.Record(changed) == "MODIFIED," + changed
                && service.Record(newName) == "RENAMEDNEWNAME," + newName
                && service.Record(deleted) == "DELETED," + deleted, 5));
            // created was touched once, so its record still holds its first event.
            Assert.Equal("CREATED," + created, service.Record(created));
        }

        [Fact]
        public void Priority_ExtensionChoosesTheHighOrTheLowPause()
        {
            // Wait for the low priority worker to begin its pause, so that the low file waits all of it.
            Func<int> lowPauses = () => Regex.Matches(service.Console, "Sleeping 20000 ms").Count;
            // Counting first means only a pause that starts after this point ends the wait; 25 s
            // covers one 20 s pause with slack.
            int pauses = lowPauses();
            Assert.True(ServiceRun.WaitFor(() => lowPauses() > pauses, 25));
            string high = service.Create("docs/high.TXT");
            string low = service.Create("docs/low.dat");

            // With the 500 ms high pause 3 s is enough, while the low file must still be waiting
            // in the 20 s pause just begun.
            Assert.True(ServiceRun.WaitFor(() => service.Record(high) != null, 3));
            Assert.Null(service.Record(low));
            Assert.True(ServiceRun.WaitFor(() => service.Record(low) != null, 25));
        }

        [Fact]
        public void Skip_UpdateDirectoryRegexAndAvoidedDirectoriesButNotLongerWatchedOnes()
        {
            // docs/updates is the update directory yet lies inside the watched docs tree.
            string update = service.Create("docs/updates/update.txt");
            string regex = service.Create("docs/skip-me.txt");
            string avoided = service.Create("docs/avoid/avoided.txt");
            string kept = service.Create("docs/avoid/keep/kept.txt");
            string beside = service.Create("docs/avoid.txt");

            // kept and beside prove events are flowing, and beside shows that avoiding docs/avoid
            // does not skip docs/avoid.txt; the extra 1.5 s gives the skipped files the same
            // chance to appear.
            Assert.True(ServiceRun.WaitFor(() => service.Record(kept) != null && service.Record(beside) != null, 5));
            Thread.Sleep(1500);
            Assert.Null(service.Record(update));
            Assert.Null(service.Record(regex));
            Assert.Null(service.Record(avoided));
        }

        [Fact]
        public void Log_IsWrittenBesideThePropertiesAndNotRecorded()
        {
            string log = Path.Combine(service.Root, "watcher", "log.txt");
            // FileShare.ReadWrite lets the open succeed while the service may still have the log
            // open for writing.
            using (StreamReader reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.Contains("Will start watching", reader.ReadToEnd());
            Thread.Sleep(1500);
            // The log lies in the watcher directory, which the configuration watches, yet it must
            // get no record.
            Assert.Null(service.Record(log));
        }

        [Fact]
        public void TimeLog_WritesArcaneTimeToTheEventLogEveryMinute()
        {
            string dir = Path.Combine(service.Root, "events", "ArcaneTimeLogger");
            // The deadline runs from the service's start, as the shared fixture may already be
            // old; once 90 s have passed, WaitFor still checks once.
            Assert.True(ServiceRun.WaitFor(() => Directory.Exists(dir)
                && Directory.GetFiles(dir, "*.log").Any(f => File.ReadAllText(f).Contains("Arcane Time:")),
                90 - (DateTime.Now - service.Started).TotalSeconds));
        }
    }

    public class ReloadTests
    {
        [Fact]
        public void Reload_NewDirectoriesAreWatchedAndOldOnesNoLonger()
        {
            using (ServiceRun service = new ServiceRun("directories=ROOT/docs\n"))
            {
                Directory.CreateDirectory(Path.Combine(service.Root, "other"));
                string before = service.Create("docs/before.txt");
                Assert.True(ServiceRun.WaitFor(() => service.Record(before) != null, 5));

                service.WriteSettings("directories=ROOT/other\n");
                // The service picks up the rewritten file on its own; 30 s bounds the reload.
                Assert.True(ServiceRun.WaitFor(() => service.Console.Contains("Directory found: " + Path.Combine(service.Root, "other")), 30));
                string added = service.Create("other/added.txt");
                string old = service.Create("docs/old.txt");

                Assert.True(ServiceRun.WaitFor(() => service.Record(added) != null, 5));
                Thread.Sleep(1500);
                Assert.Null(service.Record(old));
            }
        }
    }

    public class StopTests
    {
        [Fact]
        public void Stop_EndsTheWorkersAndRecordsNoLaterChange()
        {
            // With a 1000 ms low pause a live low worker prints Sleeping about every second, so
            // silence after the stop shows it ended.
            using (ServiceRun service = new ServiceRun("directories=ROOT/docs\nlowPriorityPause=1000\n"))
            {
                string before = service.Create("docs/before.dat");
                Assert.True(ServiceRun.WaitFor(() => service.Record(before) != null, 5));

                service.Stop();
                Thread.Sleep(2000);
                int stopped = service.Console.Length;
                string after = service.Create("docs/after.txt");
                Thread.Sleep(3000);

                Assert.DoesNotContain("Sleeping", service.Console.Substring(stopped));
                Assert.Null(service.Record(after));
            }
        }
    }
}
