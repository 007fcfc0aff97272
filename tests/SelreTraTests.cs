/*
 * Tests SelreTra end to end. Each test writes a schedule file beside the running executable,
 * starts and stops SelreTra around a sleep, then checks which files the scheduled commands created
 * in a per-test temporary directory and counts the error entries in the Application event log. The
 * constructor points Mono's event log at that directory, so each test sees only its own entries.
 * Dispose removes both the schedule and the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
namespace com.bratanix
{
    // SelreTra's state is static: xunit runs the tests of one class one after another.
    public class SelreTraTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "zaltalin-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every test writes this same path, so each run replaces the previous test's schedule.
        /// </summary>
        private readonly string schedule = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "ZaltalinSched.txt");

        public SelreTraTests()
        {
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(dir, "log"));
        }

        public void Dispose()
        {
            File.Delete(schedule);
            Directory.Delete(dir, true);
        }

        private void Run(int waitms, params string[] lines)
        {
            File.WriteAllLines(schedule, lines);
            SelreTra.Start();
            Thread.Sleep(waitms);
            SelreTra.Stop();
        }

        private string Out(string name)
        {
            return Path.Combine(dir, name);
        }

        private int Errors()
        {
            using (EventLog log = new EventLog("Application"))
            {
                return log.Entries.Cast<EventLogEntry>().Count(x => x.Source == "ZALTALIN Scheduler" && x.EntryType == EventLogEntryType.Error);
            }
        }

        [Fact]
        public void RunsTheSchedule()
        {
            // Schedule lines are delay|program|arguments. The bare "0" and the non-numeric delay
            // must produce nothing, and the one-second entry must run exactly once within the four
            // seconds. The pipe inside the quoted sh argument must reach the shell instead of
            // splitting the line.
            Run(4000,
                "0",
                "x|touch|" + Out("nonnumeric"),
                "0|sh|-c \"echo x >> " + Out("zero") + "\"",
                "1|sh|-c \"echo x >> " + Out("one") + "\"",
                "0|sh|-c \"echo one|tr o 0 > " + Out("pipe") + "\"");
            // Gives the spawned shells time to finish writing after Stop.
            Thread.Sleep(500);
            Assert.Single(File.ReadAllLines(Out("zero")));
            Assert.Single(File.ReadAllLines(Out("one")));
            Assert.False(File.Exists(Out("nonnumeric")));
            Assert.Equal("0ne", File.ReadAllText(Out("pipe")).Trim());
        }

        [Fact]
        public void LogsFailures()
        {
            Run(3000,
                "0|" + Out("no-such-command"),
                "0|touch|" + Out("good"));
            Assert.True(File.Exists(Out("good")));
            // The missing program logs one error, and the entry after it still runs.
            Assert.Equal(1, Errors());

            // With no schedule file, Start is expected to log a second error.
            File.Delete(schedule);
            SelreTra.Start();
            Thread.Sleep(1000);
            SelreTra.Stop();
            Assert.Equal(2, Errors());
        }

        [Fact]
        public void StopCancelsTheFirstRun()
        {
            // Stopping at once must cancel even zero-delay entries without logging an error, and
            // the later sleep checks that nothing runs afterwards.
            Run(0, "0|touch|" + Out("never"));
            Thread.Sleep(2500);
            Assert.False(File.Exists(Out("never")));
            Assert.Equal(0, Errors());
        }
    }
}
