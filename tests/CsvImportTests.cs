/*
 * Checks the service's employee CSV import. Each test points PolicyConfiguration's ApproFolderPath
 * at a fresh folder, writes CSV files there and runs Process. It then checks the Employee rows,
 * the service log and where each file ended up. A file that loads is moved into a Completed
 * subfolder, and its run's log is written there. A file whose header lacks the twelve columns
 * stays where it was.
 */
using System;
using System.IO;
using Xunit;
using Service = global::SyncAttendanceDataService.SyncAttendanceDataService;

namespace SyncAttendanceDataService.Tests
{
    public class CsvImportTests : StandIns
    {
        const string Header = "EmployeeNumber,EmployeeName,DepartmentName,PositionName,ManagerEmployeeNumber,EmailID," +
            "Phonenumber,Gender,DateofJoin,DateofBirth,EmployeeStatus,CompanyCode";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and no CSV
        /// carries over from another test.
        /// </summary>
        readonly string folder = NewFolder();

        public CsvImportTests()
        {
            Sql("UPDATE PolicyConfiguration SET ApproFolderPath = @p0", folder);
        }

        static string Row(string id, string name)
        {
            // Twelve fields in Header's order. The id is reused in the email address, so a test
            // can tell which row set EmailId.
            return id + "," + name + ",Finance,Clerk,M1," + id + "@example.com,555-1,F,01/02/2024,05/06/1990,Active,CO1";
        }

        void Write(string name, params string[] lines)
        {
            File.WriteAllLines(Path.Combine(folder, name), lines);
        }

        string Completed(string name)
        {
            return Path.Combine(folder, "Completed", name);
        }

        [Fact]
        public void Process_imports_the_CSV_logs_totals_and_error_rows_and_moves_it()
        {
            string good = NewId(), nameless = NewId();
            Write("employees.csv", Header, Row(good, "Carla Diaz"), Row(nameless, ""));

            new Service().Process();

            // The import maps EmployeeNumber to Employee_Code_Id and PositionName to Designation.
            // The other fields are compared under their own names.
            Assert.Equal("Carla Diaz|Finance|Clerk|" + good + "@example.com|CO1", Sql("SELECT CONCAT_WS('|', EmployeeName, " +
                "DepartmentName, Designation, EmailId, CompanyCode) FROM Employee WHERE Employee_Code_Id = @p0", good));
            Assert.Equal(0, Count("SELECT COUNT(*) FROM Employee WHERE Employee_Code_Id = @p0", nameless));
            var log = File.ReadAllText(Completed("ServiceLog_" + DateTime.Now.ToString("ddMMyyyy") + ".txt"));
            Assert.Contains("Total Records:2", log);
            Assert.Contains("Total Error Records:1", log);
            // A row with a blank name counts as an error row. Both rows still count in the total,
            // and the log names the failing id together with the reason.
            Assert.Contains(nameless + "-EmployeeNumber and EmployeeName are required", log);
            Assert.False(File.Exists(Path.Combine(folder, "employees.csv")));
            Assert.True(File.Exists(Completed("employees.csv")));
        }

        [Fact]
        public void Rows_load_only_under_a_12_column_header_and_with_12_fields()
        {
            string shortRow = NewId(), full = NewId(), underShortHeader = NewId();
            // The short row loses its last field and so has 11 fields. The test expects it to be
            // skipped while the full row in the same file still loads.
            Write("a.csv", Header, Row(shortRow, "Short").Substring(0, Row(shortRow, "Short").LastIndexOf(',')), Row(full, "Full"));
            new Service().Process();
            Assert.Equal(0, Count("SELECT COUNT(*) FROM Employee WHERE Employee_Code_Id = @p0", shortRow));
            Assert.Equal(1, Count("SELECT COUNT(*) FROM Employee WHERE Employee_Code_Id = @p0", full));

            // Under an 11-column header nothing loads. The file is also left in place instead of
            // being moved to Completed.
            Write("b.csv", Header.Substring(0, Header.LastIndexOf(',')), Row(underShortHeader, "Eleven"));
            new Service().Process();
            Assert.Equal(0, Count("SELECT COUNT(*) FROM Employee WHERE Employee_Code_Id = @p0", underShortHeader));
            Assert.True(File.Exists(Path.Combine(folder, "b.csv")));
        }

        [Fact]
        public void A_name_taken_in_Completed_gets_a_numeric_suffix()
        {
            Directory.CreateDirectory(Path.Combine(folder, "Completed"));
            // When Completed already holds a file of that name, the new one is moved as emp_ plus
            // one to three digits. The earlier file's content stays untouched.
            File.WriteAllText(Completed("emp.csv"), "earlier");
            Write("emp.csv", Header, Row(NewId(), "Dana Kim"));

            new Service().Process();

            Assert.Equal("earlier", File.ReadAllText(Completed("emp.csv")));
            var moved = Directory.GetFiles(Path.Combine(folder, "Completed"), "emp_*.csv");
            Assert.Single(moved);
            Assert.Matches(@"emp_\d{1,3}\.csv$", moved[0]);
            Assert.False(File.Exists(Path.Combine(folder, "emp.csv")));
        }

        [Fact]
        public void An_unreadable_CSV_is_logged_as_a_service_error()
        {
            // With no lines the file is empty. Process must log one ServiceErrorLog row under
            // EmployeeId 'Employee Master File' instead of letting the failure escape.
            Write("empty.csv");

            new Service().Process();

            Assert.Equal(1, Count("SELECT COUNT(*) FROM ServiceErrorLog WHERE EmployeeId = 'Employee Master File'"));
        }
    }
}
