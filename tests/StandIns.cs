/*
 * Gives the service tests shared setup and helpers. A base constructor resets the attendance
 * tables and registers a main and a secondary server. Static helpers run parameterized SQL, call
 * the servers' JSON API through a login session and poll for conditions. Tests share the same rows
 * and server user lists, so they run one at a time and mark their data with fresh ids and folders.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyncAttendanceDataService.Tests
{
    /// <summary>
    /// Reaches what the stand-ins of stubs/ hold: the attendance database in MariaDB and the
    /// access-control servers. Each test class starts from empty policy, import and log tables.
    /// </summary>
    public abstract class StandIns
    {
        public const string MainApi = "http://127.0.0.1:18801/api/";
        public const string SecondaryApi = "http://127.0.0.1:18802/api/";
        public const string MainPassword = "main-stand-in";
        public const string SecondaryPassword = "secondary-stand-in";

        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every test. Server
        /// user lists are not cleared, which is why tests use fresh ids and count the users already
        /// present.
        /// </summary>
        protected StandIns()
        {
            Sql("DELETE FROM EmployeeBlockingList; DELETE FROM ShiftPolicy; DELETE FROM EmployeeBlockingDetails; " +
                "DELETE FROM ImportDataLevel; DELETE FROM EmployeeErrorLog; DELETE FROM ServiceErrorLog; " +
                "DELETE FROM ImportErrorRows; UPDATE PolicyConfiguration SET DataProcessDate = NULL, ApproFolderPath = NULL; " +
                "DELETE FROM BiostarAPI");
            // The first row is flagged main (1) and the second is not (0); the import tests add
            // users to the first and look for copies on the second.
            AddServer(MainApi, MainPassword, 1);
            AddServer(SecondaryApi, SecondaryPassword, 0);
        }

        /// <summary>Runs SQL on the attendance database; the values are @p0, @p1, ...</summary>
        public static object Sql(string sql, params object[] values)
        {
            using (var connection = new MySqlConnection("Server=127.0.0.1;User ID=attendance;Password=attendance-stand-in;Database=attendance"))
            using (var command = new MySqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                connection.Open();
                // Returns the first column of the first row, or null when no rows come back, as
                // for UPDATE or DELETE.
                return command.ExecuteScalar();
            }
        }

        public static void AddServer(string url, string password, int isMainAPI)
        {
            Sql("INSERT INTO BiostarAPI (APIURL, BiostarUsername, BiostarPassword, isMainAPI) VALUES (@p0, 'admin', @p1, @p2)",
                url, password, isMainAPI);
        }

        public static void MarkForPolicy(string policyType, string employeeCode, int shiftId = 0, int isNightShift = 0)
        {
            Sql("INSERT INTO EmployeeBlockingList (PolicyType, ShiftID, isNightShift, EmployeeCode) VALUES (@p0, @p1, @p2, @p3)",
                policyType, shiftId, isNightShift, employeeCode);
        }

        public static long Count(string sql, params object[] values)
        {
            // Convert.ToInt64 takes the 64-bit COUNT result and turns a null scalar into 0.
            return Convert.ToInt64(Sql(sql, values));
        }

        public static string NewId()
        {
            // T plus the first 10 hex digits of a new GUID makes 11 characters, e.g. T3f9a0c1b2d.
            return "T" + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        /// <summary>Calls an access-control stand-in as an admin; returns the parsed answer.</summary>
        public static JObject Api(string url, string password, string method, string path, JObject body = null)
        {
            var login = new JObject { ["User"] = new JObject { ["login_id"] = "admin", ["password"] = password } };
            string session;
            // The session comes only from the bs-session-id response header; the login body is not
            // read.
            using (var response = Send(url + "login", "POST", null, login))
                session = response.Headers["bs-session-id"];
            // Every call logs in again, so each call makes two requests. GetResponse throws on an
            // error status, which fails the calling test.
            using (var response = Send(url + path, method, session, body))
            using (var reader = new StreamReader(response.GetResponseStream()))
                return JObject.Parse(reader.ReadToEnd());
        }

        static HttpWebResponse Send(string url, string method, string session, JObject body)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            if (session != null) request.Headers.Add("bs-session-id", session);
            // A body is written only when one is given, so GET calls send none.
            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(body.ToString());
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            return (HttpWebResponse)request.GetResponse();
        }

        public static JObject[] Users(string url, string password)
        {
            return Api(url, password, "GET", "users")["rows"].Cast<JObject>().ToArray();
        }

        public static JObject User(string url, string password, string id)
        {
            // Returns null when no user has the id, which tests use to show that a user was not
            // copied; a repeated id throws.
            return Users(url, password).SingleOrDefault(user => (string)user["user_id"] == id);
        }

        public static void AddUser(string id, string disabled)
        {
            Api(MainApi, MainPassword, "POST", "users", new JObject
            {
                ["User"] = new JObject { ["user_id"] = id, ["name"] = "User " + id, ["disabled"] = disabled },
            });
        }

        public static string Disabled(string id)
        {
            return (string)User(MainApi, MainPassword, id)["disabled"];
        }

        /// <summary>The entries of the local event log that MONO_EVENTLOG_TYPE points at.</summary>
        public static string[] EventLogEntries()
        {
            // The variable must be set and start with local:, and the rest is the folder path. A
            // missing folder gives an empty list rather than an error.
            var folder = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE").Substring("local:".Length);
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText).ToArray()
                : new string[0];
        }

        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), NewId());
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static void WaitUntil(Func<bool> condition)
        {
            // Polls up to 300 times at 100 ms, about 30 seconds. The final check inside the
            // assertion fails the test on timeout and still passes a condition met on the last
            // poll.
            for (int i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }
    }
}
