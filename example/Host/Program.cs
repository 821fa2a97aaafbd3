// The example host: does the PLM server's part for these server methods, on the stand-in server in stubs/IOM.
using System;
using System.IO;
using Aras.CE;
using Aras.IOM;

namespace Host
{
    public static class Program
    {
        // The stand-in server with the sample database and the package's settings, and the sample user's session.
        public static Innovator Start()
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            Server server = new Server(typeof(ServerMethods));
            server.LoadAML(Path.Combine(directory, "Sample.aml"));
            server.LoadAML(Path.Combine(directory, "Settings.aml"));
            return server.Login("sample");
        }

        // Applies each AML request file named (- reads stdin, one request a line, each answered before the next is read) in one session and prints each result.
        public static void Main(string[] args)
        {
            Innovator inn = Start();
            foreach (string path in args)
            {
                if (path != "-")
                    Console.WriteLine(inn.applyAML(File.ReadAllText(path)));
                else
                    for (string line; (line = Console.In.ReadLine()) != null; )
                        Console.WriteLine(inn.applyAML(line));
            }
        }
    }
}
