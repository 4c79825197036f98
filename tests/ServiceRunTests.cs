/*
 * Drives the service through its own timer against the shared database. Each test writes
 * PolicyConfiguration, starts ticks every 200 ms and watches an outside effect, either the day's
 * service log file or the event log entries. StopTicking has to follow every StartTicking, or the
 * timer keeps firing into later tests that reset the same tables.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Service = global::SyncAttendanceDataService.SyncAttendanceDataService;

namespace SyncAttendanceDataService.Tests
{
    public class ServiceRunTests : StandIns
    {
        static Service StartTicking()
        {
            var service = new Service();
            // The short interval lets several ticks fall inside the waits below.
            service.timer.Interval = 200;
            service.timer.Start();
            return service;
        }

        /// <summary>A tick in progress starts the timer again when it ends: push that one far off.</summary>
        static void StopTicking(Service service)
        {
            service.timer.Stop();
            service.timer.Interval = int.MaxValue;
            // The pause gives a running tick time to finish, and the second Stop then cancels the
            // restart that tick makes at its end.
            Thread.Sleep(1000);
            service.timer.Stop();
        }

        static string ServiceLog(string folder)
        {
            // The name carries today's date as day, month and year, so it matches only a log
            // written by a tick of the same day.
            return Path.Combine(folder, "Completed", "ServiceLog_" + DateTime.Now.ToString("ddMMyyyy") + ".txt");
        }

        [Fact]
        public void A_tick_runs_Process_once_DataProcessDate_has_passed()
        {
            var folder = NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "Completed"));
            // A date one day back lets a tick go on to processing. The folder holds only an empty
            // Completed subfolder, so the missing-CSV message in the log shows that processing
            // ran.
            Sql("UPDATE PolicyConfiguration SET DataProcessDate = @p0, ApproFolderPath = @p1", DateTime.Now.AddDays(-1), folder);
            var service = StartTicking();
            try
            {
                WaitUntil(() => File.Exists(ServiceLog(folder)) &&
                    File.ReadAllText(ServiceLog(folder)).Contains("CSV file not found in the specified folder"));
            }
            finally
            {
                StopTicking(service);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void No_tick_processes_while_DataProcessDate_is_empty_or_ahead(bool ahead)
        {
            var folder = NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "Completed"));
            // DBNull.Value is bound as SQL NULL, which gives the empty case; true gives a date one
            // day ahead.
            Sql("UPDATE PolicyConfiguration SET DataProcessDate = @p0, ApproFolderPath = @p1",
                ahead ? (object)DateTime.Now.AddDays(1) : DBNull.Value, folder);
            var service = StartTicking();
            // About ten ticks at 200 ms fit in this pause, and none of them may write the service
            // log.
            Thread.Sleep(2000);
            StopTicking(service);
            Assert.False(File.Exists(ServiceLog(folder)));
        }

        [Fact]
        public void A_failed_tick_is_logged_and_the_next_tick_still_comes()
        {
            // The baseline taken below keeps failure entries left by earlier runs out of the
            // comparison.
            Func<int> failures = () => EventLogEntries().Count(entry =>
                entry.Contains("GetPolicyConfigurationDetails(); Error") && entry.Contains("SqlException"));
            var before = failures();
            // Renaming the table makes the policy read fail on every tick.
            Sql("RENAME TABLE PolicyConfiguration TO PolicyConfigurationOff");
            Service service = null;
            try
            {
                service = StartTicking();
                // Two new failures prove that the timer fired again after the first failed tick.
                WaitUntil(() => failures() >= before + 2);
            }
            finally
            {
                // service stays null if construction throws. The table is renamed back in every
                // case so that later tests find it.
                if (service != null) StopTicking(service);
                Sql("RENAME TABLE PolicyConfigurationOff TO PolicyConfiguration");
            }
        }
    }
}
