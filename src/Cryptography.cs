using System.Configuration;

namespace Cryptographys
{
    public class Cryptography
    {
        /// <summary>
        /// Returns the attendance database's connection string from the connectionStrings
        /// section. Where that section is protected, ConfigurationManager decrypts it on read.
        /// </summary>
        public static string GetDecryptedConnectionString()
        {
            return ConfigurationManager.ConnectionStrings["AttendanceDb"].ConnectionString;
        }
    }
}
