// Stand-in for SQL Server: it journals the statements it receives and does not execute T-SQL.
// This file is the console start: mono SqlServerStandIn.exe <port> <dataFolder>
using System;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int nPort;
            if (args.Length < 2 || !int.TryParse(args[0], out nPort))
            {
                Console.Error.WriteLine("usage: mono SqlServerStandIn.exe <port> <dataFolder>");
                return 2;
            }
            using (StandInServer server = new StandInServer(args[1]))
            {
                nPort = server.Start(nPort);
                Console.WriteLine("listening on 127.0.0.1," + nPort);

                // Runs until stdin ends or a line is read.
                Console.In.ReadLine();
            }
            return 0;
        }
    }
}
