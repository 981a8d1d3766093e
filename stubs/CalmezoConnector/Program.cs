// Stand-in for CalmezoConnector.exe, the main application of the Calmezo Connector (a separate program,
// not in this repository). It prints its folder and arguments, listens on the IPC pipe and prints each
// message, exits with 1 on "RestartApplication", otherwise exits after /runSeconds=N (default 2) with
// /exitCode=N (default 0).
// Its file version is 0.1.18.0 so that a copy of it named TormeDor.exe marks an update package as version
// 0.1.18.0: the installer reads only that file's product version.
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

[assembly: AssemblyFileVersion("0.1.18.0")]

internal static class Program
{
    private static int Main(string[] args)
    {
        Console.WriteLine("CalmezoConnector stand-in in '{0}' started with: {1}", AppDomain.CurrentDomain.BaseDirectory, string.Join(" ", args));
        new Thread(Listen) { IsBackground = true }.Start();
        Thread.Sleep(TimeSpan.FromSeconds(GetValue(args, "/runSeconds", 2)));
        int exitCode = GetValue(args, "/exitCode", 0);
        Console.WriteLine("CalmezoConnector stand-in exits with {0}.", exitCode);
        return exitCode;
    }

    private static int GetValue(string[] args, string name, int defaultValue)
    {
        string arg = args.LastOrDefault(a => a.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase));
        return arg == null ? defaultValue : int.Parse(arg.Substring(name.Length + 1));
    }

    private static void Listen()
    {
        try
        {
            for (;;)
            {
                using (var server = new NamedPipeServerStream("Calmezo.Connector.MainApp.IPC", PipeDirection.In))
                {
                    server.WaitForConnection();
                    var reader = new StreamReader(server, Encoding.UTF8);
                    string message;
                    while ((message = reader.ReadLine()) != null)
                    {
                        Console.WriteLine("CalmezoConnector stand-in received: {0}", message);
                        if (message == "RestartApplication")
                        {
                            Console.WriteLine("CalmezoConnector stand-in exits with 1.");
                            Environment.Exit(1);
                        }
                    }
                }
            }
        }
        catch (IOException ex)
        {
            Console.WriteLine("CalmezoConnector stand-in stopped listening: {0}", ex.Message);
        }
    }
}
