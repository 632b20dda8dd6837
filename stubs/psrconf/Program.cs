// Stand-in for psrconf.exe, the back-office program that writes an agent's working file
// (the real program is not part of this project). Called by the service as
//   psrconf.exe command=getfile agent=AGENT orgid=ORG tempfile=NAME
// it writes tmp/NAME in the service's folder, a line for each argument.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PsrConf
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string arg in args)
            {
                int ix = arg.IndexOf('=');
                if (ix > 0)
                    values[arg.Substring(0, ix)] = arg.Substring(ix + 1);
            }
            string command;
            if (!values.TryGetValue("command", out command) || command != "getfile" || !values.ContainsKey("tempfile"))
            {
                Console.Error.WriteLine("psrconf: usage: command=getfile agent=AGENT orgid=ORG tempfile=NAME");
                return 1;
            }

            // The service starts this as FOLDER\psrconf.exe; the folder is all that stands before the name.
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location.Replace('\\', '/'));
            string tmp = Path.Combine(folder, "tmp");
            Directory.CreateDirectory(tmp);
            File.WriteAllLines(Path.Combine(tmp, Path.GetFileName(values["tempfile"])), args);
            return 0;
        }
    }
}
