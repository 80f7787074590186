// Part of the AutoCAD stand-in host: the program parameters file acad.pgp (command aliases). The host keeps a
// copy in the user's support folder (%APPDATA%/Autodesk/AcCoreConsole/Support, copied from the one beside the
// host at the first start), reads it at start and when RE-INIT is set to 16, and runs an alias typed at the
// command line as its command. Not AutoCAD.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcCoreConsoleStandIn
{
    public static partial class HostSession
    {
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Adds the user's support folder (with its acad.pgp) to the support paths and reads the aliases.</summary>
        private static void PrepareUserSupportFolder()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "AcCoreConsole", "Support");
            string shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "acad.pgp");
            Directory.CreateDirectory(folder);
            if (!File.Exists(Path.Combine(folder, "acad.pgp")) && File.Exists(shipped)) File.Copy(shipped, Path.Combine(folder, "acad.pgp"));
            HostApplicationServices.SupportPaths.Add(folder);
            LoadProgramParameters();
        }

        /// <summary>Reads the aliases (<c>ALIAS, *COMMAND</c>) of the acad.pgp found on the support paths.</summary>
        internal static void LoadProgramParameters()
        {
            string path;
            try { path = HostApplicationServices.Current.FindFile("acad.pgp", CoreApp.DocumentManager.MdiActiveDocument?.Database, FindFileHint.Default); }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return; }
            Aliases.Clear();
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.Trim();
                int comma = line.IndexOf(',');
                if (line.StartsWith(";", StringComparison.Ordinal) || comma <= 0) continue;
                string command = line.Substring(comma + 1).Trim();
                if (!command.StartsWith("*", StringComparison.Ordinal)) continue;
                command = command.Substring(1).Split(';')[0].Trim();
                if (command.Length > 0) Aliases[line.Substring(0, comma).Trim()] = command;
            }
        }

        private static bool TryResolveAlias(string name, out CommandEntry entry)
        {
            entry = null;
            return Aliases.TryGetValue(name, out string command) && Commands.TryGetValue(command, out entry);
        }

        /// <summary>0: the name is no command; 1: a command of the host; 2: a command of a loaded assembly.</summary>
        internal static int CommandTypeOf(string name)
        {
            if (!Commands.TryGetValue((name ?? "").TrimStart('_', '.', '\''), out CommandEntry entry)) return 0;
            return entry.Builtin != null ? 1 : 2;
        }
    }
}
