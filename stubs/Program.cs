// Starts the stand-ins in this folder: the SQL Server stand-in and the vendor's web services
// stand-in, both on 127.0.0.1, until the process is ended.
using System;
using System.Threading;

namespace Zalnevel.StandIns
{
    public static class Program
    {
        /// <summary>
        /// Arguments: the SQL port, the web port, then the T-SQL scripts to run at start.
        /// </summary>
        public static void Main(string[] args)
        {
            var scripts = new string[args.Length - 2];
            Array.Copy(args, 2, scripts, 0, scripts.Length);
            var sqlServer = new SqlServerStandIn(int.Parse(args[0]), scripts);
            var webServices = new WebServicesStandIn(int.Parse(args[1]));
            Console.WriteLine($"SQL Server stand-in on 127.0.0.1,{sqlServer.Port}; web services stand-in at {webServices.BaseAddress}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
