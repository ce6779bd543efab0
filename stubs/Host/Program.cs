// Stand-in of the game's script host (not the real one, and not part of the project): the console program that
// loads the script assembly and runs it the way the game's script host would. Usage:
//   Host.exe [SCRIPTS.dll] [COMMANDS.txt]
// SCRIPTS.dll defaults to InteractV.dll next to Host.exe, else 002_App/bin/Debug/net48/InteractV.dll under the
// repository root (found from the current directory or from Host.exe's place). Commands are read one a line from
// COMMANDS.txt, or from stdin when no file is given (see ScriptHost for the commands).
using System;
using System.IO;
using System.Linq;

namespace Host
{
    /// <summary>Entry point of the host stand-in.</summary>
    internal static class Program
    {
        private const string ScriptAssemblyName = "InteractV.dll";
        private static readonly string BuildOutput = Path.Combine("002_App", "bin", "Debug", "net48", ScriptAssemblyName);

        private static int Main(string[] args)
        {
            string assemblyPath = args.FirstOrDefault(a => a.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) ?? DefaultAssemblyPath();
            string commandPath = args.FirstOrDefault(a => !a.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
            if (assemblyPath == null || !File.Exists(assemblyPath))
            {
                Console.Error.WriteLine("Script assembly not found: " + (assemblyPath ?? BuildOutput));
                return 2;
            }
            if (commandPath != null && !File.Exists(commandPath))
            {
                Console.Error.WriteLine("Command file not found: " + commandPath);
                return 2;
            }

            var host = new ScriptHost(Console.Out);
            host.SetUpWorld();
            host.Load(assemblyPath);
            if (commandPath == null)
            {
                host.Run(Console.In);
                return 0;
            }
            using (var reader = new StreamReader(commandPath))
            {
                host.Run(reader);
            }
            return 0;
        }

        /// <summary>InteractV.dll next to Host.exe, else the 002 build output under the repository root.</summary>
        private static string DefaultAssemblyPath()
        {
            string hostDir = AppDomain.CurrentDomain.BaseDirectory;
            string beside = Path.Combine(hostDir, ScriptAssemblyName);
            if (File.Exists(beside))
            {
                return beside;
            }
            foreach (string start in new[] { Directory.GetCurrentDirectory(), hostDir })
            {
                for (DirectoryInfo dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    string candidate = Path.Combine(dir.FullName, BuildOutput);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }
            return null;
        }
    }
}
