// Stand-in for the game's website and game server, run from the command line:
//   Website --port N --account NAME:PASSWORD [--account ...] [--content FILE]
// Console commands: `kick NAME` closes that account's link(s); `quit` stops.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Mmo.Website
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            string content = null;
            var accounts = new List<KeyValuePair<string, string>>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                var value = args[i + 1];
                switch (args[i])
                {
                    case "--port": port = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--content": content = value; break;
                    case "--account":
                        int colon = value.IndexOf(':');
                        if (colon <= 0) goto default;
                        accounts.Add(new(value[..colon], value[(colon + 1)..]));
                        break;
                    default:
                        Console.Error.WriteLine("usage: Website --port N --account NAME:PASSWORD [--account ...] [--content FILE]");
                        return 2;
                }
            }
            using var site = new GameWebsite(port, accounts, content);
            site.Start();
            Console.WriteLine("Website at " + site.Url);
            Console.WriteLine("Link at 127.0.0.1:" + site.LinkPort);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "quit") return 0;
                if (line.StartsWith("kick ", StringComparison.Ordinal))
                {
                    var name = line[5..].Trim();
                    Console.WriteLine(site.Kick(name) ? "Kicked " + name + "." : name + " has no open link.");
                }
                else if (line.Length > 0)
                    Console.WriteLine("Commands: kick NAME, quit");
            }
            Thread.Sleep(Timeout.Infinite);   // stdin closed: keep serving until killed
            return 0;
        }
    }
}
