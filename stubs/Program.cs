using System;
using System.Linq;

namespace TelviRen.Stubs
{
    /// <summary>
    /// The stand-ins for what TelviRen talks to and that cannot be had here.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            switch (args.Length > 0 ? args[0] : string.Empty)
            {
                case "sqlserver" when args.Length >= 2:
                    return SqlServerStub.Run(int.Parse(args[1]), args.Skip(2));
                case "web" when args.Length == 3:
                    return WebStub.Run(int.Parse(args[1]), args[2]);
                case "station" when args.Length == 4:
                    return StationStub.Run(args[1], int.Parse(args[2]), args[3]);
                default:
                    Console.WriteLine("usage: TelviRen.Stubs.exe sqlserver PORT SCRIPT.sql...");
                    Console.WriteLine("       TelviRen.Stubs.exe web PORT COMMANDS.json");
                    Console.WriteLine("       TelviRen.Stubs.exe station HOST PORT MN");
                    return 1;
            }
        }
    }
}
