// A small stand-in for WinForms' System.Windows.Forms.Application, written for this project.
using System.Diagnostics;
using System.Reflection;

namespace System.Windows.Forms
{
    public static class Application
    {
        public static string ProductName => Assembly.GetEntryAssembly()?.GetName().Name;

        public static void Restart()
        {
            var startInfo = new ProcessStartInfo(Environment.ProcessPath);
            var args = Environment.GetCommandLineArgs();
            // Started as "dotnet <program>.dll": the host needs the program's path again.
            if (Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet")
                startInfo.ArgumentList.Add(args[0]);
            foreach (var arg in args.Skip(1))
                startInfo.ArgumentList.Add(arg);
            Process.Start(startInfo);
            Environment.Exit(0);
        }
    }
}
