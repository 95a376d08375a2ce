// Starts the stand-ins for the servers that the service talks to and that can't be had here:
// SQL Server (TdsServer) and the online-update server (UpdateServer), both on loopback.
// Usage: Servers <sqlPort> <sqlDataFolder> <updatePort> <packagesFolder>
using System;
using System.Threading;

namespace Servers
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            TdsServer.Start(int.Parse(args[0]), args[1]);
            UpdateServer.Start(int.Parse(args[2]), args[3]);
            Console.WriteLine($"SQL Server stand-in on 127.0.0.1,{args[0]} (data: {args[1]}), update server stand-in on http://127.0.0.1:{args[2]}/ (packages: {args[3]})");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
