using System;
using System.Diagnostics;
using System.IO;

namespace SolreFen.Tests
{
    /// <summary>Starts the host console in its own process, as a user would, feeds it commands and
    /// returns what it printed. Each run is a fresh game, since the plug-in's state is static.</summary>
    public static class HostConsole
    {
        public static string Run(string configDir, string commands, params string[] options)
        {
            var game = Path.Combine(AppContext.BaseDirectory, "Game.dll");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory };
            start.ArgumentList.Add(game);
            start.ArgumentList.Add("--config");
            start.ArgumentList.Add(configDir);
            foreach (var o in options) start.ArgumentList.Add(o);
            using var p = Process.Start(start);
            var stderr = p.StandardError.ReadToEndAsync();
            p.StandardInput.Write(commands + "\nquit\n");
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(120_000)) { p.Kill(); throw new TimeoutException(output); }
            if (p.ExitCode != 0) throw new Exception($"exit {p.ExitCode}\n{output}\n{stderr.Result}");
            return output;
        }

        /// <summary>What the console printed for the n-th time (from 1) the command line was given,
        /// up to the next command.</summary>
        public static string Printed(string output, string command, int n = 1)
        {
            int at = -1;
            for (int i = 0; i < n; i++) at = output.IndexOf("> " + command + "\n", at + 1, StringComparison.Ordinal);
            if (at < 0) throw new ArgumentException($"'{command}' was not given {n} times:\n{output}");
            int start = at + command.Length + 3, end = output.IndexOf("\n> ", start - 1, StringComparison.Ordinal);
            return end < 0 ? output[start..] : output[start..(end + 1)];
        }

        public static string NewConfigDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "solrefen-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
