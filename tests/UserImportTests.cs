/*
 * Checks the employee import that GetEmployeeDetails runs. Each test places users on the main
 * server and sets the one ImportDataLevel row, whose LogID marks the last user index already
 * handled. It then runs one import and reads the Employee, Levels and EmployeeErrorLog tables, the
 * secondary server's users and the LogID afterwards. Positions come from the main server's current
 * user count, since users from earlier tests stay there.
 */
using Newtonsoft.Json.Linq;
using Xunit;
using Service = global::SyncAttendanceDataService.SyncAttendanceDataService;

namespace SyncAttendanceDataService.Tests
{
    public class UserImportTests : StandIns
    {
        /// <summary>
        /// The company goes in the first custom field. The tests expect the company and the
        /// department as the second and third levels under the import level name.
        /// </summary>
        static void AddMainUser(string id, string company, string department)
        {
            Api(MainApi, MainPassword, "POST", "users", new JObject
            {
                ["User"] = new JObject
                {
                    ["user_id"] = id, ["name"] = "Name " + id, ["email"] = id + "@example.com", ["phone"] = "555-" + id,
                    ["start_datetime"] = "2024-01-01T00:00:00.00Z", ["expiry_datetime"] = "2030-12-31T23:59:00.00Z",
                    ["user_title"] = "Fitter", ["department"] = department, ["user_group_id"] = new JObject { ["id"] = "1" },
                    ["user_custom_fields"] = new JArray(new JObject { ["item"] = company }), ["disabled"] = "false",
                },
            });
        }

        static void SetImportLevel(string levelName, string logId)
        {
            // Id 1 is free because the base constructor empties ImportDataLevel before each test.
            Sql("INSERT INTO ImportDataLevel (Id, LevelName, Designation, LogID) VALUES (1, @p0, 'Staff', @p1)", levelName, logId);
        }

        static string LogId()
        {
            return (string)Sql("SELECT LogID FROM ImportDataLevel");
        }

        [Fact]
        public void New_users_past_LogID_become_employees_and_are_created_on_the_secondary_server()
        {
            var position = Users(MainApi, MainPassword).Length;
            string id = NewId(), level = NewId();
            // With n users already present, the new user lands at index n, one past LogID n-1. For
            // example, 5 users give LogID 4 and the new user at index 5.
            SetImportLevel(level, (position - 1).ToString());
            AddMainUser(id, "Plant C", "Welding");

            Assert.Equal("Success", new Service().GetEmployeeDetails());

            // The phone fills both PhoneNumber and MobileNumber, and Designation comes from
            // user_title rather than from the import row.
            Assert.Equal("Name " + id + "|" + id + "@example.com|555-" + id + "|555-" + id + "|Fitter", Sql(
                "SELECT CONCAT_WS('|', EmployeeName, EmailId, PhoneNumber, MobileNumber, Designation) FROM Employee WHERE Employee_Code_Id = @p0", id));
            Assert.Equal(level + "/Plant C/Welding", Sql("SELECT CONCAT_WS('/', l1.LevelName, l2.LevelName, l3.LevelName) " +
                "FROM Employee e JOIN Levels l3 ON l3.LevelId = e.LevelId JOIN Levels l2 ON l2.LevelId = l3.ParentId " +
                "JOIN Levels l1 ON l1.LevelId = l2.ParentId WHERE e.Employee_Code_Id = @p0", id));
            var copy = User(SecondaryApi, SecondaryPassword, id);
            Assert.Equal("Name " + id, (string)copy["name"]);
            Assert.Equal("555-" + id, (string)copy["phone"]);
            // LogID moves to the index of the last user handled, from 4 to 5 in the example above.
            Assert.Equal(position.ToString(), LogId());
        }

        [Fact]
        public void A_user_the_secondary_server_refuses_is_logged_for_the_employee()
        {
            var position = Users(MainApi, MainPassword).Length;
            var id = NewId();
            SetImportLevel(NewId(), (position - 1).ToString());
            AddMainUser(id, "Plant C", "Welding");
            // Creating the same id on the secondary first makes the service's own create of that
            // user fail with HTTP 409 Conflict.
            Api(SecondaryApi, SecondaryPassword, "POST", "users", new JObject { ["User"] = new JObject { ["user_id"] = id, ["name"] = "Taken" } });

            new Service().GetEmployeeDetails();

            // The logged message starts with the secondary URL and " : " and carries the status
            // code.
            Assert.Equal(1, Count("SELECT COUNT(*) FROM EmployeeErrorLog WHERE EmployeeCode = @p0 AND ErrorMessage LIKE @p1",
                id, SecondaryApi + " : %(409)%"));
        }

        [Fact]
        public void Rows_up_to_LogID_are_passed_over_and_a_known_code_is_logged_not_inserted()
        {
            var position = Users(MainApi, MainPassword).Length;
            string passed = NewId(), known = NewId();
            // A LogID equal to n counts the first added user, at index n, as done and leaves the
            // second at n+1. For example, 5 users give LogID 5, passed at 5 and known at 6.
            SetImportLevel(NewId(), position.ToString());
            AddMainUser(passed, "Plant C", "Welding");
            AddMainUser(known, "Plant C", "Welding");
            // A matching Employee row makes known an existing code, so its name must stay Known.
            Sql("INSERT INTO Employee (Employee_Code_Id, EmployeeName) VALUES (@p0, 'Known')", known);

            new Service().GetEmployeeDetails();

            Assert.Equal(0, Count("SELECT COUNT(*) FROM Employee WHERE Employee_Code_Id = @p0", passed));
            Assert.Equal("Known", Sql("SELECT EmployeeName FROM Employee WHERE Employee_Code_Id = @p0", known));
            Assert.Equal(1, Count("SELECT COUNT(*) FROM EmployeeErrorLog WHERE EmployeeCode = @p0 " +
                "AND ErrorMessage = 'Employee Code already exists in Timecheck.'", known));
            Assert.Null(User(SecondaryApi, SecondaryPassword, passed));
            Assert.Null(User(SecondaryApi, SecondaryPassword, known));
            // LogID still moves past the known user even though that user was only logged.
            Assert.Equal((position + 1).ToString(), LogId());
        }

        [Fact]
        public void Incomplete_import_settings_are_logged_once()
        {
            // The empty Designation makes the settings incomplete.
            Sql("INSERT INTO ImportDataLevel (Id, LevelName, Designation, LogID) VALUES (1, 'Head Office', '', '0')");

            new Service().GetEmployeeDetails();

            // A total of one row shows that no per-user entries were added beside the settings
            // error, which has an empty EmployeeCode.
            Assert.Equal(1, Count("SELECT COUNT(*) FROM EmployeeErrorLog"));
            Assert.Equal(1, Count("SELECT COUNT(*) FROM EmployeeErrorLog WHERE EmployeeCode = '' " +
                "AND ErrorMessage = 'LevelName (or) Designation (or) LogID is missing'"));
        }
    }
}
