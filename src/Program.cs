using System.ServiceProcess;

namespace SyncAttendanceDataService
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point: runs the service under the service control manager.
        /// </summary>
        private static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new SyncAttendanceDataService() });
        }
    }
}
