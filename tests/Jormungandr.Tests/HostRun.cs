using System;
using System.Diagnostics;
using System.IO;

namespace Jormungandr.Tests
{
    // Runs the host program (stubs/ValheimHost) as its own process with a script, as the start command does.
    internal sealed class HostRun
    {
        internal string Root { get; }
        internal string Output { get; private set; } = "";
        internal bool Open { get; set; }

        internal HostRun(string root = null)
        {
            Root = root ?? Path.Combine(Path.GetTempPath(), "jorm-" + Guid.NewGuid().ToString("N"));
        }

        // The folder the game and the plug-in run from; a test may give a copy that holds extra files beside the DLL.
        internal string Bin { get; set; } = AppContext.BaseDirectory;
        internal string ConfigFile => Path.Combine(Root, "BepInEx", "config", "custom.jormungandr.worldserpent.cfg");
        internal string SaveFolder => Path.Combine(Root, "BepInEx", "config", "JormungandrWorldSerpent");

        // Writes the config file before the run, as a tester sets the settings.
        internal HostRun Configured(string settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.WriteAllText(ConfigFile, settings);
            return this;
        }

        internal static HostRun With(string settings) => new HostRun().Configured(settings);

        internal HostRun Run(params string[] lines)
        {
            Directory.CreateDirectory(Root);
            string script = Path.Combine(Root, "script" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllLines(script, lines);
            string host = Path.Combine(Bin, "ValheimHost.dll");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (string a in new[] { host, "--root", Root, script }) start.ArgumentList.Add(a);
            if (Open) start.ArgumentList.Add("--open");
            using Process process = Process.Start(start);
            var error = process.StandardError.ReadToEndAsync();
            Output = process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(600000)) process.Kill(true);
            Output += error.Result;
            return this;
        }

        internal bool Logged(string text) => Output.Contains(text, StringComparison.Ordinal);
    }
}
