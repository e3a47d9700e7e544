/*
 * SQL Server replacement, console start: dotnet run --project stubs/SqlServer -- <port> <script.sql>...
 * Seeds the in-memory database from the scripts and serves TDS on 127.0.0.1 until stopped.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace SqlServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var scripts = args.Skip(1).Select(File.ReadAllText).ToArray();

            using (var server = new TdsServer(int.Parse(args[0]), scripts))
            {
                server.Start();
                Console.WriteLine($"SQL Server replacement listening on 127.0.0.1:{server.Port}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
