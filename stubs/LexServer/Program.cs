// Stand-in for the AlleLio Lex service (LexAccount and XiMessenger), which can't be had:
// a small server on 127.0.0.1 that keeps everything in memory. Start: mono LexServer.exe PORT
using System;
using System.Threading;

namespace AlleLio.LexServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            StandInServer Server = new StandInServer(args.Length > 0 ? int.Parse(args[0]) : 8080);
            Server.Start();
            Console.WriteLine("Stand-in des Lex-Dienstes: " + Server.Url + " (Strg+C beendet)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
