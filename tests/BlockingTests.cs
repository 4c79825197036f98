using System.Net;
using Xunit;
using Service = global::SyncAttendanceDataService.SyncAttendanceDataService;

namespace SyncAttendanceDataService.Tests
{
    public class BlockingTests : StandIns
    {
        /// <summary>
        /// Counts the saved rows for one tag and EmployeeCode. The tests expect exactly 1 per saved
        /// batch, so a batch saved twice fails them as surely as one not saved.
        /// </summary>
        static long Saved(string tag, string employeeCode)
        {
            return Count("SELECT COUNT(*) FROM EmployeeBlockingDetails WHERE tag = @p0 AND EmployeeCode = @p1", tag, employeeCode);
        }

        [Fact]
        public void Blocking_disables_each_policy_s_users_and_saves_each_batch()
        {
            // Shifts 31 and 32 differ only in NightShift. The last two marks put the day user on
            // 31 and the night user on 32, so the daily-hours job meets both a day and a night
            // case.
            Sql("INSERT INTO ShiftPolicy (Shift_Id, Flag, NightShift) VALUES (31, 'B', 'No'), (32, 'B', 'Yes')");
            var marks = new[] { new[] { "7A", "0", "0" }, new[] { "7P", "0", "0" }, new[] { "WWHB", "0", "0" },
                new[] { "QOTB", "0", "0" }, new[] { "DHEXB", "31", "0" }, new[] { "DHEXB", "32", "1" } };
            var ids = new string[marks.Length];
            for (int i = 0; i < marks.Length; i++)
            {
                ids[i] = NewId();
                AddUser(ids[i], "false");
                MarkForPolicy(marks[i][0], ids[i], int.Parse(marks[i][1]), int.Parse(marks[i][2]));
            }

            // One service instance runs all five blocking jobs in turn. Each job must disable its
            // own tag's users, and all six users must end disabled with one saved row each.
            var service = new Service();
            service.Blocking7DayAbsent(false);
            service.Blocking7dayPresent(false);
            service.BlockingDailyExceedHours(false);
            service.BlockingWeeklyOFWorkingHours(false);
            service.BlockingQuarterlyOvertime(false);

            for (int i = 0; i < marks.Length; i++)
            {
                Assert.Equal("true", Disabled(ids[i]));
                Assert.Equal(1, Saved(marks[i][0], ids[i]));
            }
            // After five jobs the certificate validation callback still holds a single delegate,
            // so running the jobs must not add one handler per run.
            Assert.Single(ServicePointManager.ServerCertificateValidationCallback.GetInvocationList());
        }

        [Fact]
        public void A_user_the_server_refuses_is_left_out_of_the_saved_batch()
        {
            string known = NewId(), unknown = NewId();
            AddUser(known, "false");
            MarkForPolicy("7P", known);
            MarkForPolicy("7P", unknown);

            new Service().Blocking7dayPresent(false);

            Assert.Equal("true", Disabled(known));
            Assert.Equal(1, Saved("7P", known));
            Assert.Equal(0, Saved("7P", unknown));
        }

        [Fact]
        public void Unblocking_enables_each_policy_s_users_and_saves_each_batch()
        {
            Sql("INSERT INTO ShiftPolicy (Shift_Id, Flag, NightShift) VALUES (41, 'UB', 'No')");
            string daily = NewId(), present = NewId(), weekly = NewId();
            foreach (var id in new[] { daily, present, weekly }) AddUser(id, "true");
            MarkForPolicy("DHEXUB", daily, 41);
            MarkForPolicy("UB7P", present);
            MarkForPolicy("WWHUB", weekly);

            var service = new Service();
            service.UnBlockingDailyExceedHours(true);
            service.UnBlocking7Daypresent(true);
            service.UnBlockingWeeklyWorkHours(true);

            Assert.Equal("false", Disabled(daily));
            Assert.Equal("false", Disabled(present));
            Assert.Equal("false", Disabled(weekly));
            Assert.Equal(1, Saved("DHEXUB", daily));
            Assert.Equal(1, Saved("UB7P", present));
            Assert.Equal(1, Saved("WWHUB", weekly));
        }

        [Fact]
        public void Each_comma_separated_id_of_an_EmployeeCode_is_disabled()
        {
            string first = NewId(), second = NewId();
            AddUser(first, "false");
            AddUser(second, "false");
            // One EmployeeCode holds two ids joined by a comma. Each id is disabled on its own,
            // yet the batch is saved once, under the whole joined string.
            MarkForPolicy("7P", first + "," + second);

            new Service().Blocking7dayPresent(false);

            Assert.Equal("true", Disabled(first));
            Assert.Equal("true", Disabled(second));
            Assert.Equal(1, Saved("7P", first + "," + second));
        }

        [Fact]
        public void An_absence_batch_whose_first_EmployeeCode_is_blank_is_skipped_whole()
        {
            var id = NewId();
            AddUser(id, "false");
            // The blank code is marked ahead of the real one. The test expects no 7A row at all
            // and the later user still enabled, so a blank first code drops the whole batch.
            MarkForPolicy("7A", "");
            MarkForPolicy("7A", id);

            new Service().Blocking7DayAbsent(false);

            Assert.Equal("false", Disabled(id));
            Assert.Equal(0, Count("SELECT COUNT(*) FROM EmployeeBlockingDetails WHERE tag = '7A'"));
        }

        [Fact]
        public void Only_NightShift_Yes_makes_a_night_shift()
        {
            // NightShift here is lower-case 'yes'. The user marked 1 stays enabled, while under
            // shift 32's 'Yes' in the first test the same mark was disabled, so the comparison is
            // case-sensitive.
            Sql("INSERT INTO ShiftPolicy (Shift_Id, Flag, NightShift) VALUES (51, 'B', 'yes')");
            string day = NewId(), night = NewId();
            AddUser(day, "false");
            AddUser(night, "false");
            MarkForPolicy("DHEXB", day, 51, 0);
            MarkForPolicy("DHEXB", night, 51, 1);

            new Service().BlockingDailyExceedHours(false);

            Assert.Equal("true", Disabled(day));
            Assert.Equal("false", Disabled(night));
        }

        [Fact]
        public void A_refused_login_skips_the_batch_and_saves_nothing()
        {
            Sql("UPDATE BiostarAPI SET BiostarPassword = 'wrong' WHERE isMainAPI = 1");
            var id = NewId();
            AddUser(id, "false");
            MarkForPolicy("QOTB", id);

            new Service().BlockingQuarterlyOvertime(false);

            Assert.Equal("false", Disabled(id));
            Assert.Equal(0, Saved("QOTB", id));
        }
    }
}
