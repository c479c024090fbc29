using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Tests that start a process named Illustrator must not run beside the others.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelmeTra.Tests
{
    internal static class Sandbox
    {
        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "melmetra-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        // Under Mono a process is named after its executable's file, so a copy of sleep named
        // Illustrator is what IsIllustratorRunning looks for.
        public static Process StartIllustrator()
        {
            string exe = Path.Combine(NewFolder(), "Illustrator");
            File.Copy("/bin/sleep", exe);
            return Process.Start(exe, "120");
        }

        // Writes a shell script that touches "<path>.started" when it runs.
        public static void WriteScript(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "#!/bin/sh\ntouch \"$0.started\"\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        public static bool Started(string path)
        {
            for (int i = 0; i < 100 && !File.Exists(path + ".started"); i++) Thread.Sleep(100);
            return File.Exists(path + ".started");
        }

        public static void Stop(Process process)
        {
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }
    }
}
