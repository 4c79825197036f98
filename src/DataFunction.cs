using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;

namespace SyncAttendanceDataService
{
    /// <summary>
    /// Runs the service's stored procedures on the attendance database, the same one EventFile
    /// uses. Errors are not caught here: every caller catches them.
    /// </summary>
    public class DataFunction
    {
        private string constr = Cryptographys.Cryptography.GetDecryptedConnectionString();

        /// <summary>
        /// Runs the procedure and returns its first result set.
        /// </summary>
        public DataTable SelectDatas(OleDbParameter[] objParam, string ProcedureName)
        {
            DataTable dataTable = new DataTable();
            using (SqlConnection connection = new SqlConnection(this.constr))
            {
                using (SqlCommand selectCommand = CreateCommand(connection, objParam, ProcedureName))
                {
                    new SqlDataAdapter()
                    {
                        SelectCommand = selectCommand
                    }.Fill(dataTable);
                }
            }
            return dataTable;
        }

        public void SP_Execute(OleDbParameter[] objParam, string ProcedureName)
        {
            using (SqlConnection connection = new SqlConnection(this.constr))
            {
                using (SqlCommand command = CreateCommand(connection, objParam, ProcedureName))
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                    connection.Close();
                }
            }
        }

        public DataTable SelectCompanyDetails(string ProcedureName)
        {
            return this.SelectDatas(new OleDbParameter[] { }, ProcedureName);
        }

        /// <summary>
        /// Each OleDbParameter becomes a SqlParameter of the same value. The names are trimmed,
        /// because several callers add a trailing space, and SqlClient binds by name.
        /// </summary>
        private static SqlCommand CreateCommand(SqlConnection connection, OleDbParameter[] objParam, string ProcedureName)
        {
            SqlCommand command = new SqlCommand(ProcedureName, connection);
            command.CommandType = CommandType.StoredProcedure;
            command.CommandTimeout = 0;
            foreach (OleDbParameter parameter in objParam)
            {
                command.Parameters.AddWithValue(parameter.ParameterName.Trim(), parameter.Value);
            }
            return command;
        }
    }
}
