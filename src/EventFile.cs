/*
 * Wraps the SQL Server stored procedures an attendance sync service uses to import file content,
 * record import events, look up duplicates, update employee master rows and read configuration,
 * payroll dates and leave types. Each method opens its own connection from the one connection
 * string read in the constructor, runs a single procedure and releases the connection when its
 * using block ends. Most methods catch every exception, log it through InsertErrorsIntoDatabase
 * and return a default (an empty string or an empty DataSet), so callers learn of failures only
 * through those defaults. UpdateLastEventofDataImport and WriteErrorToEventLog have no catch of
 * their own. The two report methods pass a procedure's rows to CreateXLSFile, which writes a dated
 * HTML-as-.xls file into a folder and records it through UpdatePayrollReport.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace SyncAttendanceDataService
{
    /// <summary>
    /// The only instance state is the connection string, so one instance can serve many calls in
    /// turn. The one piece of shared state that outlives a call is the process-wide current
    /// directory that CreateXLSFile changes.
    /// </summary>
    internal class EventFile
    {
        /// <summary>
        /// Read by every method to build its own SqlConnection; it is set only in the constructor.
        /// </summary>
        private string constr = string.Empty;

        public EventFile()
        {
            // Any exception from GetDecryptedConnectionString is not caught here, so it comes out
            // of the constructor rather than out of a later call.
            this.constr = Cryptographys.Cryptography.GetDecryptedConnectionString();
        }

        public void ImportFilesContent(string data, string ProcedureName, string Filedataname)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(this.constr))
                {
                    using (SqlCommand command = new SqlCommand(ProcedureName))
                    {
                        command.Connection = connection;
                        command.CommandType = CommandType.StoredProcedure;
                        // AddWithValue infers the SQL type from the .NET value, so a string here
                        // is sent as an nvarchar parameter.
                        command.Parameters.AddWithValue("@Data", data);
                        // A timeout of zero lets the command run with no time limit, so a long
                        // import is never cut off on the client side.
                        command.CommandTimeout = 0;
                        connection.Open();
                        command.ExecuteNonQuery();
                        // If Open or ExecuteNonQuery throws, this Close is skipped, but leaving
                        // the using block still disposes the connection.
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, under a fixed key with the data name in front of the
                // message. The caller gets no sign that the import did not happen.
                this.InsertErrorsIntoDatabase("ImportFilesContent_Elbedex", Filedataname + " Error : " + ex.Message);
            }
        }

        /// <summary>
        /// Records one import through a procedure and returns every result set it selects, one
        /// table per set, in order. There is no catch, so a connection or procedure failure throws
        /// to the caller instead of being logged.
        /// </summary>
        public DataSet UpdateLastEventofDataImport(
          string Rowcount,
          string DataName,
          string filepath,
          DateTime modifiedTime,
          DateTime CreationTime)
        {
            // Created before the query, so if the procedure selects nothing the caller gets a
            // DataSet with no tables.
            DataSet dataSet = new DataSet();
            using (SqlConnection connection = new SqlConnection(this.constr))
            {
                using (SqlCommand selectCommand = new SqlCommand("Proc_TA_UpdateLastEventofImport_Quavilor"))
                {
                    selectCommand.Connection = connection;
                    selectCommand.CommandType = CommandType.StoredProcedure;
                    // The row count is sent as a string; any conversion to a number happens on the
                    // server.
                    selectCommand.Parameters.AddWithValue("@RowsCount", Rowcount);
                    selectCommand.Parameters.AddWithValue("@DataName", DataName);
                    selectCommand.Parameters.AddWithValue("@filepath", filepath);
                    selectCommand.Parameters.AddWithValue("@modifiedDate", modifiedTime);
                    selectCommand.Parameters.AddWithValue("@CreationDate", CreationTime);
                    selectCommand.CommandTimeout = 0;
                    // Fill opens the closed connection itself and closes it again when it is done,
                    // which is why no Open or Close call appears here.
                    new SqlDataAdapter()
                    {
                        SelectCommand = selectCommand
                    }.Fill(dataSet);
                }
            }
            return dataSet;
        }

        /// <summary>
        /// Returns the first column of the first row the procedure yields, as text. An empty string
        /// comes back when that value is DBNull and also when the call fails, so callers cannot
        /// tell a failure from an empty answer.
        /// </summary>
        public string CheckDuplicateinEmployeeMaster(string employeenumber)
        {
            string result = string.Empty;
            try
            {
                using (SqlConnection connection = new SqlConnection(this.constr))
                {
                    using (SqlCommand command = new SqlCommand("Proc_TA_CheckDuplicateInEmployeeData_Elbedex"))
                    {
                        command.Connection = connection;
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@EmployeeNumber", employeenumber);
                        command.CommandTimeout = 0;
                        connection.Open();
                        // ExecuteScalar returns null when the procedure yields no rows. ToString
                        // then throws NullReferenceException, which the catch logs, and result
                        // stays empty.
                        result = command.ExecuteScalar().ToString();
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // The employee number is put into the logged message so that a failed check can be
                // traced to its record.
                this.InsertErrorsIntoDatabase("CheckDuplicateinEmployeeMaster", " Error : " + employeenumber + " " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Reads policy configuration rows through an adapter, which opens and closes the
        /// connection itself. On failure the DataSet has no tables, so a caller that reads
        /// Tables[0] without checking Tables.Count throws.
        /// </summary>
        public DataSet GetFolderPath()
        {
            DataSet dataSet = new DataSet();
            try
            {
                using (SqlConnection connection = new SqlConnection(this.constr))
                {
                    // This entry is written on every call. Because WriteErrorToEventLog always
                    // uses the Error entry type, it appears in the event log as an error even
                    // though nothing has failed.
                    EventFile.WriteErrorToEventLog("TCV2.9SyncAttendanceService", "GetFolderPath Method Entered");
                    new SqlDataAdapter()
                    {
                        // No CommandTimeout is set, so the SqlCommand default of 30 seconds
                        // applies, unlike the zero timeout used by most of the other methods.
                        SelectCommand = new SqlCommand("Proc_Ta_GetPolicyConfigurationDetails", connection)
                        {
                            CommandType = CommandType.StoredProcedure
                        }
                    }.Fill(dataSet);
                }
            }
            catch (Exception ex)
            {
                // The event log gets the full exception text, including the stack trace, while the
                // database row gets only the message.
                EventFile.WriteErrorToEventLog("TCV2.9SyncAttendanceService", "GetFolderPath catch Method Entered;\r\n Error: " + ex);
                this.InsertErrorsIntoDatabase("GetFolderPath", " Error : " + ex.Message);
            }
            return dataSet;
        }

        public void InsertErrorsIntoDatabase(string data, string ErrorMsg)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(this.constr))
                {
                    using (SqlCommand command = new SqlCommand("Proc_TA_ErrorsOfWindowsService_Elbedex"))
                    {
                        command.Connection = connection;
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@EmployeeId", data);
                        command.Parameters.AddWithValue("@Erormsg", ErrorMsg);
                        // With no time limit, a slow error table can hold up whichever method is
                        // logging its failure.
                        command.CommandTimeout = 0;
                        connection.Open();
                        command.ExecuteNonQuery();
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // When logging to the database fails, the message goes to the event log instead of
                // back into this method, so a database that stays down cannot cause endless
                // recursion.
                EventFile.WriteErrorToEventLog("TCV2.9SyncAttendanceService", "InsertErrorsIntoDatabase Error : " + ex.Message);
            }
        }

        /// <summary>
        /// Sends one employee's 24 master-data fields to the update procedure. All are strings,
        /// including the dates, the quota and the balance, so any conversion to other types happens
        /// on the server.
        /// </summary>
        public void UpdateRecordsInEmployeeMaster(
          string EmployeeNumber,
          string EmployeeName,
          string JOBID,
          string PositionID,
          string PositionName,
          string DepartmentID,
          string DepartmentName,
          string ManagerEmployeeNumber,
          string Managername,
          string EmailID,
          string EmployeeStatus,
          string DateofJoin,
          string DateofBirth,
          string LastDate,
          string Phonenumber,
          string Gender,
          string CompanyCode,
          string EmployeeSubarea,
          string EmployeeGroup,
          string EmployeeSubGroup,
          string EligibleQuota,
          string Balance,
          string WorkScheduleRule,
          string WorkScheduleRuleDescription)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(this.constr))
                {
                    using (SqlCommand command = new SqlCommand("Proc_TA_UpdateRecordsInEmployeeMaster_Elbedex"))
                    {
                        command.Connection = connection;
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@EmployeeNumber", EmployeeNumber);
                        command.Parameters.AddWithValue("@EmployeeName", EmployeeName);
                        command.Parameters.AddWithValue("@JOBID", JOBID);
                        command.Parameters.AddWithValue("@PositionID", PositionID);
                        command.Parameters.AddWithValue("@PositionName", PositionName);
                        command.Parameters.AddWithValue("@DepartmentID", DepartmentID);
                        command.Parameters.AddWithValue("@DepartmentName", DepartmentName);
                        command.Parameters.AddWithValue("@ManagerEmployeeNumber", ManagerEmployeeNumber);
                        command.Parameters.AddWithValue("@Managername", Managername);
                        command.Parameters.AddWithValue("@EmailID", EmailID);
                        command.Parameters.AddWithValue("@EmployeeStatus", EmployeeStatus);
                        command.Parameters.AddWithValue("@DateofJoin", DateofJoin);
                        command.Parameters.AddWithValue("@DateofBirth", DateofBirth);
                        command.Parameters.AddWithValue("@LastDate", LastDate);
                        command.Parameters.AddWithValue("@Phonenumber", Phonenumber);
                        command.Parameters.AddWithValue("@Gender", Gender);
                        command.Parameters.AddWithValue("@CompanyCode", CompanyCode);
                        command.Parameters.AddWithValue("@EmployeeSubarea", EmployeeSubarea);
                        command.Parameters.AddWithValue("@EmployeeGroup", EmployeeGroup);
                        command.Parameters.AddWithValue("@EmployeeSubGroup", EmployeeSubGroup);
                        command.Parameters.AddWithValue("@EligibleQuota", EligibleQuota);
                        command.Parameters.AddWithValue("@Balance", Balance);
                        command.Parameters.AddWithValue("@WorkScheduleRule", WorkScheduleRule);
                        command.Parameters.AddWithValue("@WorkScheduleRuleDescription", WorkScheduleRuleDescription);
                        command.CommandTimeout = 0;
                        // The connection is opened only after all 24 parameters are attached, so
                        // it is held open just for the single execution.
                        connection.Open();
                        command.ExecuteNonQuery();
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed update is logged with the employee number and then dropped; nothing is
                // retried and nothing is returned.
                this.InsertErrorsIntoDatabase("UpdateRecordsInEmployeeMaster", " Error : " + EmployeeNumber + "-" + ex.Message);
            }
        }

        /// <summary>
        /// Follows the same scalar pattern as CheckDuplicateinEmployeeMaster. From and To are sent
        /// as strings, and the result is the first value as text, or empty on DBNull or failure.
        /// </summary>
        public string CheckDuplicateOndutyRecord(string employeenumber, string From, string To)
        {
            string result = string.Empty;
            try
            {
                using (SqlConnection connection = new SqlConnection(this.constr))
                {
                    using (SqlCommand command = new SqlCommand("Proc_TA_CheckDuplicateOndutyEntry_Elbedex"))
                    {
                        command.Connection = connection;
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@EmployeeNumber", employeenumber);
                        command.Parameters.AddWithValue("@FromDate", From);
                        command.Parameters.AddWithValue("@ToDate", To);
                        command.CommandTimeout = 0;
                        connection.Open();
                        result = command.ExecuteScalar().ToString();
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                this.InsertErrorsIntoDatabase("CheckDuplicateOndutyRecord", " Error : " + employeenumber + "-" + ex.Message);
            }
            return result;
        }

        public string CheckDuplicateLeaveRecord(
          string employeenumber,
          string From,
          string To,
          string status)
        {
            string result = string.Empty;
            try
            {
                using (SqlConnection connection = new SqlConnection(this.constr))
                {
                    using (SqlCommand command = new SqlCommand("Proc_TA_CheckDuplicateLeaveEntry_Elbedex"))
                    {
                        command.Connection = connection;
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@EmployeeNumber", employeenumber);
                        command.Parameters.AddWithValue("@FromDate", From);
                        command.Parameters.AddWithValue("@ToDate", To);
                        command.Parameters.AddWithValue("@Status", status);
                        command.CommandTimeout = 0;
                        connection.Open();
                        result = command.ExecuteScalar().ToString();
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                this.InsertErrorsIntoDatabase("CheckDuplicateLeaveRecord", " Error : " + employeenumber + "-" + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Sends the full path and both file times as DateTime values and returns the procedure's
        /// scalar as text. On any failure it logs the path and returns an empty string.
        /// </summary>
        public string CheckFileUpdatedorNot(
          string PathwithFileName,
          DateTime creationtime,
          DateTime modificationtime)
        {
            string result = string.Empty;
            try
            {
                using (SqlConnection connection = new SqlConnection(this.constr))
                {
                    using (SqlCommand command = new SqlCommand("Proc_TA_CheckFileUpdatedorNot"))
                    {
                        command.Connection = connection;
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@PathwithFileName", PathwithFileName);
                        command.Parameters.AddWithValue("@CreationDate", creationtime);
                        command.Parameters.AddWithValue("@modifiedDate", modificationtime);
                        command.CommandTimeout = 0;
                        connection.Open();
                        result = command.ExecuteScalar().ToString();
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                this.InsertErrorsIntoDatabase("CheckFileUpdatedorNot", PathwithFileName + " Error : " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Runs the detailed attendance procedure with the caller's filters and hands the resulting
        /// reader to CreateXLSFile. The reader shares one connection that stays open for the whole
        /// loop, because CreateXLSFile reads further rows from that same reader.
        /// </summary>
        public void SelectDetailAttendendance(
          string dtFromDate,
          string dtToDate,
          string empId,
          string empName,
          string levId,
          string UserGroupName,
          string GradeLevel,
          string strSwipeCard,
          int ParentId,
          int DesignationId,
          string Gender,
          int EmployeeCategory,
          int EmployeeType,
          int EmpAutoID,
          string FolderPath)
        {
            try
            {
                // This connection stays open while CreateXLSFile opens further connections for
                // leave types and the report record, so a report run holds at least two
                // connections at once.
                using (SqlConnection connection = new SqlConnection(this.constr))
                {
                    // The connection is opened by hand because a reader, unlike the adapter, needs
                    // an already open connection.
                    connection.Open();
                    SqlCommand command = new SqlCommand("Proc_TA_RptDetailAttendance_Elbedex", connection)
                    {
                        CommandType = CommandType.StoredProcedure
                    };
                    command.Parameters.AddWithValue("@fromDat", dtFromDate);
                    command.Parameters.AddWithValue("@ToDat", dtToDate);
                    command.Parameters.AddWithValue("@empId", empId);
                    command.Parameters.AddWithValue("@EmployeeName", empName);
                    command.Parameters.AddWithValue("@LevelID", levId);
                    command.Parameters.AddWithValue("@UserGroupName", UserGroupName);
                    command.Parameters.AddWithValue("@GradeLevel", GradeLevel);
                    command.Parameters.AddWithValue("@EmpSwipeCard", strSwipeCard);
                    command.Parameters.AddWithValue("@ParentId", ParentId);
                    command.Parameters.AddWithValue("@DesignationID", DesignationId);
                    command.Parameters.AddWithValue("@Gender", Gender);
                    command.Parameters.AddWithValue("@EmployeeCategory", EmployeeCategory);
                    command.Parameters.AddWithValue("@EmployeeType", EmployeeType);
                    command.Parameters.AddWithValue("@EmpAutoID", EmpAutoID);
                    // The reader is not closed here. Disposing the connection at the end of the
                    // using block closes it.
                    SqlDataReader dataReader = command.ExecuteReader();
                    int RowId = 0;
                    // HasRows is checked first, so an empty result is logged once as No Records
                    // Found instead of ending with no file and no trace.
                    if (dataReader.HasRows)
                    {
                        while (dataReader.Read())
                        {
                            // RowId counts calls, not rows. When CreateXLSFile writes a new file
                            // on call 1, it reads every remaining row itself, so the next Read
                            // returns false and the loop makes one pass. If today's file already
                            // exists, nothing is read there, and the loop calls CreateXLSFile once
                            // per row, with RowId 1, 2, 3 and so on, each call writing nothing.
                            ++RowId;
                            this.CreateXLSFile(dataReader, "Detailed Attendance", RowId, FolderPath, dtFromDate, dtToDate);
                        }
                    }
                    else
                        this.InsertErrorsIntoDatabase("SelectDetailAttendendance Error ", " No Records Found");
                }
            }
            catch (Exception ex)
            {
                // The filters are joined with no separators, so the logged text runs the dates,
                // level, parent id and grade together.
                this.InsertErrorsIntoDatabase("SelectDetailAttendendance", " Error : " + dtFromDate + dtToDate + levId + ParentId + GradeLevel + "-" + ex.Message);
            }
        }

        /// <summary>
        /// Follows the same flow as SelectDetailAttendendance, except that the caller names the
        /// procedure and minimum work hours, shift and data-loading values are added.
        /// </summary>
        public void SelectMonthlyAttendanceReport(
          string procedureName,
          string MinWorkHours,
          string dtFromDate,
          string dtToDate,
          string empName,
          string levelId,
          string EmployeeId,
          int employeeCategory,
          int employeeType,
          string UserGroupName,
          string GradeLevel,
          string strSwipeCard,
          int ParentId,
          int DesignationId,
          string Gender,
          int shift,
          int DataLoading,
          long EmpAutoID,
          string FolderPath)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(this.constr))
                {
                    connection.Open();
                    SqlCommand command = new SqlCommand(procedureName, connection)
                    {
                        CommandType = CommandType.StoredProcedure
                    };
                    // MinWorkHours is sent as a string. The two dates are sent as given, which are
                    // the same strings CreateXLSFile later trims for its title.
                    command.Parameters.AddWithValue("@MinWorkHours", MinWorkHours);
                    command.Parameters.AddWithValue("@fromDat", dtFromDate);
                    command.Parameters.AddWithValue("@ToDat", dtToDate);
                    command.Parameters.AddWithValue("@EmployeeName", empName);
                    command.Parameters.AddWithValue("@LevelID", levelId);
                    command.Parameters.AddWithValue("@EmployeeId", EmployeeId);
                    command.Parameters.AddWithValue("@employeeCategory", employeeCategory);
                    command.Parameters.AddWithValue("@employeeType", employeeType);
                    command.Parameters.AddWithValue("@UserGroupName", UserGroupName);
                    command.Parameters.AddWithValue("@GradeLevel", GradeLevel);
                    command.Parameters.AddWithValue("@EmpSwipeCard", strSwipeCard);
                    command.Parameters.AddWithValue("@ParentId", ParentId);
                    command.Parameters.AddWithValue("@DesignationID", DesignationId);
                    command.Parameters.AddWithValue("@Gender", Gender);
                    command.Parameters.AddWithValue("@Shift", shift);
                    command.Parameters.AddWithValue("@DataLoading", DataLoading);
                    // EmpAutoID is a long here, while the detailed report passes an int.
                    command.Parameters.AddWithValue("@EmpAutoId", EmpAutoID);
                    SqlDataReader dataReader = command.ExecuteReader();
                    int RowId = 0;
                    if (dataReader.HasRows)
                    {
                        // The Monthly Attendance branch of CreateXLSFile does not check RowId.
                        // Whenever it writes a new file, the first call reads to the end of the
                        // result and this loop stops after one pass.
                        while (dataReader.Read())
                        {
                            ++RowId;
                            this.CreateXLSFile(dataReader, "Monthly Attendance", RowId, FolderPath, dtFromDate, dtToDate);
                        }
                    }
                    else
                        this.InsertErrorsIntoDatabase("SelectMonthlyAttendanceReport Error ", " No Records Found");
                }
            }
            catch (Exception ex)
            {
                this.InsertErrorsIntoDatabase("SelectMonthlyAttendanceReport", " Error : " + dtFromDate + dtToDate + levelId + ParentId + GradeLevel + "-" + ex.Message);
            }
        }

        /// <summary>
        /// Returns the payroll date rows, or a DataSet with no tables if the query fails. Like
        /// GetFolderPath, it uses the default command timeout.
        /// </summary>
        public DataSet GetPayrollDates()
        {
            DataSet dataSet = new DataSet();
            try
            {
                using (SqlConnection connection = new SqlConnection(this.constr))
                {
                    new SqlDataAdapter()
                    {
                        SelectCommand = new SqlCommand("Proc_TA_GetPayrollDates_Elbedex", connection)
                        {
                            CommandType = CommandType.StoredProcedure
                        }
                    }.Fill(dataSet);
                }
            }
            catch (Exception ex)
            {
                this.InsertErrorsIntoDatabase("GetPayrollDates", " Error : " + ex.Message);
            }
            return dataSet;
        }

        /// <summary>
        /// Supplies the leave type names for CreateXLSFile, which reads the leavetype column from
        /// at most the first five rows of the first table. A table without that column makes that
        /// read throw ArgumentException.
        /// </summary>
        public DataSet GetLeaveTypes()
        {
            DataSet dataSet = new DataSet();
            try
            {
                using (SqlConnection connection = new SqlConnection(this.constr))
                {
                    new SqlDataAdapter()
                    {
                        SelectCommand = new SqlCommand("Proc_TA_GetLeaveTypes_Elbedex", connection)
                        {
                            CommandType = CommandType.StoredProcedure
                        }
                    }.Fill(dataSet);
                }
            }
            catch (Exception ex)
            {
                this.InsertErrorsIntoDatabase("GetLeaveTypes", " Error : " + ex.Message);
            }
            return dataSet;
        }

        /// <summary>
        /// Records one written report with its date text, name and full path. CreateXLSFile passes
        /// DateTime.Now.ToString(), so the date text follows the current culture's format.
        /// </summary>
        public void UpdatePayrollReport(
          string PayrollDate,
          string PayrollReportName,
          string PayrollReportPath)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(this.constr))
                {
                    using (SqlCommand command = new SqlCommand("Proc_TA_UpdatePayrollReport"))
                    {
                        command.Connection = connection;
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@PayrollDate", PayrollDate);
                        command.Parameters.AddWithValue("@PayrollReportName", PayrollReportName);
                        command.Parameters.AddWithValue("@PayrollReportPath", PayrollReportPath);
                        // No CommandTimeout is set, so this insert uses the default 30 seconds.
                        connection.Open();
                        command.ExecuteNonQuery();
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here is logged under the report name, but the file already written by
                // CreateXLSFile stays on disk unrecorded.
                this.InsertErrorsIntoDatabase("UpdatePayrollReport", PayrollReportName + " Error : " + ex.Message);
            }
        }

        /// <summary>
        /// Writes rows from a reader that the caller has already moved onto a row, as an HTML table
        /// with Excel markup saved under a .xls name so that Excel opens it as a worksheet. It then
        /// records the file. Only the names Detailed Attendance and Monthly Attendance produce
        /// heading and data rows.
        /// </summary>
        public void CreateXLSFile(
          SqlDataReader dataReader,
          string strFileName,
          int Rowid,
          string MonthlyPayrollFilePath,
          string Fromdate,
          string Todate)
        {
            // Declared outside the try so that the catch can close a writer opened before the
            // failure.
            StreamWriter streamWriter = null;
            try
            {
                // The day-month-year stamp gives each report name one file per day, for example
                // Monthly Attendance_ followed by today's dd-MM-yyyy and .xls. Any later call on
                // the same day finds that file and writes nothing.
                string dateStamp = string.Format("{0:dd-MM-yyyy}", DateTime.Now);
                string reportFileName = strFileName + "_" + dateStamp + ".xls";
                // Leave types are queried on every call, before the existence check, so even calls
                // that write nothing hit the database once each.
                DataSet leaveTypes = this.GetLeaveTypes();
                // Each of the five names stays empty unless a matching leave type row exists.
                string leaveType1 = string.Empty;
                string leaveType2 = string.Empty;
                string leaveType3 = string.Empty;
                string leaveType4 = string.Empty;
                string leaveType5 = string.Empty;
                // Takes the ten characters after the first one, so each date string needs one
                // leading character before a ten-character date. A string shorter than eleven
                // characters makes Substring throw ArgumentOutOfRangeException, the catch logs it,
                // and no file is written.
                string strFromDate = Fromdate.Substring(1, 10);
                string strToDate = Todate.Substring(1, 10);
                // The check looks in MonthlyPayrollFilePath, where the file is written below.
                if (!File.Exists(Path.Combine(MonthlyPayrollFilePath, reportFileName)))
                {
                    // AppendText below receives only a bare file name, so the current directory is
                    // switched to the target folder first. The change is process-wide and remains
                    // after this method returns.
                    Directory.SetCurrentDirectory(MonthlyPayrollFilePath);
                    // AppendText creates the file, or appends to the end of it if it already exists.
                    streamWriter = File.AppendText(reportFileName);
                    // If any leave type row exists, the first five rows become the last five
                    // headings; a heading without its row stays empty, as all five do with zero
                    // rows. If the set has no tables, Tables[0] throws, and the catch below logs it.
                    if (leaveTypes.Tables[0].Rows.Count > 0)
                    {
                        // Convert.ToString turns a DBNull leavetype into an empty string rather
                        // than throwing.
                        leaveType1 = Convert.ToString(leaveTypes.Tables[0].Rows[0]["leavetype"]);
                        leaveType2 = leaveTypes.Tables[0].Rows.Count > 1 ? Convert.ToString(leaveTypes.Tables[0].Rows[1]["leavetype"]) : string.Empty;
                        leaveType3 = leaveTypes.Tables[0].Rows.Count > 2 ? Convert.ToString(leaveTypes.Tables[0].Rows[2]["leavetype"]) : string.Empty;
                        leaveType4 = leaveTypes.Tables[0].Rows.Count > 3 ? Convert.ToString(leaveTypes.Tables[0].Rows[3]["leavetype"]) : string.Empty;
                        leaveType5 = leaveTypes.Tables[0].Rows.Count > 4 ? Convert.ToString(leaveTypes.Tables[0].Rows[4]["leavetype"]) : string.Empty;
                    }
                    streamWriter.Write("");
                    // The Office Excel namespace, together with the conditional x:ExcelWorkbook
                    // block below, makes Excel read this HTML as a workbook rather than as a web
                    // page.
                    streamWriter.Write("<HTML xmlns:x='urn:schemas-microsoft-com:office:excel'>");
                    streamWriter.Write("<HEAD><meta charset='utf-8'><style type=\"text/css\">  <!--table");
                    // These rules set a print header and landscape page orientation. The header
                    // text is fixed and does not change with the report.
                    streamWriter.Write("  @page {mso-header-data:'&CMultiplication Table\\000ADate\\: &D\\000APage &P';mso-page-orientation:landscape;}");
                    // Placing br in the same cell keeps a line break inside one cell instead of
                    // starting a new row.
                    streamWriter.Write("br{mso-data-placement:same-cell;}");
                    streamWriter.Write(".style0{color:#000000;font-size:11.0pt;font-weight:400;font-style:normal;text-decoration:none;font-family:Calibri;mso-font-charset:134;border:none;mso-protection:locked visible;mso-style-name:'Normal';mso-style-id:0;}");
                    streamWriter.Write("td{mso-style-parent:style0;padding-top:1px;padding-right:1px;padding-left:1px;mso-ignore:padding;color:#000000;font-size:11.0pt;font-weight:400;font-style:normal;text-decoration:none;font-family:Calibri;mso-font-charset:134;border:none;mso-protection:locked visible;}");
                    streamWriter.Write(".xl65{mso-style-parent:style0;text-align:center;white-space:normal;font-size:14.0pt;font-weight:700;mso-generic-font-family:auto;mso-font-charset:134;border:.5pt solid windowtext;}");
                    streamWriter.Write(".xl66{ mso - style - parent:style0; text - align:center; white - space:normal; font - size:16.0pt; mso - font - charset:134; border: .5pt solid windowtext;}");
                    streamWriter.Write(".xl67{mso-style-parent:style0;text-align:center;white-space:normal;font-size:12.0pt;font-weight:700;mso-generic-font-family:auto;mso-font-charset:134;\tborder:.5pt solid windowtext;}");
                    streamWriter.Write(".xl68{ mso - style - parent:style0; text - align:center; white - space:normal; mso - pattern:auto none; background:#00B0F0;color:#F2F2F2;font-size:12.0pt;font-weight:700;mso-font-charset:134;border:.5pt solid windowtext;}");
                    streamWriter.Write(".xl69{mso-style-parent:style0; text - align:center;white-space:normal;mso-pattern:autonone;background:#00B0F0;color:#F2F2F2;font-size:12.0pt;font-weight:700;mso-font-charset:134;border:.5ptsolidwindowtext;}");
                    streamWriter.Write(".xl70{mso-style-parent:style0;white-space:normal;mso-font-charset:134;border:.5pt solid windowtext;}");
                    streamWriter.Write(".xl71{mso-style-parent:style0;mso-number-format:'dd\\-mm\\-yyyy';white-space:normal;mso-font-charset:134;border:.5pt solid windowtext;}");
                    streamWriter.Write("td{ mso - style - parent:style0; padding - top:1px; padding - right:1px; padding - left:1px; mso - ignore:padding; color:#000000;font-size:11.0pt;font-weight:400;font-style:normal;text-decoration:none;font-family:Calibri;mso-font-charset:134;border:none;mso-protection:locked visible;}");
                    streamWriter.Write("--></style>");
                    streamWriter.Write("<!--[if gte mso 9]><xml><x:ExcelWorkbook><x:ExcelWorksheets><x:ExcelWorksheet>");
                    // The sheet is named after the report with Report appended, so Detailed
                    // Attendance gives a sheet called Detailed Attendance Report.
                    streamWriter.Write("<x:Name>" + strFileName + " Report</x:Name><x:WorksheetOptions><x:Print><x:ValidPrinterInfo/>");
                    streamWriter.Write("</x:Print></x:WorksheetOptions></x:ExcelWorksheet></x:ExcelWorksheets></x:ExcelWorkbook>");
                    // The single table is opened here; every heading and data row below is written
                    // into it.
                    streamWriter.Write("</xml><![endif]--></HEAD><body><table width='868' style='width:651.00pt;border-collapse:collapse;table-layout:fixed;' border='0' cellspacing='0' cellpadding='0'>");
                    // This branch runs only on the first call from SelectDetailAttendendance. Any
                    // other name, or Detailed Attendance with Rowid above 1, matches neither
                    // branch, so the file gets only the head and the opening table tag before it
                    // is closed and recorded.
                    if (strFileName == "Detailed Attendance" && Rowid == 1)
                    {
                        streamWriter.Write("<tr height='35' style='height:25.50pt;'>");
                        // The title spans 32 columns, which matches the heading cells below:
                        // Sl.No, 26 fixed headings and five leave types.
                        streamWriter.Write("<td colspan='32' style='text-align:center;vertical-align:middle;'>");
                        streamWriter.Write(strFileName + " From\t  " + strFromDate + "\t To " + strToDate);
                        streamWriter.Write("</td>");
                        streamWriter.Write("</tr>");
                        streamWriter.Write("<tr height='35' style='height:25.50pt;'>");
                        // Heading cells get their blue fill from the bgcolor attribute, and each
                        // heading text ends in a tab, as the data cells do.
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("Sl.No\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("Employee Id\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("Employee Name\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("Swipecard No\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("Gender\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0'  style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("Present\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("Absent\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("Total Late Days\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("Total Late Hours\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("Total Early Exit Days\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("Total Early Exit Hours\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("Total OT Days\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("Total OT Hours\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("Norm OT Hrs\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("WeekOff OT Hrs\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("Holiday OT Hrs\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("Others\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("Total_HoursWorkInMins\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("WD Spec.OT1\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("WD Spec.OT2\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("WO Spec.OT1\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("WO Spec.OT2\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("H Spec.OT1\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("H Spec.OT2\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("PermissionHours\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("PermissionDays\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("LOPCount\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        // All five leave type headings are always written, empty when fewer types
                        // exist, so the heading count stays at 32.
                        streamWriter.Write(" " + leaveType1 + " \t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write(" " + leaveType2 + "\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write(" " + leaveType3 + "\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write(" " + leaveType4 + "\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write(" " + leaveType5 + "\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("</tr>");
                        // Numbering starts at 1 for the row the caller already read and counts
                        // each row this loop writes.
                        int serialNumber = 1;
                        // This loop starts with the row the caller has just read, then reads on
                        // from the same reader the caller is looping over. Every row consumed here
                        // is gone when control returns, so the caller's next Read finds none left.
                        do
                        {
                            streamWriter.Write("<tr height='25' style='height:19.50pt;'>");
                            streamWriter.Write("<td style='text-align:left;vertical-align:middle;'>");
                            streamWriter.Write(Convert.ToString(serialNumber) + "\t");
                            streamWriter.Write("</td>");
                            // Each data row is a serial cell plus one cell per reader field. It
                            // lines up under the 32 headings only when the procedure returns 31
                            // fields.
                            for (int i = 0; i < dataReader.FieldCount; ++i)
                            {
                                // Once AutoFlush is set, every later Write goes straight to the
                                // file. Setting it again for each field changes nothing.
                                streamWriter.AutoFlush = true;
                                streamWriter.Write("<td style='text-align:left;vertical-align:middle;'>");
                                // Each value is written as its ToString text followed by a tab; a
                                // DBNull field becomes empty text.
                                streamWriter.Write(dataReader[i].ToString() + "\t");
                                streamWriter.Write("</td>");
                            }
                            ++serialNumber;
                            streamWriter.Write("</tr>");
                        }
                        while (dataReader.Read());
                        streamWriter.Write("</body></html>");
                    }
                    else if (strFileName == "Monthly Attendance")
                    {
                        streamWriter.Write("<tr height='35' style='height:25.50pt;'>");
                        // Here the title spans 13 columns: Sl.No and twelve fixed headings. Data
                        // rows line up under them when the procedure returns twelve fields.
                        streamWriter.Write("<td colspan='13' style='text-align:center;vertical-align:middle;'>");
                        streamWriter.Write(strFileName + " From\t  " + strFromDate + "\t To " + strToDate);
                        streamWriter.Write("</td>");
                        streamWriter.Write("</tr>");
                        streamWriter.Write("<tr height='35' style='height:25.50pt;'>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("Sl.No\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("Employee Id\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("Employee Name\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("Date\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("SSN\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("In Time\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("Out Time\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("Hours Worked\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("Late In\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("Early by Hrs\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("WD-OT Hours\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("First Session\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("<td bgcolor='#00B0F0' style='text-align:left;vertical-align:middle;'>");
                        streamWriter.Write("Second Session\t");
                        streamWriter.Write("</td>");
                        streamWriter.Write("</tr>");
                        int serialNumber = 1;
                        // This loop also starts with the row the caller already read and consumes
                        // the rest of the shared reader, so the caller's next Read finds no row.
                        do
                        {
                            streamWriter.Write("<tr height='25' style='height:19.50pt;'>");
                            streamWriter.Write("<td style='text-align:left;vertical-align:middle;'>");
                            streamWriter.Write(Convert.ToString(serialNumber) + "\t");
                            streamWriter.Write("</td>");
                            for (int i = 0; i < dataReader.FieldCount; ++i)
                            {
                                streamWriter.AutoFlush = true;
                                streamWriter.Write("<td style='text-align:left;vertical-align:middle;'>");
                                streamWriter.Write(dataReader[i].ToString() + "\t");
                                streamWriter.Write("</td>");
                            }
                            ++serialNumber;
                            streamWriter.Write("</tr>");
                        }
                        while (dataReader.Read());
                        streamWriter.Write("</body></html>");
                    }
                    // The writer is closed before the file is recorded, so the report is complete
                    // on disk when UpdatePayrollReport runs.
                    streamWriter.Close();
                    // The recorded path is the folder, a backslash and the file name, and the date
                    // text is the current time in the current culture's format.
                    this.UpdatePayrollReport(DateTime.Now.ToString(), strFileName, MonthlyPayrollFilePath + "\\" + reportFileName);
                }
            }
            catch (Exception ex)
            {
                // A writer left open by the failure is closed, so the file is not kept locked.
                if (streamWriter != null)
                    streamWriter.Close();
                // The full exception text, including the stack trace, is stored under this
                // method's name. The caller's row loop carries on after this returns.
                this.InsertErrorsIntoDatabase(nameof(CreateXLSFile), ex.ToString());
            }
        }

        /// <summary>
        /// Writes msg as an Error entry under a fixed source, prefixed with the calling method's
        /// source file and line.
        /// </summary>
        public static void WriteErrorToEventLog(string applicationName, string msg)
        {
            // Frame 1 is the method that called this one. Passing true asks for file and line
            // information, which comes from debug symbols; without them GetFileName returns null
            // and the line is 0, so the prefix shrinks to a line break and Line: 0.
            System.Diagnostics.StackFrame stackFrame = new System.Diagnostics.StackFrame(1, true);
            int fileLineNumber = stackFrame.GetFileLineNumber();
            msg = stackFrame.GetFileName() + "\r\n" + "Line: " + fileLineNumber + "\r\n" + msg;
            // The source is registered in a log of the same name the first time it is missing.
            // Registering a source needs administrative rights.
            if (!System.Diagnostics.EventLog.SourceExists("TCV2.9SyncAttendanceService"))
                System.Diagnostics.EventLog.CreateEventSource("TCV2.9SyncAttendanceService", "TCV2.9SyncAttendanceService");
            // The caller's line number also serves as the event ID, which must lie between 0 and
            // 65535.
            System.Diagnostics.EventLog.WriteEntry("TCV2.9SyncAttendanceService", msg, System.Diagnostics.EventLogEntryType.Error, fileLineNumber);
        }
    }
}
