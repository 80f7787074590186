using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace CadRoadReferenceCenterline.Tests
{
    /// <summary>Runs the console host stand-in on a script in a fresh folder (its own %APPDATA%), as a user would.</summary>
    internal sealed class HostRun
    {
        /// <summary>
        /// Walks up from the test output folder to the one holding the solution file, so bin/ paths
        /// work from any build output depth.
        /// </summary>
        public static readonly string Root = FindRoot();
        public static string Plugin => Path.Combine(Root, "bin", "CadRoadReferenceCenterline.dll");

        public HostRun()
        {
            // A fresh folder per run keeps scripts, drawings, outputs and settings from leaking
            // between tests.
            Folder = Path.Combine(Path.GetTempPath(), "cadroad-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
        }

        public string Folder { get; }
        public string Output { get; private set; }
        /// <summary>
        /// Settings live under config/ because Mono maps the application-data folder to
        /// XDG_CONFIG_HOME, which Run points into Folder.
        /// </summary>
        public string AppData => Path.Combine(Folder, "config", "CadRoadReferenceCenterline");
        public string PathOf(string name) => Path.Combine(Folder, name);

        /// <summary>Writes the drawing (if given) and the script, loads the plug-in first (unless a bundle loads it), runs,
        /// and returns stdout.</summary>
        public string Run(string script, string drawing = null, string version = null, bool netload = true)
        {
            string drawingPath = PathOf("drawing.dwg");
            if (drawing != null) File.WriteAllText(drawingPath, drawing, new UTF8Encoding(false));
            // The NETLOAD prefix loads the plug-in before the script's own commands. Pass netload
            // false when something else loads it.
            File.WriteAllText(PathOf("script.scr"), (netload ? "NETLOAD\n" + Plugin + "\n" : "") + script + "\n", new UTF8Encoding(false));
            string args = "\"" + Path.Combine(Root, "bin", "accoreconsole.exe") + "\" /i \"" + drawingPath + "\" /s \"" + PathOf("script.scr") + "\"" +
                (version == null ? "" : " /v " + version);
            // The console host is a .NET program run through mono, so the host path and its
            // switches go in the argument string.
            ProcessStartInfo start = new ProcessStartInfo("mono", args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                WorkingDirectory = Folder,
            };
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Folder, "config");
            start.EnvironmentVariables["ACCORECONSOLE_DIALOGS"] = "close";
            start.EnvironmentVariables["XDG_DESKTOP_DIR"] = Folder; // Mono's file dialogs open on the desktop folder, which must exist
            using (Process process = Process.Start(start))
            {
                // Stderr is drained on another task while stdout is read. Reading them one after
                // the other could block once the unread pipe's buffer fills.
                System.Threading.Tasks.Task<string> stderr = process.StandardError.ReadToEndAsync();
                Output = process.StandardOutput.ReadToEnd();
                // The run gets two minutes. On timeout the process is killed and whatever stdout
                // was read goes into the exception.
                if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException(Output); }
                // Stderr is appended after stdout, so assertions see both streams in one string.
                Output += stderr.Result;
            }
            return Output;
        }

        /// <summary>
        /// A log that was never written reads as empty rather than throwing.
        /// </summary>
        public string Log(string name) => File.Exists(Path.Combine(AppData, name)) ? File.ReadAllText(Path.Combine(AppData, name)) : "";

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "CadRoadReferenceCenterline.slnx"))) dir = Path.GetDirectoryName(dir);
            return dir ?? throw new InvalidOperationException("Repository root not found.");
        }
    }
}
