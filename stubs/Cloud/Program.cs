// Starts the replacement for the component-data cloud service: Cloud.exe [PORT [DATA_FILE]].
using System;
using System.Threading;

namespace Cloud
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8085;
            string dataPath = args.Length > 1 ? args[1] : "stubs/Cloud/Data.xml";
            new CloudServer(dataPath, port).Start();
            Console.WriteLine("Cloud replacement listening on http://127.0.0.1:{0}/ with {1}", port, dataPath);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
