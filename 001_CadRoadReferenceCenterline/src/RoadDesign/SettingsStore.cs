/*
 * Loads and saves the plug-in settings as DataContract JSON at one fixed absolute path. Load
 * returns defaults when the file is absent and otherwise normalizes what it read. Save first
 * writes a uniquely named temporary file and then swaps it into place, so the serializer never
 * writes straight into the existing file.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;

namespace CadRoadReferenceCenterline.CoreSettings
{
    /// <summary>
    /// Reads and writes the plug-in settings as DataContract JSON beside the
    /// plug-in's other per-user files (%APPDATA%\CadRoadReferenceCenterline).
    /// </summary>
    public sealed class SettingsStore
    {
        private readonly string _path;

        public SettingsStore(string path)
        {
            // Null, empty and whitespace-only paths are rejected, and the path is made absolute
            // once, so a later change of working directory does not move the file.
            if (path == null || path.Trim().Length == 0)
                throw new ArgumentException("A settings path is required.", "path");
            _path = Path.GetFullPath(path);
        }

        public static string GetDefaultPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "CadRoadReferenceCenterline",
                "settings.json");
        }

        public PluginSettings Load()
        {
            if (!File.Exists(_path)) return new PluginSettings();
            PluginSettings settings;
            using (FileStream stream = File.OpenRead(_path))
            {
                // A null result from the reader is replaced by defaults, so Normalize always runs
                // on an object.
                settings = (PluginSettings)CreateSerializer().ReadObject(stream) ?? new PluginSettings();
            }
            settings.Normalize();
            return settings;
        }

        public void Save(PluginSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            string directory = Path.GetDirectoryName(_path);
            // A fresh GUID for each save keeps the temporary and backup names unique, so CreateNew
            // does not collide with a file left behind by an earlier save.
            string token = Guid.NewGuid().ToString("N");
            string temporaryPath = _path + "." + token + ".tmp";
            string backupPath = _path + "." + token + ".replace-backup";
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            try
            {
                using (FileStream stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    CreateSerializer().WriteObject(stream, settings);
                    stream.Flush();
                }
                if (File.Exists(_path))
                {
                    // File.Replace needs an existing destination, hence the Move branch for the
                    // first save; the backup copy is removed once the replace succeeds.
                    File.Replace(temporaryPath, _path, backupPath, true);
                    File.Delete(backupPath);
                }
                else File.Move(temporaryPath, _path);
            }
            finally
            {
                // If writing or swapping fails, the temporary file is removed and the exception
                // still propagates to the caller.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }

        private static DataContractJsonSerializer CreateSerializer()
        {
            return new DataContractJsonSerializer(typeof(PluginSettings));
        }
    }
}
