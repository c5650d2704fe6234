// Stand-in for the vcdssms service that the search definition starts beside the forensic search server (it logs
// in to the video management server and serves the cameras' VCD metadata), which cannot be had here. It takes the
// same arguments (-f, -b, -u user, -p password, -l server, -x instance id) and reads its standard input:
// "<instance id>:<session id>" loads a session's VCD data, which the stand-in only reports on its standard output,
// and "<instance id>:--EXIT--" ends it. Lines of another instance are ignored. Its process name is not vcdssms.
using System;

namespace VcdssmsStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int x = Array.IndexOf(args, "-x");
            if (x < 0 || x + 1 >= args.Length)
            {
                Console.Error.WriteLine("Missing -x <instance id>");
                return 1;
            }
            string prefix = args[x + 1] + ":";
            Console.WriteLine("vcdssms stand-in " + string.Join(" ", args));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!line.StartsWith(prefix))
                    continue;
                string command = line.Substring(prefix.Length);
                if (command == "--EXIT--")
                    return 0;
                Console.WriteLine("load " + command);
            }
            return 0;
        }
    }
}
