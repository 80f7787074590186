/*
 * Reads the version code stored in a DWG or ASCII DXF file and compares it with the host's DWG
 * version number to tell whether the host can open the file. The Versions table maps each
 * recognised code to an ordering integer; a code missing from the table is reported as Unknown
 * rather than guessed. VersionCodeForDwgVersion reads the same table backwards to show a host
 * number as a code.
 */
namespace CadRoadReferenceCenterline.BatchPlot
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Text;

    public sealed class CadDrawingFormatCompatibilityResult
    {
        internal CadDrawingFormatCompatibilityResult(
            CadDrawingFormatCompatibilityStatus status,
            string fileVersionCode,
            string hostVersionCode)
        {
            Status = status;
            FileVersionCode = fileVersionCode ?? string.Empty;
            HostVersionCode = hostVersionCode ?? string.Empty;
        }

        public CadDrawingFormatCompatibilityStatus Status { get; private set; }

        public string FileVersionCode { get; private set; }

        public string HostVersionCode { get; private set; }
    }

    public static class CadDrawingFormatCompatibility
    {
        /// <summary>
        /// Lookups ignore case; every value is distinct, so the reverse lookup finds at most one
        /// code.
        /// </summary>
        private static readonly IDictionary<string, int> Versions =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                { "AC1009", 17 },
                { "AC1012", 19 },
                { "AC1014", 21 },
                { "AC1015", 23 },
                { "AC1018", 25 },
                { "AC1021", 27 },
                { "AC1024", 29 },
                { "AC1027", 31 },
                { "AC1032", 33 },
            };

        /// <summary>
        /// Example: code "AC1024" maps to 29, so with hostDwgVersion 27 the result is Incompatible
        /// and with 29 or more Compatible. Other extensions, short headers and unlisted codes all
        /// give Unknown. Errors opening the file are not caught here and reach the caller.
        /// </summary>
        public static CadDrawingFormatCompatibilityResult Probe(
            string path,
            int hostDwgVersion,
            string hostVersionCode)
        {
            string extension = Path.GetExtension(path ?? string.Empty);
            string version = string.Empty;
            if (string.Equals(extension, ".dwg", StringComparison.OrdinalIgnoreCase))
                version = ReadDwgHeader(path);
            else if (string.Equals(extension, ".dxf", StringComparison.OrdinalIgnoreCase))
                version = ReadAsciiDxfHeader(path);
            int fileVersionOrder;
            // ReadDwgHeader already filters to known codes, but the DXF reader returns any text,
            // so this lookup decides Unknown for both; the raw DXF text is kept as
            // FileVersionCode.
            if (!Versions.TryGetValue(version, out fileVersionOrder))
            {
                return new CadDrawingFormatCompatibilityResult(
                    CadDrawingFormatCompatibilityStatus.Unknown,
                    version,
                    hostVersionCode);
            }
            return new CadDrawingFormatCompatibilityResult(
                fileVersionOrder > hostDwgVersion
                    ? CadDrawingFormatCompatibilityStatus.Incompatible
                    : CadDrawingFormatCompatibilityStatus.Compatible,
                version,
                hostVersionCode);
        }

        /// <summary>
        /// For example 29 gives "AC1024", and an unlisted number such as 30 comes back as the text
        /// "30".
        /// </summary>
        public static string VersionCodeForDwgVersion(int version)
        {
            foreach (KeyValuePair<string, int> item in Versions)
            {
                if (item.Value == version)
                    return item.Key;
            }
            return version.ToString(CultureInfo.InvariantCulture);
        }

        private static string ReadDwgHeader(string path)
        {
            using (FileStream stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The first six bytes of a DWG file hold its version code as ASCII text.
                byte[] buffer = new byte[6];
                // A file shorter than six bytes yields the empty code.
                if (stream.Read(buffer, 0, buffer.Length) != buffer.Length)
                    return string.Empty;
                string value = Encoding.ASCII.GetString(buffer);
                return Versions.ContainsKey(value) ? value : string.Empty;
            }
        }

        private static string ReadAsciiDxfHeader(string path)
        {
            using (FileStream stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream, Encoding.ASCII, true, 4096))
            {
                string line;
                int examined = 0;
                // At most 2048 lines are examined, so a file without $ACADVER near its start stops
                // early with the empty code.
                while (examined++ < 2048 && (line = reader.ReadLine()) != null)
                {
                    if (!string.Equals(line.Trim(), "$ACADVER", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // In DXF text a value line follows its group-code line, so the line after
                    // $ACADVER is skipped and the next one is the version.
                    reader.ReadLine();
                    string value = reader.ReadLine();
                    // Reaching the end of the file right after the name gives the empty code.
                    return value == null ? string.Empty : value.Trim();
                }
            }
            return string.Empty;
        }
    }
}
