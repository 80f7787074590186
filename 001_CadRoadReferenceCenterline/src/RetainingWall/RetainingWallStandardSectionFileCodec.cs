/*
 * Save clones the rows into a file object and serializes it to JSON text. It hashes that exact
 * text and writes header, hash line and text to a uniquely named temporary file, which then
 * replaces or becomes the target. Load reverses this by splitting off the two header lines,
 * checking the version and hash, then deserializing. It rejects content without a known wall type
 * or with fewer than two non-null rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using CadRoadReferenceCenterline.CoreSettings;

namespace CadRoadReferenceCenterline.RetainingWall
{
    /// <summary>
    /// Reads and writes *.rwsection files: a version line, the SHA-256 of the content, then the
    /// content as DataContract JSON. A file is written beside the target and then replaces it,
    /// so a failed save leaves the old file as it was.
    /// </summary>
    public static class RetainingWallStandardSectionFileCodec
    {
        private const string Header = "RWSECTION 1";
        private const string HashPrefix = "SHA256 ";
        /// <summary>
        /// UTF-8 without a byte-order mark. The same encoding serves writing, reading and hashing,
        /// so the hashed bytes match those on disk.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        public static void Save(string path, string wallTypeName, double targetHeight, IList<RetainingWallStandardRowSettings> rows)
        {
            if (path == null) throw new ArgumentNullException("path");
            if (rows == null) throw new ArgumentNullException("rows");
            RetainingWallStandardSectionFile file = new RetainingWallStandardSectionFile
            {
                WallTypeName = wallTypeName,
                TargetHeight = targetHeight,
                Rows = rows.Select(row => row.Clone()).ToList()
            };
            string content;
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(RetainingWallStandardSectionFile)).WriteObject(stream, file);
                content = Utf8.GetString(stream.ToArray());
            }
            string fullPath = Path.GetFullPath(path);
            // The temporary name sits beside the target, in the same directory, so File.Replace
            // and File.Move act within one volume.
            string temporaryPath = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Lines end in "\n". The content is written exactly as hashed, so any later change
                // to it fails the check in Load.
                File.WriteAllText(temporaryPath, Header + "\n" + HashPrefix + Sha256(content) + "\n" + content, Utf8);
                // Replace is used for an existing target and Move for a new one; no backup file is
                // kept.
                if (File.Exists(fullPath)) File.Replace(temporaryPath, fullPath, null);
                else File.Move(temporaryPath, fullPath);
            }
            finally
            {
                // After a successful Replace or Move the temporary file no longer exists, so this
                // deletes only what a failed save left behind.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }

        public static RetainingWallStandardSectionFile Load(string path)
        {
            string text = File.ReadAllText(path, Utf8);
            // Limiting the split to 3 keeps every later newline inside the third part, so the JSON
            // content may span lines.
            string[] parts = text.Split(new[] { '\n' }, 3);
            if (parts.Length < 3 || parts[0].TrimEnd('\r') != Header)
                throw new InvalidDataException("不是受支持版本的挡土墙标准断面文件。");
            string content = parts[2];
            // The header lines tolerate a trailing "\r", but the content is hashed exactly as
            // read. Converting line ends inside it therefore fails the check. The hex comparison
            // ignores letter case.
            if (!parts[1].TrimEnd('\r').StartsWith(HashPrefix, StringComparison.Ordinal)
                || !string.Equals(parts[1].TrimEnd('\r').Substring(HashPrefix.Length), Sha256(content), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("文件完整性校验（SHA-256）失败，文件可能已损坏或被修改。");
            RetainingWallStandardSectionFile file;
            using (MemoryStream stream = new MemoryStream(Utf8.GetBytes(content)))
            {
                file = (RetainingWallStandardSectionFile)new DataContractJsonSerializer(typeof(RetainingWallStandardSectionFile)).ReadObject(stream);
            }
            // Wall type names must match exactly, case included. Null rows do not count toward the
            // minimum of two, but they stay in the returned list.
            if (file == null || (file.WallTypeName != "Balanced" && file.WallTypeName != "Gravity")
                || file.Rows == null || file.Rows.Count(row => row != null) < 2)
                throw new InvalidDataException("文件内容不完整：需要挡墙类型和至少两行标准断面。");
            return file;
        }

        private static string Sha256(string content)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Each byte becomes two lowercase hex digits, giving a 64-character text.
                return string.Concat(sha.ComputeHash(Utf8.GetBytes(content)).Select(b => b.ToString("x2")));
            }
        }
    }
}
