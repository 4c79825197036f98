/*
 * Runs as a Windows service that, on a timer, applies attendance policies to users on a remote
 * user API and imports employee master data into the database. Each tick reads a policy
 * configuration row and, once its DataProcessDate has been reached, calls Process. Process
 * disables and then re-enables API users chosen by stored procedures, copies newly added API users
 * into the database and onto secondary servers, and finally imports a CSV employee file from a
 * configured folder. The HTTP helpers share one pattern: GetSessionID logs in and returns the
 * session header, later requests send it, and LogOut ends the session. ValidateFolderAndFilePath
 * sets filePathName, fileCreatedTime and fileModifiedTime, and the CSV import that follows reads
 * them.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Timers;
using Newtonsoft.Json;

namespace SyncAttendanceDataService
{
    /// <summary>
    /// Database work goes through objDatafunction and Evnt. HTTP work uses HttpWebRequest with
    /// process-wide ServicePointManager settings, which every request method sets again before it
    /// sends anything.
    /// </summary>
    public class SyncAttendanceDataService : ServiceBase
    {
        /// <summary>
        /// Timer period in milliseconds, read once in the constructor. With the default of 120000,
        /// a tick comes two minutes after the timer was last started.
        /// </summary>
        long gintTimerInterval;
        /// <summary>
        /// Stopped at the start of each tick and started again at its end, so the period counts
        /// from the end of a run. A 30-second run with the default period starts the next run about
        /// two and a half minutes after the previous one began.
        /// </summary>
        public System.Timers.Timer timer = null;
        private System.Diagnostics.EventLog eventLog1;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Holds the configured import folder at first. ValidateFolderAndFilePath then overwrites
        /// it with the full path of the CSV it found, and ReadEmployeeMasterDataFile moves the file
        /// from this path.
        /// </summary>
        private string filePathName = "";
        private string reportName = "";
        /// <summary>
        /// Used for error rows written to the database and for the calls that import and record the
        /// CSV data.
        /// </summary>
        private EventFile Evnt = new EventFile();
        /// <summary>
        /// Runs the stored procedures behind the blocking, lookup and user-import methods.
        /// </summary>
        private DataFunction objDatafunction = new DataFunction();
        /// <summary>
        /// Rebuilt on every tick and set as the culture of the thread running that tick.
        /// </summary>
        private static CultureInfo CI = default(CultureInfo);
        private int ErrorlogCount = 0;
        /// <summary>
        /// Creation time of the CSV chosen by ValidateFolderAndFilePath, passed on when the import
        /// is recorded.
        /// </summary>
        DateTime fileCreatedTime;

        /// <summary>
        /// Last-write time of the same CSV, recorded with the import.
        /// </summary>
        DateTime fileModifiedTime;

        string MonthlyPayrollFilePath = string.Empty;
        /// <summary>
        /// Set by OnStop so that a tick still running does not start the timer again after the
        /// service has stopped.
        /// </summary>
        private bool isStopping = false;
        /// <summary>
        /// Reads the interval, wires the tick handler and prepares the event log.
        /// InitializeComponent must run first because it creates eventLog1, which is configured at
        /// the end.
        /// </summary>
        public SyncAttendanceDataService()
        {
            InitializeComponent();
            // An empty value falls back to the default. A missing key gives null, which
            // Convert.ToInt64 reads as 0, and the timer below refuses an interval of 0; a
            // non-numeric value throws here. Either stops the service from being constructed.
            if (Convert.ToString(System.Configuration.ConfigurationSettings.AppSettings["TimerInterval"]) != string.Empty)
            {
                gintTimerInterval = Convert.ToInt64(Convert.ToString(System.Configuration.ConfigurationSettings.AppSettings["TimerInterval"]));
            }
            else
            {
                gintTimerInterval = 120000;
            }

            // The timer is only created here. Nothing runs until OnStart starts it.
            timer = new System.Timers.Timer(gintTimerInterval);
            timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
            // A missing event source is registered here, with a log of the same name, before
            // eventLog1 is pointed at it.
            if (!EventLog.SourceExists("TCV2.9SyncAttendanceService"))
            {
                System.Diagnostics.EventLog.CreateEventSource("TCV2.9SyncAttendanceService", "TCV2.9SyncAttendanceService");
            }

            eventLog1.Source = "TCV2.9SyncAttendanceService";
            eventLog1.Log = "TCV2.9SyncAttendanceData";
        }

        /// <summary>
        /// Clears the stop flag before starting, so a service that is stopped and started again
        /// resumes its ticks.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            isStopping = false;
            timer.Start();
        }

        /// <summary>
        /// Sets the flag first, so a tick already in progress sees it when it reaches its restart
        /// check.
        /// </summary>
        protected override void OnStop()
        {
            isStopping = true;
            timer.Stop();
        }
        /// <summary>
        /// Stops the timer for the length of the run and fixes the culture. Process is called only
        /// when the configuration has a DataProcessDate that is not later than now.
        /// </summary>
        private void timer_Elapsed(object source, System.Timers.ElapsedEventArgs e)
        {
            timer.Stop();
            // The culture is set on the pool thread that runs this tick. Every date parsed or
            // printed during the run therefore uses month-first MM/dd/yyyy and 24-hour HH:mm:ss.
            CI = new CultureInfo("en-us");
            CI.DateTimeFormat.ShortDatePattern = "MM/dd/yyyy";
            CI.DateTimeFormat.LongDatePattern = "MM/dd/yyyy";
            CI.DateTimeFormat.ShortTimePattern = "HH:mm:ss";
            CI.DateTimeFormat.LongTimePattern = "HH:mm:ss";
            Thread.CurrentThread.CurrentCulture = CI;
            try
            {
                DataTable dtGetTimeVal = new DataTable();



                dtGetTimeVal = GetPolicyConfigurationDetails();

                if (dtGetTimeVal.Rows.Count > 0)
                {
                    // Convert.ToString of a DBNull gives an empty string, so a null
                    // DataProcessDate skips the run. Under the culture above, the first two digits
                    // of the stored date are read as the month.
                    if (Convert.ToString(dtGetTimeVal.Rows[0]["DataProcessDate"]) != "" && Convert.ToDateTime(dtGetTimeVal.Rows[0]["DataProcessDate"]) <= DateTime.Now)
                    {

                        Process();
                    }


                }


            }
            catch (Exception ex)
            {
                // Only exceptions thrown outside Process land here, such as a date that cannot be
                // parsed, because Process catches each of its own steps.
                WriteErrorToEventLog("TCV2.9SyncAttendanceService", "Error message: " + ex.ToString());


            }
            // The restart comes after the catch, so a run that throws still schedules the next
            // one, unless the service was stopped during the run.
            if (!isStopping)
                timer.Start();
        }

        /// <summary>
        //Call all the process
        /// </summary>
        public void Process()
        {
            // Blocking runs before unblocking. The first five calls pass IsActive false and
            // disable users; the next three pass true and enable them. Each call is wrapped on its
            // own so one failure does not skip the rest, and the called methods also log their own
            // errors.
            try
            {
                Blocking7DayAbsent(false);
            }
            catch (Exception e)
            {

            }
            try
            {
                Blocking7dayPresent(false);
            }
            catch (Exception e)
            {

            }
            try
            {
                BlockingDailyExceedHours(false);
            }
            catch (Exception e)
            {

            }





            try
            {
                BlockingWeeklyOFWorkingHours(false);
            }
            catch (Exception e)
            {

            }
            try
            {
                BlockingQuarterlyOvertime(false);
            }
            catch (Exception e)
            {

            }
            // From here on IsActive is true, which sends disabled false for the chosen users.
            try
            {
                UnBlockingDailyExceedHours(true);
            }
            catch (Exception e)
            {

            }
            try
            {
                UnBlocking7Daypresent(true);
            }
            catch (Exception e)
            {

            }

            try
            {
                UnBlockingWeeklyWorkHours(true);
            }
            catch (Exception e)
            {

            }

            try
            {
                // Copies users added on the main server since the last stored row ID into the
                // database and onto each secondary server.
                GetEmployeeDetails();
            }
            catch (Exception e)
            {

            }


            // The configuration is read again for the folder import. An empty ApproFolderPath, or
            // an empty table, skips the import.
            try
            {
                DataTable dtGetTimeVal = new DataTable();
                dtGetTimeVal = GetPolicyConfigurationDetails();

                if (dtGetTimeVal != null)
                {
                    if (dtGetTimeVal.Rows.Count > 0)
                    {
                        if (Convert.ToString(dtGetTimeVal.Rows[0]["ApproFolderPath"]) != "")
                        {
                            filePathName = Convert.ToString(dtGetTimeVal.Rows[0]["ApproFolderPath"]);

                           
                            try
                            {




                                // On success ValidateFolderAndFilePath has replaced filePathName
                                // with the path of the CSV. That is why the existence check below
                                // tests a file, not the folder.
                                if (ValidateFolderAndFilePath(filePathName, "Employee Master"))
                                {
                                    if (System.IO.File.Exists(filePathName))
                                    {
                                        // WriteErrorToEventLog writes every entry with the Error
                                        // type, so this progress message appears as an error on
                                        // each import.
                                        WriteErrorToEventLog("TCV2.9SyncAttendanceService", "GetFolderPath filePathName Method Entered");
                                        ReadEmployeeMasterDataFile(filePathName);
                                    }
                                }
                                else
                                {
                                    // This branch is reached when the folder is missing, empty, or
                                    // its first file is not a CSV. filePathName still holds the
                                    // configured folder here, so the log goes to
                                    // <folder>\Completed\ServiceLog_ddMMyyyy.txt, for example
                                    // ServiceLog_05032024.txt. Completed is created here when
                                    // the folder exists.
                                    if (System.IO.Directory.Exists(filePathName))
                                    {
                                        System.IO.Directory.CreateDirectory(filePathName + "\\Completed");
                                    }
                                    string LogPath = filePathName + "\\Completed\\ServiceLog_" + DateTime.Now.ToString("ddMMyyyy") + ".txt";
                                    WriteTextToFile(LogPath, "Data reading has been completed by service on: " + DateTime.Now.ToString());
                                    WriteTextToFile(LogPath, "CSV file not found in the specified folder");
                                    WriteTextToFile(LogPath, "*************************************************************");
                                }



                            }
                            catch (Exception ex)
                            {
                                WriteErrorToEventLog("TCV2.9SyncAttendanceService", "Error: " + ex.Message);
                            }

                        }

                    }


                    else
                    {
                        // Reached when the configuration table came back empty, for example when
                        // GetPolicyConfigurationDetails caught a database error and returned its
                        // empty table.
                        WriteErrorToEventLog("TCV2.9SyncAttendanceService", "GetFolderPath else Method Completed");
                    }
                }

            }
            catch (Exception Ex)
            {
                // Errors at this level go to the database through Evnt rather than to the event
                // log.
                Evnt.InsertErrorsIntoDatabase("MainProcess () Error ", Convert.ToString(Ex));
            }

        }

        /// <summary>
        /// This function will check whether the folder and path exists or not
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="FileDateType"></param>
        /// <returns></returns>
        public bool ValidateFolderAndFilePath(string filePath, string FileDateType)
        {

            // Returns true only for an existing folder whose first file, as returned by
            // Directory.GetFiles, has a .csv extension. As a side effect it stores that file's
            // path and times in the fields that ReadEmployeeMasterDataFile reads.
            bool blValidate = true;
            try
            {
                if (Directory.Exists(filePath))
                {
                   
                        // Only files directly in the folder are listed, so files moved into
                        // Completed are not found again. If the first entry returned is not a CSV,
                        // the call returns false even when a CSV is also present.
                        string[] Filenames = Directory.GetFiles(filePath);
                        if (Filenames.Length != 0)
                        {

                            // ToUpper makes the check match .csv, .CSV or .Csv alike.
                            if (Path.GetExtension(Filenames[0]).ToUpper() == ".CSV")
                            {

                                // From this point filePathName names the file, not the folder.
                                // Process depends on this when it checks File.Exists.
                                filePathName = Filenames[0];
                                fileCreatedTime = System.IO.File.GetCreationTime(filePathName);
                                fileModifiedTime = System.IO.File.GetLastWriteTime(filePathName);
                                string FileType = "No";
                                if (filePathName != "")
                                {
                                    FileType = Evnt.CheckFileUpdatedorNot(filePathName, fileCreatedTime, fileModifiedTime);
                                    FileType = "yes";
                                }
                                switch (FileType.ToUpper())
                                {
                                    case "NO":
                                        blValidate = false;
                                        break;
                                    case "YES":
                                        blValidate = true;
                                        break;
                                }

                            }
                            else
                            {
                                blValidate = false;
                            }
                        }
                        else
                        {
                            blValidate = false;
                        }
                    }


                    else
                {
                    blValidate = false;
                }
            }
            
            catch (Exception ex)
            {

                blValidate = false;
                // FileDateType is used only as the label of the database error entry.
                Evnt.InsertErrorsIntoDatabase(FileDateType, "7: " + Convert.ToString(ex));
            }
            return blValidate;
        }
        /// <summary>
        ///  This function executes reading the attendance data file
        /// </summary>
        /// <param name="strpathName"></param>
        private void ReadEmployeeMasterDataFile(string strpathName)
        {
            // Writes a log to Completed\ServiceLog_<ddMMyyyy>.txt next to the file and loads the
            // CSV into a 12-column table. It sends that table as XML to the import procedure,
            // writes the returned validation errors to the log, and moves the file into Completed.
            string StrDirectoryName = "", StrFileName = "";
            string LogPath;
            FileStream fs = null;
            try
            {
                StrDirectoryName = Path.GetDirectoryName(strpathName);
                StrFileName = Path.GetFileName(strpathName);

                // The log name changes each day, so all runs on one day append to the same file.
                LogPath = StrDirectoryName + "\\Completed\\ServiceLog_" + DateTime.Now.ToString("ddMMyyyy") + ".txt";

                if (!System.IO.Directory.Exists(StrDirectoryName + "\\Completed"))
                {
                    System.IO.Directory.CreateDirectory(StrDirectoryName + "\\Completed");
                }
                
                WriteTextToFile(LogPath, "*************************************************************");
                WriteTextToFile(LogPath, "Data Reading Started On : " + System.DateTime.Now.ToString());

                // FileMode.Open throws FileNotFoundException when the file has gone. The matching
                // catch below handles it.
                fs = new System.IO.FileStream(strpathName, System.IO.FileMode.Open);

                StreamReader s = new StreamReader(fs);
                DataSet ds = new DataSet("EmployeeDs");

                DataTable dt = ds.Tables.Add("Employeetbl");

                String strLine = "";
                string[] tempA;
                char[] charDelimit = { ',' };

                // Read Header
                strLine = s.ReadLine();
                // The first line supplies the column names. RemoveEmptyEntries drops empty names,
                // so a header of a,,b gives two columns. For an empty file ReadLine returns null
                // and Split throws, which ends in the general catch.
                tempA = strLine.Split(charDelimit, StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < tempA.Length; i++)
                {
                    // A repeated header name makes Columns.Add throw DuplicateNameException. That
                    // also ends the import without moving the file.
                    dt.Columns.Add(tempA[i]);
                }

                //Read Details
                strLine = s.ReadLine();
                tempA = null;
                // Reading stops at the first empty line or at the end of the file, so any lines
                // after a blank line are ignored.
                while (strLine != null && strLine != "")
                {
                    DataRow dr = dt.NewRow();
                    // Data lines are split on every comma, with no quote handling and with empty
                    // fields kept, so a,,b gives three parts.
                    tempA = strLine.Split(charDelimit);
                    // A line is kept only when it has at least 12 parts and the header made
                    // exactly 12 columns; parts beyond the twelfth are dropped. With any other
                    // header width no row is added, nothing is imported and the file stays where
                    // it is.
                    if (tempA.Length >= 12 && dt.Columns.Count == 12)
                    {
                        if (tempA[0] != null)
                        {
                            dr[0] = tempA[0];
                        }
                        else
                        {
                            dr[0] = "";
                        }

                        if (tempA[1] != null)
                        {
                            dr[1] = tempA[1];
                        }
                        else
                        {
                            dr[1] = "";
                        }

                        if (tempA[2] != null)
                        {
                            dr[2] = tempA[2];
                        }
                        else
                        {
                            dr[2] = "";
                        }

                        if (tempA[3] != null)
                        {
                            dr[3] = tempA[3];
                        }
                        else
                        {
                            dr[3] = "";
                        }

                        if (tempA[4] != null)
                        {
                            dr[4] = tempA[4];
                        }
                        else
                        {
                            dr[4] = "";
                        }

                        if (tempA[5] != null)
                        {
                            dr[5] = tempA[5];
                        }
                        else
                        {
                            dr[5] = "";
                        }


                        if (tempA[6] != null)
                        {
                            dr[6] = tempA[6];
                        }
                        else
                        {
                            dr[6] = "";
                        }

                        if (tempA[7] != null)
                        {
                            dr[7] = tempA[7];
                        }
                        else
                        {
                            dr[7] = "";
                        }

                        if (tempA[8] != null)
                        {
                            dr[8] = tempA[8];
                        }
                        else
                        {
                            dr[8] = "";
                        }
                        if (tempA[9] != null)
                        {
                            dr[9] = tempA[9];
                        }
                        else
                        {
                            dr[9] = "";
                        }

                        if (tempA[10] != null)
                        {
                            dr[10] = tempA[10];
                        }
                        else
                        {
                            dr[10] = "";
                        }

                        if (tempA[11] != null)
                        {
                            dr[11] = tempA[11];
                        }
                        else
                        {
                            dr[11] = "";
                        }



                        dt.Rows.Add(dr);
                    }
                    strLine = s.ReadLine();
                }
                // The stream is released before the move below, because File.Move cannot rename a
                // file that this stream still holds open.
                fs.Dispose();

                fs.Close();
                WriteTextToFile(LogPath, "Data Reading Completed On - " + System.DateTime.Now.ToString());
                // A file with no accepted rows gets nothing further: no import, no summary and no
                // move.
                if (ds.Tables[0].Rows.Count > 0)
                {
                    System.IO.StringWriter sw = new System.IO.StringWriter();
                    // The XML has an EmployeeDs root with one Employeetbl element per row, each
                    // holding elements named after the header columns.
                    ds.WriteXml(sw);
                    string ResultsValues = Convert.ToString(sw);
                    WriteTextToFile(LogPath, "Data Pulling Started On -" + System.DateTime.Now.ToString());
                    WriteTextToFile(LogPath, "Total Records:" + ds.Tables[0].Rows.Count.ToString());
                    // Sends the whole file as one XML string to the named import procedure, under
                    // the data type EmployeeData.
                    Evnt.ImportFilesContent(ResultsValues, "Proc_TA_ImportEmployeeMaster_Quavilor", "EmployeeData");

                    DataSet dsDateValidation = new DataSet();
                    // Records the import with the row count and the file's path and times. The
                    // first table of the result lists rejected rows, with Employeeid and Errormsg
                    // columns.
                    dsDateValidation = Evnt.UpdateLastEventofDataImport(Convert.ToString(dt.Rows.Count), "EmployeeData", filePathName, fileModifiedTime, fileCreatedTime);

                    WriteTextToFile(LogPath, "Data Pulling Completed On -" + System.DateTime.Now.ToString());
                    // An empty result and a result with no rows both log the same all-moved line.
                    if (dsDateValidation.Tables.Count > 0)
                    {
                        if (dsDateValidation.Tables[0].Rows.Count > 0)
                        {
                            WriteTextToFile(LogPath, "Total Error Records:" + dsDateValidation.Tables[0].Rows.Count.ToString());
                            WriteTextToFile(LogPath, "");
                            for (int i = 0; i < dsDateValidation.Tables[0].Rows.Count; i++)
                            {
                                WriteTextToFile(LogPath, dsDateValidation.Tables[0].Rows[i]["Employeeid"].ToString() + "-" + dsDateValidation.Tables[0].Rows[i]["Errormsg"].ToString());
                            }
                        }
                        else
                        {
                            WriteTextToFile(LogPath, "No Error Found in this file. All Datas are moved");
                        }
                    }
                    else
                    {
                        WriteTextToFile(LogPath, "No Error Found in this file. All Datas are moved");
                    }
                    WriteTextToFile(LogPath, "*************************************************************");
                    // The processed file goes into Completed so the next run does not find it
                    // again. The source is the filePathName field, which is the same path Process
                    // passed in.
                    if (System.IO.File.Exists(strpathName))
                    {
                        if (System.IO.File.Exists(StrDirectoryName + "\\Completed\\" + StrFileName))
                        {
                            // When the name is already taken, a number from 0 to 999 is added, so
                            // emp.csv becomes, say, emp_417.csv. If that name is taken as well,
                            // File.Move throws and the file stays in place.
                            Random rnd = new Random();
                            string StrFileImage = Path.GetFileNameWithoutExtension(StrFileName) + "_" + rnd.Next(1000) + Path.GetExtension(StrFileName);
                            File.Move(filePathName, StrDirectoryName + "\\Completed\\" + StrFileImage);
                        }
                        else
                        {
                            File.Move(filePathName, StrDirectoryName + "\\Completed\\" + StrFileName);
                        }
                    }

                }
            }

            catch (System.IO.DirectoryNotFoundException)
            {
                // Each handler closes the stream if it was opened and records a fixed message
                // under the Employee Master File label.
                if (fs != null) fs.Dispose();
                fs = null;
                Evnt.InsertErrorsIntoDatabase("Employee Master File", "The specified path is invalid.");
            }
            catch (System.IO.FileNotFoundException)
            {
                if (fs != null) fs.Dispose();
                fs = null;
                Evnt.InsertErrorsIntoDatabase("Employee Master File", "File Doesn't exists in the specified folder");
            }
            catch (System.IO.PathTooLongException)
            {
                if (fs != null) fs.Dispose();
                fs = null;
                Evnt.InsertErrorsIntoDatabase("Employee Master File", "Specified path or file name was too long");
            }
            catch (Exception ex)
            {
                if (fs != null) fs.Dispose();
                fs = null;
                // Any other error keeps its full exception text, stack trace included.
                Evnt.InsertErrorsIntoDatabase("Employee Master File", ex.ToString());
            }

        }
        /// <summary>
        ///  This function executes writing the text to a file
        /// </summary>
        /// <param name="filepath"></param>
        /// <param name="text"></param>
        private void WriteTextToFile(string filepath, string text)
        {
            // Opens the file in append mode for each line and creates it if needed. The folder
            // must already exist, or StreamWriter throws.
            using (StreamWriter sw = new StreamWriter(filepath, true))
            {

                sw.WriteLine(text);
                sw.Close();
            }
        }
        /// <summary>
        /// 7 Day Consecutive of Absent
        /// </summary>

        public void Blocking7DayAbsent(bool IsActive)
        {
            // Each blocking method follows one pattern. It reads the main API row, asks the
            // blocking procedure for the employees under a policy code, and passes both to
            // CommonCoding with that code as the save tag. The shift and night-shift arguments are
            // 0 for policies that are not checked per shift.
            try
            {
                DataTable dtAPIDetails = new DataTable();
                dtAPIDetails = GetAPIDetails(1);

                if (dtAPIDetails != null)
                {
                    if (dtAPIDetails.Rows.Count > 0)
                    {
                        DataTable dtEmployee = new DataTable();
                        dtEmployee = GetEmployeeBlocking("7A", 0, 0);
                        if (dtEmployee != null)
                        {
                            if (dtEmployee.Rows.Count > 0)
                            {
                                // Unlike the other policies, this one also requires the first
                                // row's EmployeeCode to be non-empty. A blank first row skips the
                                // whole batch.
                                if (Convert.ToString(dtEmployee.Rows[0]["EmployeeCode"]) != "")
                                {
                                    CommonCoding(dtAPIDetails, dtEmployee, "7A", IsActive);
                                }
                            }
                        }


                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so Process moves on to the next policy.
                WriteErrorToEventLog("DataProcess", "function : Blocking7DayAbsent() ; Error : " + ex.Message);
            }
        }

        /// <summary>
        /// 7 Day Consecutive of Present
        /// </summary>
        public void Blocking7dayPresent(bool IsActive)
        {
            // Same flow as the absence check, with policy code 7P and no first-row test.
            try
            {
                DataTable dtAPIDetails = new DataTable();
                dtAPIDetails = GetAPIDetails(1);

                if (dtAPIDetails != null)
                {
                    if (dtAPIDetails.Rows.Count > 0)
                    {
                        DataTable dtEmployee = new DataTable();
                        dtEmployee = GetEmployeeBlocking("7P", 0, 0);
                        if (dtEmployee != null)
                        {
                            if (dtEmployee.Rows.Count > 0)
                            {
                                CommonCoding(dtAPIDetails, dtEmployee, "7P", IsActive);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorToEventLog("DataProcess", "function : Blocking7dayPresent() ; Error : " + ex.Message);
            }
        }        
        /// <summary>
        /// Weekly OFF Working Hours
        /// </summary>
        public void BlockingWeeklyOFWorkingHours(bool IsActive)
        {
            // Same flow, with policy code WWHB.
            try
            {
                DataTable dtAPIDetails = new DataTable();
                dtAPIDetails = GetAPIDetails(1);

                if (dtAPIDetails != null)
                {
                    if (dtAPIDetails.Rows.Count > 0)
                    {
                        DataTable dtEmployee = new DataTable();
                        dtEmployee = GetEmployeeBlocking("WWHB", 0, 0);
                        if (dtEmployee != null)
                        {
                            if (dtEmployee.Rows.Count > 0)
                            {
                                CommonCoding(dtAPIDetails, dtEmployee, "WWHB", IsActive);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorToEventLog("DataProcess", "function : BlockingWeeklyOFWorkingHours() ; Error : " + ex.Message);
            }
        }

        /// <summary>
        /// Quarterly Overtime
        /// </summary>
        public void BlockingQuarterlyOvertime(bool IsActive)
        {
            // Same flow, with policy code QOTB.
            try
            {
                DataTable dtAPIDetails = new DataTable();
                dtAPIDetails = GetAPIDetails(1);

                if (dtAPIDetails != null)
                {
                    if (dtAPIDetails.Rows.Count > 0)
                    {
                        DataTable dtEmployee = new DataTable();
                        dtEmployee = GetEmployeeBlocking("QOTB", 0, 0);
                        if (dtEmployee != null)
                        {
                            if (dtEmployee.Rows.Count > 0)
                            {
                                CommonCoding(dtAPIDetails, dtEmployee, "QOTB", IsActive);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorToEventLog("DataProcess", "function : BlockingQuarterlyOvertime() ; Error : " + ex.Message);
            }
        }

        /// <summary>
        /// Blocking Daily exceeding hours
        /// </summary>
        /// <param name="IsActive"></param>
        public void BlockingDailyExceedHours(bool IsActive)
        {
            // This policy is checked per shift. Each shift in the B list gets its own employee
            // query and its own CommonCoding call, and with it its own login and logout.
            try
            {
                DataTable dtAPIDetails = new DataTable();
                dtAPIDetails = GetAPIDetails(1);

                if (dtAPIDetails != null)
                {
                    if (dtAPIDetails.Rows.Count > 0)
                    {
                        DataTable dtShiftDetails = new DataTable();
                        dtShiftDetails = GetShiftDetailsForBlocking("B");
                        for (int i = 0; i < dtShiftDetails.Rows.Count; i++)
                        {
                            DataTable dtEmployee = new DataTable();int nnight = 0;
                            // Only the exact text Yes marks a night shift. Any other value,
                            // including yes, sends 0.
                            if (Convert.ToString(dtShiftDetails.Rows[i]["NightShift"]) == "Yes")
                                nnight = 1;
                            
                            
                            // Convert.ToInt16 throws for a Shift_Id outside -32768 to 32767. The
                            // catch below then ends the loop, and the remaining shifts are skipped
                            // for this run.
                            dtEmployee = GetEmployeeBlocking("DHEXB", Convert.ToInt16(dtShiftDetails.Rows[i]["Shift_Id"]), nnight);
                            if (dtEmployee != null)
                            {
                                if (dtEmployee.Rows.Count > 0)
                                {
                                    CommonCoding(dtAPIDetails, dtEmployee, "DHEXB", IsActive);
                                }
                            }
                        }


                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorToEventLog("DataProcess", "function : BlockingDailyExceedHours() ; Error : " + ex.Message);
            }
        }

        /// <summary>
        /// This is the unblocking counterpart of BlockingDailyExceedHours. It works on the shifts
        /// returned for flag "UB", and IsActive true here re-enables the users.
        /// </summary>
        public void UnBlockingDailyExceedHours(bool IsActive)
        {
            try
            {
                DataTable dtAPIDetails = new DataTable();
                dtAPIDetails = GetAPIDetails(1);

                if (dtAPIDetails != null)
                {
                    if (dtAPIDetails.Rows.Count > 0)
                    {
                        DataTable dtShiftDetails = new DataTable();
                        // Shifts come from the UB list, and each one is queried with policy
                        // DHEXUB.
                        dtShiftDetails = GetShiftDetailsForBlocking("UB");

                        for (int i = 0; i < dtShiftDetails.Rows.Count; i++)
                        {
                            DataTable dtEmployee = new DataTable();
                            int nnight = 0;
                            // Same night-shift rule as the blocking loop: only Yes gives 1.
                            if (Convert.ToString(dtShiftDetails.Rows[i]["NightShift"]) == "Yes")
                                nnight = 1;
                            dtEmployee = GetEmployeeBlocking("DHEXUB", Convert.ToInt16(dtShiftDetails.Rows[i]["Shift_Id"]), nnight);
                            if (dtEmployee != null)
                            {
                                if (dtEmployee.Rows.Count > 0)
                                {
                                    CommonCoding(dtAPIDetails, dtEmployee, "DHEXUB", IsActive);
                                }
                            }
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                WriteErrorToEventLog("DataProcess", "function : UnBlockingDailyExceedHours() ; Error : " + ex.Message);
            }
        }

        /// <summary>
        /// Enable counterpart of the weekly check, using policy WWHUB. Process calls it with
        /// IsActive true.
        /// </summary>
        public void UnBlockingWeeklyWorkHours(bool IsActive)
        {
            try
            {
                DataTable dtAPIDetails = new DataTable();
                dtAPIDetails = GetAPIDetails(1);

                if (dtAPIDetails != null)
                {
                    if (dtAPIDetails.Rows.Count > 0)
                    {
                        DataTable dtEmployee = new DataTable();
                        dtEmployee = GetEmployeeBlocking("WWHUB", 0, 0);
                        if (dtEmployee != null)
                        {
                            if (dtEmployee.Rows.Count > 0)
                            {
                                CommonCoding(dtAPIDetails, dtEmployee, "WWHUB", IsActive);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorToEventLog("DataProcess", "function : UnBlockingWeeklyWorkHours() ; Error : " + ex.Message);
            }
        }

        /// <summary>
        /// Enable counterpart of the seven-day-present check, using policy UB7P.
        /// </summary>
        public void UnBlocking7Daypresent(bool IsActive)
        {
            try
            {
                DataTable dtAPIDetails = new DataTable();
                dtAPIDetails = GetAPIDetails(1);

                if (dtAPIDetails != null)
                {
                    if (dtAPIDetails.Rows.Count > 0)
                    {
                        DataTable dtEmployee = new DataTable();
                        dtEmployee = GetEmployeeBlocking("UB7P", 0, 0);
                        if (dtEmployee != null)
                        {
                            if (dtEmployee.Rows.Count > 0)
                            {
                                CommonCoding(dtAPIDetails, dtEmployee, "UB7P", IsActive);
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorToEventLog("DataProcess", "function : UnBlocking7Daypresent() ; Error : " + ex.Message);
            }
        }

        /// <summary>
        /// Logs in once with the main API row and sends one enable or disable PUT per employee,
        /// then logs out. It then saves the employees the server accepted through BlockingEmployee,
        /// tagged with processType. Nothing is sent when the URL, user name or password is empty,
        /// or when the login returned error.
        /// </summary>
        private void CommonCoding(DataTable dtAPIdetails, DataTable dtEmployee, string processType, bool IsActive)
        {
            string URL, UserName;
            string Password = "";

            // Only the first API row is used, even when several rows are returned.
            URL = Convert.ToString(dtAPIdetails.Rows[0]["APIURL"]);
            UserName = Convert.ToString(dtAPIdetails.Rows[0]["BiostarUsername"]);
            Password = Convert.ToString(dtAPIdetails.Rows[0]["BiostarPassword"]);


            if (URL != "" && UserName != "" && Password != "")
            {
                string SessionID = "";
                // GetSessionID returns the literal error on failure, and that is the only value
                // treated here as a failed login.
                SessionID = GetSessionID(UserName, Password, URL);
                if (SessionID != "error")
                {

                    for (int i = 0; i < dtEmployee.Rows.Count; i++)
                    {
                        // Rows with an empty EmployeeCode are not sent, and they stay in the saved
                        // batch.
                        if (Convert.ToString(dtEmployee.Rows[i]["EmployeeCode"]) != "")
                        {
                            // A row whose PUT the server refused is left out of the saved batch.
                            if (ActiveorInActiveUsers(URL, SessionID, Convert.ToString(dtEmployee.Rows[i]["EmployeeCode"]), IsActive) != "Success")
                            {
                                dtEmployee.Rows[i].Delete();
                            }
                        }
                    }
                    // Logout comes after all the PUTs and before the database save, so an
                    // exception from the save leaves no session open.
                    LogOut(SessionID, URL);

                    // The batch is saved without the rows deleted above; deleted rows are not
                    // written to its XML.
                    if (dtEmployee.Rows.Count > 0)
                    {
                        DataSet Dset = new DataSet();
                        // A DataTable can belong to only one DataSet, so a copy is added in case
                        // the original already belongs to one.
                        DataTable dt = dtEmployee.Copy();
                        Dset.Tables.Add(dt);

                        string Employeedetails = "";
                        // An unnamed DataSet writes its XML under a NewDataSet root, and that
                        // string is what the save procedure receives.
                        Employeedetails = Dset.GetXml();

                        BlockingEmployee(processType, Employeedetails);
                    }
                }
            }

        }



        /// <summary>
        /// Posts the login JSON to APIURL plus login and returns the bs-session-id response header.
        /// Any failure, including an error status that makes GetResponse throw, returns the literal
        /// error.
        /// </summary>
        public string GetSessionID(string Username, string Password, string APIURL)
        {
            try
            {
                string sPostData = "";
                string contentType = "application/json";
                string method = "";
                string data = "";
                // JsonConvert.ToString quotes and escapes each value, so a password that contains
                // a quote still gives valid JSON; ab"c is sent as "ab\"c".
                sPostData = "{ \"User\": { \"login_id\": " + JsonConvert.ToString(Username) + ", \"password\": " + JsonConvert.ToString(Password) + " }}";
                data = sPostData;
                // These ServicePointManager settings apply to the whole process. Every request
                // method sets them again, so they are in place even for the first call of a run.
                ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;

                ServicePointManager.Expect100Continue = true;
                // Allows TLS 1.0, 1.1 and 1.2 for every connection the process opens afterwards.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;


                // Paths are joined by plain concatenation, so the stored URL must end with a
                // slash. A base ending in /api/ gives /api/login; without the slash the two parts
                // run together.
                HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(APIURL + "login");
                webReq.ContentType = contentType;
                method = "POST";
                webReq.Method = method;
                webReq.KeepAlive = false;
                byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(data);
                Stream dataStream = webReq.GetRequestStream();
                dataStream.Write(dataBytes, 0, dataBytes.Length);
                dataStream.Close();

                HttpWebResponse resp = (HttpWebResponse)webReq.GetResponse();
                // Only this header is read from the login response; the body is not read.
                string SessionID = resp.GetResponseHeader("bs-session-id");
                webReq.Abort();


                return SessionID;
            }
            catch (Exception ex)
            {
				
            }
            return "error";
        }

        /// <summary>
        /// This function will get detail of employee blocking
        /// </summary>
        /// <param name="PolicyType"></param>
        /// <returns></returns>
        public DataTable GetEmployeeBlocking(string PolicyType, int ShiftID, int isNightShift)
        {

            // Passes the policy code, shift and night-shift flag to the procedure in this order.
            // Exceptions go back to the calling policy method, which logs them.
            try
            {

                OleDbParameter Param_PolicyType = new OleDbParameter("@PolicyType", PolicyType);
                OleDbParameter Param_ShiftID = new OleDbParameter("@ShiftID", ShiftID);
                OleDbParameter Param_isNightShift = new OleDbParameter("@isNightShift", isNightShift);


                OleDbParameter[] objParam = { Param_PolicyType, Param_ShiftID, Param_isNightShift };
                return objDatafunction.SelectDatas(objParam, "Proc_Ta_GetEmployeeDetailsForBlockingNew");
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }


        public string ActiveorInActiveUsers(string APIURL, string SessionID, string UserIDs, bool Status)
        {
            // Sends a PUT to users/<id> for each comma-separated ID in UserIDs, carrying the
            // disabled flag as a JSON string. It returns Success when every PUT was accepted,
            // error when any failed or the setup threw, and UserID Missing for an empty string.
            try
            {
                string sPostData = "";
                string result = "";
                string contentType = "application/json";
                string method = "";
                sPostData = "";
                // Status true enables the user by sending disabled false; Status false disables
                // it.
                if (Status == true)
                {
                    sPostData = "{ \"User\": { \"disabled\": \"false\" }}";
                }
                else
                {
                    sPostData = "{ \"User\": { \"disabled\": \"true\" }}";
                }
                string data = sPostData;
                ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;

                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                if (UserIDs != "")
                {
                    // A code such as A1,A2 therefore produces two PUTs under the same session.
                    string[] strarray = UserIDs.Split(',');
                    for (int i = 0; i < strarray.Length; i++)
                    {

                        HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(APIURL + "users/" + strarray[i]);
                        webReq.ContentType = contentType;
                        webReq.Headers.Add("bs-session-id", SessionID);
                        method = "PUT";
                        webReq.Method = method;
                        webReq.KeepAlive = false;
                        byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(data);
                        // Writing the body sits outside the inner try. A failure while connecting
                        // goes to the outer catch, and the remaining IDs are not sent.
                        Stream dataStream = webReq.GetRequestStream();
                        dataStream.Write(dataBytes, 0, dataBytes.Length);
                        dataStream.Close();
                        // Each user's PUT has its own try, so one rejected ID does not stop the
                        // others. "error" is returned when any of them was rejected.
                        try
                        {


                            HttpWebResponse resp = (HttpWebResponse)webReq.GetResponse();



                            // The body is read and thrown away. Success is judged only by
                            // GetResponse not throwing, since HttpWebRequest throws on error
                            // status codes.
                            StreamReader sr = new StreamReader(resp.GetResponseStream());
                            sr.ReadToEnd();
                            sr.Close();


                        }
                        catch (Exception ex)
                        {
                            result = "error";
                        }
                        webReq.Abort();
                    }
                    // An empty result means no PUT failed.
                    return result == "" ? "Success" : result;
                }
                else
                {
                    return "UserID Missing";
                }

            }
            catch (Exception ex)
            {
				
            }
            return "error";
        }

        private void LogOut(string SessionID, string APIURL)
        {
            // Posts an empty body with the session header to APIURL plus logout. All errors are
            // swallowed, so a failed logout never stops the caller.
            try
            {
                string sPostData = "";

                string contentType = "application/json";
                string method = "";

                sPostData = "";
                string data = sPostData;
                ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;

                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(APIURL + "logout");
                webReq.ContentType = contentType;
                webReq.Headers.Add("bs-session-id", SessionID);
                method = "POST";
                webReq.Method = method;
                webReq.KeepAlive = false;
                byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(data);
                Stream dataStream = webReq.GetRequestStream();
                dataStream.Write(dataBytes, 0, dataBytes.Length);
                dataStream.Close();

                webReq.GetResponse();

                webReq.Abort();
            }
            catch (Exception ex)
            {
				
            }

        }

        /// <summary>
        /// This function will get detail of API
        /// </summary>
        /// <param name="isMainAPI"></param>
        /// <returns></returns>
        public DataTable GetAPIDetails(int isMainAPI)
        {
            // Reads the stored API rows with tag S and blank field values. Callers pass isMainAPI
            // 1 for the row that drives blocking and user import, and 0 for the servers each new
            // user is copied to.
            try
            {
                // The tag is passed as a char, not as a string.
                OleDbParameter Param_tag = new OleDbParameter("@tag", 'S');
                OleDbParameter Param_APIID = new OleDbParameter("@APIID", "");
                OleDbParameter Param_APIURL = new OleDbParameter("@APIURL", "");
                OleDbParameter Param_BiostarUsername = new OleDbParameter("@BiostarUsername", "");
                OleDbParameter Param_BiostarPassword = new OleDbParameter("@BiostarPassword", "");
                OleDbParameter Param_Createdby = new OleDbParameter("@Createdby", "");
                OleDbParameter Param_isMainAPI = new OleDbParameter("@isMainAPI", isMainAPI.ToString());
                OleDbParameter[] objParam = { Param_tag, Param_APIID, Param_APIURL, Param_BiostarUsername, Param_BiostarPassword, Param_Createdby, Param_isMainAPI };
                return objDatafunction.SelectDatas(objParam, "Proc_TA_BiostarAPI");
            }

            catch (System.Exception ex)
            {
                WriteErrorToEventLog("DataProcess", "GetAPIDetails; Error : " + ex.ToString());
                // The error is logged here and rethrown, so the caller's catch logs it a second
                // time.
                throw ex;
            }

        }

        /// <summary>
        /// This Function will write the error messages to the eventviewer log
        /// </summary>
        /// <param name="applicationName">Windows service name can be specify</param>
        /// <param name="msg">ex.Tostring()</param>
        public static void WriteErrorToEventLog(string applicationName, string msg)
        {

            // Frame 1 is the caller of this method, so the entry records where the error was
            // reported. The file name and line come from debug symbols; without them the file part
            // is empty and the line is 0.
            StackFrame stackFrame = new StackFrame(1, true);
            int lineNumber = stackFrame.GetFileLineNumber();
            string msg2 = stackFrame.GetFileName() + "\r\n";
            msg2 = msg2 + "Line: " + lineNumber.ToString() + "\r\n";
            msg2 = msg2 + msg;
            // As a static method this cannot use eventLog1, so it registers the source itself when
            // it is missing.
            if (!System.Diagnostics.EventLog.SourceExists("TCV2.9SyncAttendanceService"))
            {
                System.Diagnostics.EventLog.CreateEventSource("TCV2.9SyncAttendanceService", "TCV2.9SyncAttendanceService");
            }
            // The line number doubles as the event ID, and every entry is written as an Error
            // whatever its content.
            System.Diagnostics.EventLog.WriteEntry("TCV2.9SyncAttendanceService", msg2, EventLogEntryType.Error, lineNumber);
        }

        /// <summary>
        /// Installed as the global ServicePointManager callback, so it decides every HTTPS
        /// connection the process makes, not only the ones in this class.
        /// </summary>
        public static bool ValidateServerCertificate(
        object sender,
        X509Certificate certificate,
        X509Chain chain,
        SslPolicyErrors sslPolicyErrors)
        {
            // Only certificates without policy errors are accepted
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        /// <summary>
        /// This function will save the blocking details of the employees
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="Employeedetails"></param>
        public void BlockingEmployee(string tag, string Employeedetails)
        {

            // Saves the accepted employees' XML with the policy code as its tag. A failure is
            // rethrown into CommonCoding and reaches the policy method's catch.
            try
            {

                OleDbParameter Param_tag = new OleDbParameter("@tag", tag);
                OleDbParameter Param_TableXML = new OleDbParameter("@TableXML", Employeedetails);
                OleDbParameter[] objParam = { Param_tag, Param_TableXML };
                objDatafunction.SP_Execute(objParam, "Proc_Ta_SaveorupdateEmployeedetails");
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// This function will get the shift details for blocking and unblocking
        /// </summary>
        /// <param name="PolicyType"></param>
        /// <returns></returns>
        public DataTable GetShiftDetailsForBlocking(string PolicyType)
        {

            // This class passes B for blocking and UB for unblocking. Each returned row must have
            // Shift_Id and NightShift columns, which the callers read.
            try
            {

                OleDbParameter Param_PolicyType = new OleDbParameter("@flag", PolicyType);

                OleDbParameter[] objParam = { Param_PolicyType };
                return objDatafunction.SelectDatas(objParam, "Proc_TA_GetShiftDetails_Blocking_Unblocking");
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }



        /// <summary>
        /// Select Configuration details
        /// </summary>
        /// <returns></returns>
        public static DataTable GetPolicyConfigurationDetails()
        {
            // Errors are logged and an empty table is returned, so callers see zero rows instead
            // of an exception. The first row supplies DataProcessDate and ApproFolderPath.
            DataTable dt = new DataTable();
            DataFunction objSelectDetail = new DataFunction();
            try
            {
                dt = objSelectDetail.SelectCompanyDetails("Proc_Ta_GetPolicyConfigurationDetails");
            }
            catch (Exception ex)
            {
                WriteErrorToEventLog("TCV2.9SyncAttendanceService", "GetPolicyConfigurationDetails(); Error: " + ex.ToString());

            }
            return dt;

        }



        public string GetEmployeeDetails()
        {
            // Downloads the user list from the main server and turns it into tables. Each user
            // after the stored LogID either has its code logged as a duplicate or is inserted and
            // copied to every secondary server. The last row ID visited is then saved as the new
            // LogID.
            try
            {
                DataTable dtMainURL = new DataTable();
                dtMainURL = GetAPIDetails(1);

                string URL = "";
                string SessionID = "";
                string UserName = "";
                string Password = "";
                if (dtMainURL.Rows.Count > 0)
                {
                    URL = Convert.ToString(dtMainURL.Rows[0]["APIURL"]);

                    UserName = Convert.ToString(dtMainURL.Rows[0]["BiostarUsername"]);
                    Password = Convert.ToString(dtMainURL.Rows[0]["BiostarPassword"]);

                    SessionID = GetSessionID(UserName, Password, URL);
                    // A failed login returns error at once, without logging anything.
                    if (SessionID == "error")
                        return SessionID;
                    string contentType = "application/json";
                    string method = "";
                    ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;

                    ServicePointManager.Expect100Continue = true;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(URL + "users");

                    webReq.ContentType = contentType;
                    webReq.Headers.Add("bs-session-id", SessionID);
                    method = "GET";
                    webReq.Method = method;
                    webReq.KeepAlive = false;
                   
                    
                    // The whole user list is fetched on every run and filtered only afterwards.
                    string strLogDetails = new StreamReader(webReq.GetResponse().GetResponseStream()).ReadToEnd();
                    webReq.Abort();

                    // The response is wrapped under a Coll key so DeserializeXmlNode gets a single
                    // root. Arrays in it become repeated elements such as rows.
                    string strJson = "{ Coll: " + strLogDetails + " }";
                    DataSet DSet = new DataSet();


                    var xmld = JsonConvert.DeserializeXmlNode(strJson);
                    StringReader theReader = new StringReader(xmld.InnerXml);


                    // ReadXml infers one table per repeated element and links nested tables
                    // through generated columns such as rows_Id. The code below relies on rows and
                    // user_custom_fields sharing that column.
                    DSet.ReadXml(theReader);
                    DataTable dtImportDataLevel = new DataTable();
                    dtImportDataLevel = GetImportDataLevel();

                    // Nothing is imported unless the users arrived as a rows table and the
                    // import-level query returned a row.
                    if ((DSet.Tables.Contains("rows") && dtImportDataLevel.Rows.Count > 0))
                    {
                        DataTable dtAllEmployees = new DataTable();
                        dtAllEmployees = GetAllEmployeeData();
                        string strLevelName = "", strDesignation = "", strLogID = "";
                        int intRow_Id = 0;
                        strLevelName = Convert.ToString(dtImportDataLevel.Rows[0]["LevelName"]);
                        strDesignation = Convert.ToString(dtImportDataLevel.Rows[0]["Designation"]);
                        strLogID = Convert.ToString(dtImportDataLevel.Rows[0]["LogID"]);

                        // All three configured values must be non-empty. Otherwise one error is
                        // logged with a blank employee code.
                        if (strLevelName != "" && strDesignation != "" && strLogID != "")
                        {
                            DataTable dtEmployesMaster = new DataTable();
                            DataTable dtrows = DSet.Tables["rows"];
                            DataTable dtuser_custom_fields = new DataTable();

                            if (DSet.Tables.Contains("user_custom_fields"))
                            {
                                dtuser_custom_fields = DSet.Tables["user_custom_fields"];
                            }


                            // Only rows after the stored LogID are taken; with LogID 40, rows_Id
                            // 41 onward are processed. LogID is put into the filter as text, so it
                            // has to be a number.
                            dtrows.DefaultView.RowFilter = "rows_Id>" + strLogID;

                            foreach (DataRowView drv in dtrows.DefaultView)
                            {
                                DataRow itemrow = drv.Row;

                                string strUSER_NAME = Convert.ToString(itemrow["name"]);
                                string strEmployeeId = Convert.ToString(itemrow["User_id"]);
                                string sDateTime = Convert.ToString(itemrow["Start_datetime"]);
                                string strrelieveDate = Convert.ToString(itemrow["expiry_datetime"]);
                                string strEmail = Convert.ToString(itemrow["email"]);
                                string strPhone = Convert.ToString(itemrow["phone"]);
                                // Remembers the row ID so that the last one visited can be stored
                                // after the loop.
                                intRow_Id = Convert.ToInt32(itemrow["rows_Id"]);
                                string strCompany = "";

                                if (dtuser_custom_fields.Rows.Count > 0)
                                {
                                    // When a user has several custom fields, the last one visited
                                    // becomes the company.
                                    dtuser_custom_fields.DefaultView.RowFilter = "rows_Id=" + intRow_Id + "";
                                    foreach (DataRowView drc in dtuser_custom_fields.DefaultView)
                                    {
                                        strCompany = Convert.ToString(drc["item"]);
                                    }
                                   
                                }
                                // The designation sent for each user is its user_title. The
                                // configured Designation value only gates the import above.
                                strDesignation = Convert.ToString(itemrow["user_title"]);
                                string strdepartment = Convert.ToString(itemrow["department"]);

                                // A user without a company value is also imported without a
                                // department.
                                if (strCompany == "")
                                {
                                    strdepartment = "";
                                }


                                // Single quotes are doubled for the filter expression, so the code
                                // A'7 is matched as 'A''7'.
                                dtAllEmployees.DefaultView.RowFilter = "Employee_Code_Id='" + strEmployeeId.Replace("'", "''") + "'";
                                if (dtAllEmployees.DefaultView.Count > 0)
                                {
                                    // An existing code is only logged; the user is not inserted or
                                    // copied. Its row ID still advances LogID.
                                    EmployeeErrorLogs(strEmployeeId, "Employee Code already exists in Timecheck.");
                                }
                                else
                                {
                                    DataTable dtSecondaryAPI = new DataTable();
                                    // The secondary server list is read again for every new user.
                                    dtSecondaryAPI = GetAPIDetails(0);

                                    // The phone goes in as both phone and mobile, and the employee
                                    // code also as the swipe card number. The last four arguments
                                    // fill Designation, then Level1 with the configured LevelName,
                                    // Level2 with the company and Level3 with the department.
                                    InsertMasterDataBiostarAPI(strUSER_NAME, strEmail, strPhone, strPhone, "All", strEmployeeId, sDateTime, strEmployeeId, strDesignation, strLevelName, strCompany, strdepartment);

                                    // Each secondary server gets the new user through its own
                                    // login, made inside CreateUser. A refusal is logged for the
                                    // employee.
                                    foreach (DataRow dr in dtSecondaryAPI.Rows)
                                    {
                                        string strCreateUser = CreateUser(strUSER_NAME, strEmail, strPhone, strEmployeeId, sDateTime, strrelieveDate, Convert.ToString(dr["APIURL"]), Convert.ToString(dr["BiostarUsername"]), Convert.ToString(dr["BiostarPassword"]));
                                        if (strCreateUser != "Success")
                                        {
                                            EmployeeErrorLogs(strEmployeeId, Convert.ToString(dr["APIURL"]) + " : " + strCreateUser);
                                        }
                                    }
                                }
                            }

                            // When no row passed the filter, intRow_Id stays 0 and the stored
                            // LogID is left unchanged.
                            if (intRow_Id != 0)
                            {
                                EmployeeLogUpdate(intRow_Id.ToString());
                            }
                        }
                        else
                        {
                            EmployeeErrorLogs("", "LevelName (or) Designation (or) LogID is missing");
                        }
                    }
                }
                // Success is also returned when the API row was missing and nothing was done.
                return "Success";
            }
            catch (Exception ex)
            {
                // An exception part-way through leaves LogID unchanged, so the same rows pass the
                // filter again on the next run.
                WriteErrorToEventLog("DataProcess", "function : GetEmployeeDetails() ; Error : " + ex.Message);
            }
            return "error";
        }

        /// <summary>
        /// This function Insert MasterData Biostar API
        /// </summary>
        public void InsertMasterDataBiostarAPI(string Emp_FirstName, string Email_Id, string Phone_Number, string Mobile_Number, string Religion, string Employee_Code,
            string DateOfJoining, string SwipeCardNo, string Designation, string companyName, string teamName, string departmentName)
        {


            // Inserts one import row, with fixed defaults for the fields the API does not supply:
            // Grade 4, Staff, Permanent, overtime eligible, hostel true and status 1. Four
            // procedures then run in order: parent levels inserted, parent levels updated, master
            // data imported, child levels created or updated.
            try
            {
                OleDbParameter Param_Emp_FirstName = new OleDbParameter("@Emp_FirstName", Emp_FirstName);
                OleDbParameter Param_Emp_MiddleName = new OleDbParameter("@Emp_MiddleName", string.Empty);
                OleDbParameter Param_Emp_LastName = new OleDbParameter("@Emp_LastName ", string.Empty);
                OleDbParameter Param_Father_Name = new OleDbParameter("@Father_Name ", string.Empty);
                OleDbParameter Param_Mother_Name = new OleDbParameter("@Mother_Name ", string.Empty);
                OleDbParameter Param_DateOfBirth = new OleDbParameter("@DateOfBirth ", DBNull.Value);
                OleDbParameter Param_DateOfBirth_Record = new OleDbParameter("@DateOfBirth_Record ", DBNull.Value);
                OleDbParameter Param_Blood_Group = new OleDbParameter("@Blood_Group ", DBNull.Value);
                OleDbParameter Param_Email_Id = new OleDbParameter("@Email_Id ", Email_Id);
                OleDbParameter Param_Contact_Address = new OleDbParameter("@Contact_Address ", DBNull.Value);
                OleDbParameter Param_Permanent_Address = new OleDbParameter("@Permanent_Address ", DBNull.Value);
                OleDbParameter Param_Phone_Number = new OleDbParameter("@Phone_Number ", Phone_Number);
                OleDbParameter Param_Mobile_Number = new OleDbParameter("@Mobile_Number ", Mobile_Number);
                OleDbParameter Param_Gender = new OleDbParameter("@Gender ", DBNull.Value);
                OleDbParameter Param_Marital_Status = new OleDbParameter("@Marital_Status ", DBNull.Value);
                OleDbParameter Param_Nationality = new OleDbParameter("@Nationality ", DBNull.Value);
                OleDbParameter Param_Religion = new OleDbParameter("@Religion ", Religion);
                OleDbParameter Param_Personal_EmailID = new OleDbParameter("@Personal_EmailID ", DBNull.Value);
                OleDbParameter Param_Passport_No = new OleDbParameter("@Passport_No ", DBNull.Value);
                OleDbParameter Param_Passport_ExpiryDate = new OleDbParameter("@Passport_ExpiryDate ", DBNull.Value);
                OleDbParameter Param_Visa_No = new OleDbParameter("@Visa_No ", DBNull.Value);
                OleDbParameter Param_Visa_ExpiryDate = new OleDbParameter("@Visa_ExpiryDate ", DBNull.Value);
                OleDbParameter Param_Employee_Code = new OleDbParameter("@Employee_Code ", Employee_Code);
                OleDbParameter Param_DateOfJoining = new OleDbParameter("@DateOfJoining ", DateOfJoining);
                OleDbParameter Param_Qualification_joiningtime = new OleDbParameter("@Qualification_joiningtime", DBNull.Value);
                OleDbParameter Param_Qualification_Employement = new OleDbParameter("@Qualification_Employement", DBNull.Value);
                OleDbParameter Param_OutDoorJob = new OleDbParameter("@OutDoorJob", "FALSE");
                OleDbParameter Param_CompOff_Eligible = new OleDbParameter("@CompOff_Eligible ", "FALSE");
                OleDbParameter Param_OT_Eligible = new OleDbParameter("@OT_Eligible ", "TRUE");
                OleDbParameter Param_ESI_Eligible = new OleDbParameter("@ESI_Eligible ", "FALSE");
                OleDbParameter Param_PF_Eligible = new OleDbParameter("@PF_Eligible ", "FALSE");
                OleDbParameter Param_Report_Exclude = new OleDbParameter("@Report_Exclude ", "FALSE");
                OleDbParameter Param_Employee_Status = new OleDbParameter("@Employee_Status ", "1");
                OleDbParameter Param_SwipeCardNo = new OleDbParameter("@SwipeCardNo ", SwipeCardNo);
                OleDbParameter Param_IsDeleted = new OleDbParameter("@IsDeleted ", "FALSE");
                OleDbParameter Param_Hostel = new OleDbParameter("@Hostel ", "TRUE");
                OleDbParameter Param_Designation = new OleDbParameter("@Designation ", Designation);
                OleDbParameter Param_Grade = new OleDbParameter("@Grade ", "Grade 4");
                OleDbParameter Param_GradeNo = new OleDbParameter("@GradeNo ", "4");
                OleDbParameter Param_EmployeeType = new OleDbParameter("@EmployeeType ", "Staff");
                OleDbParameter Param_EmployeeCategory = new OleDbParameter("@EmployeeCategory ", "Permanent");
                OleDbParameter Param_BasicSalary = new OleDbParameter("@BasicSalary ", "0");
                OleDbParameter Param_Level1 = new OleDbParameter("@Level1 ", companyName);
                OleDbParameter Param_Level2 = new OleDbParameter("@Level2 ", teamName);
                OleDbParameter Param_Level3 = new OleDbParameter("@Level3 ", departmentName);
                OleDbParameter Param_Level4 = new OleDbParameter("@Level4 ", string.Empty);
                OleDbParameter Param_Level5 = new OleDbParameter("@Level5 ", string.Empty);
                OleDbParameter Param_Level6 = new OleDbParameter("@Level6 ", string.Empty);
                OleDbParameter Param_Level7 = new OleDbParameter("@Level7 ", string.Empty);
                OleDbParameter Param_Level8 = new OleDbParameter("@Level8 ", string.Empty);
                OleDbParameter Param_Level9 = new OleDbParameter("@Level9 ", string.Empty);
                OleDbParameter Param_Level10 = new OleDbParameter("@Level10 ", string.Empty);

                OleDbParameter[] objParam = { Param_Emp_FirstName, Param_Emp_MiddleName, Param_Emp_LastName,Param_Father_Name ,Param_Mother_Name, Param_DateOfBirth, Param_DateOfBirth_Record,
                Param_Blood_Group,Param_Email_Id,Param_Contact_Address,Param_Permanent_Address,Param_Phone_Number,Param_Mobile_Number,Param_Gender,Param_Marital_Status,
                Param_Nationality, Param_Religion, Param_Personal_EmailID, Param_Passport_No,Param_Passport_ExpiryDate,Param_Visa_No,Param_Visa_ExpiryDate,Param_Employee_Code,
                Param_DateOfJoining,Param_Qualification_joiningtime,Param_Qualification_Employement, Param_OutDoorJob,Param_CompOff_Eligible, Param_OT_Eligible,
                Param_ESI_Eligible,Param_PF_Eligible, Param_Report_Exclude, Param_Employee_Status, Param_SwipeCardNo, Param_IsDeleted, Param_Hostel, Param_Designation, Param_Grade,
                Param_GradeNo, Param_EmployeeType,Param_EmployeeCategory, Param_BasicSalary, Param_Level1,Param_Level2,Param_Level3,Param_Level4,
                Param_Level5,Param_Level6,Param_Level7,Param_Level8,Param_Level9,Param_Level10};

                objDatafunction.SP_Execute(objParam, "Proc_TA_InsertImportMasterData");
                // These steps run once for each inserted employee, in this order. An exception in
                // any of them is rethrown to GetEmployeeDetails and ends its loop.
                InsertMasterDataLevelsParent();
                UpdateMasterDataLevelsParent();
                UpdateMasterDataImport(true);
                CreateUpdateMasterDataLevelsChild(true);
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns the row with LevelName, Designation and LogID that gates and drives the user
        /// import.
        /// </summary>
        public DataTable GetImportDataLevel()
        {
            try
            {

                OleDbParameter[] objParam = { };
                return objDatafunction.SelectDatas(objParam, "Proc_TA_ImportDataLevel");
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Stores the last processed row ID, which the next run reads back as LogID.
        /// </summary>
        public void EmployeeLogUpdate(string LogID)
        {
            try
            {


                OleDbParameter Param_LogID = new OleDbParameter("@LogID", LogID);


                OleDbParameter[] objParam = { Param_LogID };
                objDatafunction.SP_Execute(objParam, "Proc_TA_UpdateAPIEmployeeLogs");
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Insert the Master data Level Parent while importing the data
        /// </summary>
        public void InsertMasterDataLevelsParent()
        {
            try
            {
                OleDbParameter[] objParam = { };
                objDatafunction.SP_Execute(objParam, "Proc_TA_InsertMasterDataLevelsParent");
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Second step after each insert; it takes no parameters.
        /// </summary>
        public void UpdateMasterDataLevelsParent()
        {
            try
            {
                OleDbParameter[] objParam = { };
                objDatafunction.SP_Execute(objParam, "Proc_TA_UpdateMasterDataLevelsParent");
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Third step after each insert. The insert method above always passes the mode flag as
        /// true.
        /// </summary>
        public void UpdateMasterDataImport(bool bApplnMode)
        {

            try
            {
                OleDbParameter Param_ApplnMode = new OleDbParameter("@ApplnMode", bApplnMode);

                OleDbParameter[] objParam = { Param_ApplnMode };
                objDatafunction.SP_Execute(objParam, "Proc_TA_InsertMasterData");
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Create update the Master data Level Child while in importing the data
        /// </summary>

        public void CreateUpdateMasterDataLevelsChild(bool bApplnMode)
        {
            // Fourth and last step after each insert, with the same mode flag.
            try
            {
                OleDbParameter Param_ApplnMode = new OleDbParameter("@ApplnMode", bApplnMode);
                OleDbParameter[] objParam = { Param_ApplnMode };
                objDatafunction.SP_Execute(objParam, "Proc_TA_CreateUpdateMasterDataLevelsChild");
            }
            catch (System.Exception ex)
            {
                throw ex;
            }


        }

        /// <summary>
        /// Fetched once per import and used to reject user IDs already present as Employee_Code_Id.
        /// </summary>
        public DataTable GetAllEmployeeData()
        {
            try
            {

                OleDbParameter[] objParam = { };
                return objDatafunction.SelectDatas(objParam, "Proc_TA_AllActiveEmployees");
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Records a per-employee error. An empty code is used for configuration errors.
        /// </summary>
        public void EmployeeErrorLogs(string EmployeeCode, string Error)
        {
            try
            {

                OleDbParameter Param_EmployeeCode = new OleDbParameter("@EmployeeCode", EmployeeCode);
                OleDbParameter Param_Error = new OleDbParameter("@Error", Error);

                OleDbParameter[] objParam = { Param_EmployeeCode, Param_Error };
                objDatafunction.SP_Execute(objParam, "Proc_Ta_EmployeeErrorLog");
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Creates one user on one secondary server under its own session. It returns Success, or
        /// the exception text when any step failed, which the caller logs with the server URL.
        /// </summary>
        public string CreateUser(string Username, string EmailID, string PhoneNo, string UserID, string StartDate, string ExpiryDate, string APIURL, string UserName, string Password)
        {

            try
            {
                string sPostData = "";

                string contentType = "application/json";
                string method = "";

                // Email and phone are added only when non-empty. The group ID is fixed at 1, and
                // the start and expiry values are sent as the strings read from the main server.
                sPostData = "{ \"User\": { \"name\": " + JsonConvert.ToString(Username);
                if (EmailID != "")
                {
                    sPostData = sPostData + ", \"email\": " + JsonConvert.ToString(EmailID);
                }
                if (PhoneNo != "")
                {
                    sPostData = sPostData + ", \"phone\": " + JsonConvert.ToString(PhoneNo);
                }
                sPostData = sPostData + ", \"user_id\": " + JsonConvert.ToString(UserID) + ", \"user_group_id\": { \"id\": \"1\" }, \"start_datetime\": " + JsonConvert.ToString(StartDate) + ", \"expiry_datetime\": " + JsonConvert.ToString(ExpiryDate) + " }}";

                string data = sPostData;
                ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;

                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                // A separate session is opened for every user created, using this server's own
                // credentials, and closed once the server has taken the user.
                string SessionID = GetSessionID(UserName, Password, APIURL);

                HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(APIURL + "users");
                webReq.ContentType = contentType;
                webReq.Accept = contentType;
                webReq.Headers.Add("bs-session-id", SessionID);
                method = "POST";
                webReq.Method = method;
                webReq.KeepAlive = false;
                byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(data);
                Stream dataStream = webReq.GetRequestStream();
                dataStream.Write(dataBytes, 0, dataBytes.Length);
                dataStream.Close();
                using (dataStream = webReq.GetRequestStream())
                {
                }
                // GetResponse throws for an error status, which sends its text back to the caller.
                // The response itself is disposed without being read.
                using (WebResponse response = webReq.GetResponse())
                {
                }
                // Logout is reached only when the POST succeeded; an exception returns before it.
                LogOut(SessionID, APIURL);
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
            return "Success";
        }

        /// <summary>
        /// Releases the designer container when the service is disposed, then lets the base class
        /// clean up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer setup that creates the container and eventLog1 and sets the service name and
        /// capability flags. The constructor configures eventLog1 afterwards.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.eventLog1 = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();
            // 
            // SyncAttendanceDataService
            // 
            this.CanHandlePowerEvent = true;
            this.CanHandleSessionChangeEvent = true;
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.ServiceName = "SyncAttendanceDataService";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();

        }
    }
}
