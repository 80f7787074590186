/*
 * Records which current-user AutoCAD main CUI file a test-only bundle customized, and stores that
 * record as a small XML receipt. Path helpers check that the plugin assembly sits in a fixed
 * bundle layout. They also map each main CUI path to one receipt file under AppData and check that
 * an installer JSON receipt names the same Windows SID. A receipt has two phases: WriteNew creates
 * a Preparing receipt at a free path, then Commit swaps in a Committed receipt and keeps the
 * Preparing copy beside it as ".preparing.bak". Both writes go through a uniquely named staged
 * file and re-check for rivals before the final move, and reads and writes are held to 16384 UTF-8
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace CadRoadReferenceCenterline.Plugin
{
    /// <summary>
    /// Validate ties the fields together: every path and SID is nonempty, BeforeSha256 is a
    /// 64-digit uppercase hex hash, AfterSha256 is empty while Preparing and a hash once Committed,
    /// and there is at least one reference with no repeated pair.
    /// </summary>
    internal sealed class TestOnlyCuiOwnerReceipt
    {
        /// <summary>
        /// The only two Phase values Validate accepts, so ToXml and Parse reject any other.
        /// </summary>
        internal const string Preparing = "Preparing";
        internal const string Committed = "Committed";
        internal string Phase = string.Empty;
        internal string UserSid = string.Empty;
        internal string BundlePath = string.Empty;
        internal string MainCuiPath = string.Empty;
        internal string PartialCuiPath = string.Empty;
        /// <summary>
        /// Hashes are compared as exact strings, so they must be uppercase hex; IsHash rejects
        /// lowercase.
        /// </summary>
        internal string BeforeSha256 = string.Empty;
        internal string AfterSha256 = string.Empty;
        internal string BackupPath = string.Empty;
        internal bool PartialAdded;
        /// <summary>
        /// Order matters: SameContract compares references index by index, so the same pairs in
        /// another order count as a different receipt.
        /// </summary>
        internal TestOnlyCuiOwnerReference[] References = new TestOnlyCuiOwnerReference[0];

        /// <summary>
        /// Accepts only
        /// &lt;bundle&gt;\Contents\Windows\Managed\AutoCAD20xx\CadRoadReferenceCenterline.dll with
        /// CadRoadReferenceCenterline.cuix in the same folder. For example,
        /// ...\CadRoadNoPavement.TestOnly.bundle\Contents\Windows\Managed\AutoCAD2018\CadRoadReferenceCenterline.dll
        /// yields the ...\CadRoadNoPavement.TestOnly.bundle folder.
        /// </summary>
        internal static bool TryGetBundlePath(string assemblyPath, string partialPath, out string bundlePath)
        {
            bundlePath = string.Empty;
            if (string.IsNullOrEmpty(assemblyPath) || string.IsNullOrEmpty(partialPath)
                || !Path.IsPathRooted(assemblyPath) || !Path.IsPathRooted(partialPath)) return false;
            // GetFullPath resolves segments such as ".." before names are compared, so the parent
            // walk below follows the real folders.
            string full = Path.GetFullPath(assemblyPath);
            string partial = Path.GetFullPath(partialPath);
            if (!string.Equals(Path.GetFileName(full), "CadRoadReferenceCenterline.dll", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(partial, Path.Combine(Path.GetDirectoryName(full), "CadRoadReferenceCenterline.cuix"), StringComparison.OrdinalIgnoreCase))
                return false;
            // A parent is null near a drive root; the chained null checks keep the walk from
            // throwing, and any null fails the match.
            DirectoryInfo version = Directory.GetParent(full);
            DirectoryInfo managed = version == null ? null : version.Parent;
            DirectoryInfo windows = managed == null ? null : managed.Parent;
            DirectoryInfo contents = windows == null ? null : windows.Parent;
            DirectoryInfo bundle = contents == null ? null : contents.Parent;
            if (version == null || managed == null || windows == null || contents == null || bundle == null
                || !IsSupportedYear(version.Name) || !string.Equals(managed.Name, "Managed", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(windows.Name, "Windows", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(contents.Name, "Contents", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(bundle.Name, "CadRoadNoPavement.TestOnly.bundle", StringComparison.OrdinalIgnoreCase))
                return false;
            bundlePath = bundle.FullName; return true;
        }
        /// <summary>
        /// Looser than TryGetBundlePath: true when any ancestor folder, at any depth, has the
        /// test-only bundle name, whatever the layout beneath it.
        /// </summary>
        internal static bool MentionsTestOnlyBundle(string assemblyPath)
        {
            if (string.IsNullOrEmpty(assemblyPath) || !Path.IsPathRooted(assemblyPath)) return false;
            for (DirectoryInfo current = Directory.GetParent(Path.GetFullPath(assemblyPath));
                current != null; current = current.Parent)
                if (string.Equals(current.Name, "CadRoadNoPavement.TestOnly.bundle", StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// The trailing separator stops a sibling such as "AutodeskOld" from passing the prefix
        /// test; the file must also end in .cuix.
        /// </summary>
        internal static bool IsCurrentUserMainCuiPath(string mainCuiPath, string appDataPath)
        {
            if (string.IsNullOrEmpty(mainCuiPath) || string.IsNullOrEmpty(appDataPath)
                || !Path.IsPathRooted(mainCuiPath) || !Path.IsPathRooted(appDataPath))
                return false;
            string file = Path.GetFullPath(mainCuiPath);
            string autodesk = Path.Combine(Path.GetFullPath(appDataPath), "Autodesk") + Path.DirectorySeparatorChar;
            return file.StartsWith(autodesk, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Path.GetExtension(file), ".cuix", StringComparison.OrdinalIgnoreCase);
        }

        internal static string GetReceiptPath(string mainCuiPath, string appDataPath)
        {
            if (!IsCurrentUserMainCuiPath(mainCuiPath, appDataPath))
                throw new InvalidOperationException("TestOnly main CUI is outside current-user Autodesk AppData.");
            // Uppercasing first makes paths that differ only in letter case share one receipt,
            // matching the case-insensitive checks above. SHA-256 gives 32 bytes, which
            // BitConverter writes as 64 hex digits once the dashes are removed.
            string key = Path.GetFullPath(mainCuiPath).ToUpperInvariant();
            byte[] hash;
            using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
            return Path.Combine(Path.Combine(Path.Combine(Path.GetFullPath(appDataPath),
                "CadRoadReferenceCenterline"), "TestOnlyCuiOwners"),
                "owner-" + BitConverter.ToString(hash).Replace("-", string.Empty) + ".xml");
        }

        /// <summary>
        /// Returns silently only when the bundle's installer receipt names exactly this bundle path
        /// and this SID, and throws otherwise. Unlike the path checks above, these comparisons are
        /// ordinal and case-sensitive.
        /// </summary>
        internal static void AssertInstallerSid(string bundlePath, string currentSid)
        {
            if (string.IsNullOrEmpty(bundlePath) || string.IsNullOrEmpty(currentSid))
                throw new InvalidDataException("TestOnly installer SID inputs are missing.");
            string file = Path.Combine(Path.Combine(bundlePath, "TestOnlyControl"),
                "inno-file-receipt.json");
            FileInfo info = new FileInfo(file);
            // The file must be 1 to 65536 bytes and must not be a reparse point, such as a
            // symbolic link or junction, before it is deserialized.
            if (!info.Exists || info.Length == 0 || info.Length > 65536
                || (info.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("TestOnly installer file receipt is missing or unsafe.");
            InstallerReceiptClaim claim;
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(
                typeof(InstallerReceiptClaim));
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                claim = (InstallerReceiptClaim)serializer.ReadObject(stream);
            if (claim == null || claim.SchemaVersion != 2 ||
                claim.Kind != "CadRoadTestOnlyInnoFiles" || claim.Channel != "TestOnly"
                || claim.BundlePath != bundlePath || claim.UserSid != currentSid)
                throw new InvalidDataException(
                    "TestOnly installer SID differs; use the same Windows account for CAD and uninstall.");
        }

        /// <summary>
        /// With no Name settings, the JSON keys are the field names exactly, for example
        /// "SchemaVersion": 2.
        /// </summary>
        [DataContract]
        private sealed class InstallerReceiptClaim
        {
            [DataMember] internal int SchemaVersion;
            [DataMember] internal string Kind = string.Empty;
            [DataMember] internal string Channel = string.Empty;
            [DataMember] internal string BundlePath = string.Empty;
            [DataMember] internal string UserSid = string.Empty;
        }

        /// <summary>
        /// Validate runs first, so an incomplete receipt is never serialized. The root gets exactly
        /// the 11 attributes Parse demands, and each reference becomes an empty Reference child
        /// with two attributes.
        /// </summary>
        internal string ToXml()
        {
            Validate();
            XmlDocument document = new XmlDocument(); document.XmlResolver = null;
            XmlElement root = document.CreateElement("TestOnlyCuiOwner"); document.AppendChild(root);
            Set(root, "SchemaVersion", "1"); Set(root, "Channel", "TestOnly");
            Set(root, "Phase", Phase); Set(root, "UserSid", UserSid);
            Set(root, "BundlePath", BundlePath); Set(root, "MainCuiPath", MainCuiPath);
            Set(root, "PartialCuiPath", PartialCuiPath); Set(root, "BeforeSha256", BeforeSha256);
            Set(root, "AfterSha256", AfterSha256); Set(root, "BackupPath", BackupPath);
            Set(root, "PartialAdded", PartialAdded ? "true" : "false");
            foreach (TestOnlyCuiOwnerReference reference in References)
            {
                XmlElement item = document.CreateElement("Reference");
                Set(item, "WorkspaceId", reference.WorkspaceId); Set(item, "PopupUid", reference.PopupUid);
                root.AppendChild(item);
            }
            return document.OuterXml;
        }

        /// <summary>
        /// Inverse of ToXml. Throws on input over 16384 UTF-8 bytes, on a root that is not
        /// TestOnlyCuiOwner with SchemaVersion 1, Channel TestOnly and 11 attributes, and on any
        /// child other than an attribute-only Reference element.
        /// </summary>
        internal static TestOnlyCuiOwnerReceipt Parse(string xml)
        {
            if (xml == null || Encoding.UTF8.GetByteCount(xml) > 16384)
                throw new InvalidDataException("TestOnly CUI owner receipt is too large.");
            XmlReaderSettings settings = new XmlReaderSettings();
            // Prohibiting DTDs and clearing the resolver stops entity expansion and external
            // fetches; the character cap applies the size limit inside the reader too.
            settings.DtdProcessing = DtdProcessing.Prohibit; settings.XmlResolver = null;
            settings.MaxCharactersInDocument = 16384;
            XmlDocument document = new XmlDocument(); document.XmlResolver = null;
            using (StringReader text = new StringReader(xml))
            using (XmlReader reader = XmlReader.Create(text, settings)) document.Load(reader);
            XmlElement root = document.DocumentElement;
            if (root == null || root.Name != "TestOnlyCuiOwner" || root.GetAttribute("SchemaVersion") != "1"
                || root.GetAttribute("Channel") != "TestOnly" || root.Attributes.Count != 11)
                throw new InvalidDataException("TestOnly CUI owner receipt identity differs.");
            List<TestOnlyCuiOwnerReference> references = new List<TestOnlyCuiOwnerReference>();
            // Any non-element child, such as a comment, fails the cast and throws.
            foreach (XmlNode node in root.ChildNodes)
            {
                XmlElement item = node as XmlElement;
                if (item == null || item.Name != "Reference" || item.Attributes.Count != 2 || item.HasChildNodes)
                    throw new InvalidDataException("TestOnly CUI owner reference differs.");
                references.Add(new TestOnlyCuiOwnerReference(item.GetAttribute("WorkspaceId"), item.GetAttribute("PopupUid")));
            }
            // GetAttribute returns an empty string for a missing attribute, so the Validate call
            // at the end rejects a missing field wherever a value is required.
            TestOnlyCuiOwnerReceipt receipt = new TestOnlyCuiOwnerReceipt { Phase = root.GetAttribute("Phase"), UserSid = root.GetAttribute("UserSid"),
                BundlePath = root.GetAttribute("BundlePath"), MainCuiPath = root.GetAttribute("MainCuiPath"),
                PartialCuiPath = root.GetAttribute("PartialCuiPath"), BeforeSha256 = root.GetAttribute("BeforeSha256"),
                AfterSha256 = root.GetAttribute("AfterSha256"), BackupPath = root.GetAttribute("BackupPath") };
            string partialState = root.GetAttribute("PartialAdded");
            // Only the exact lowercase words ToXml writes are accepted; "True" or "1" throws.
            if (partialState != "true" && partialState != "false")
                throw new InvalidDataException("TestOnly CUI owner partial status differs.");
            receipt.PartialAdded = partialState == "true";
            receipt.References = references.ToArray(); receipt.Validate(); return receipt;
        }

        /// <summary>
        /// Refuses to start while the receipt path or its backup exists as either a file or a
        /// folder, so an existing owner receipt is never overwritten.
        /// </summary>
        internal static void WriteNew(string path, TestOnlyCuiOwnerReceipt receipt)
        {
            string backup = path + ".preparing.bak";
            if (receipt.Phase != Preparing || File.Exists(path) || Directory.Exists(path) || File.Exists(backup) || Directory.Exists(backup))
                throw new IOException("TestOnly CUI owner receipt is occupied; preserving customization.");
            // Checks now that the Committed form Commit will later write still fits in 16384
            // bytes. That form has the same fields plus an AfterSha256 of 64 '0' digits, which has
            // a real hash's length and passes IsHash. An oversized receipt therefore fails here,
            // before any file is written.
            AssertBound(new TestOnlyCuiOwnerReceipt { Phase = Committed, UserSid = receipt.UserSid,
                BundlePath = receipt.BundlePath, MainCuiPath = receipt.MainCuiPath,
                PartialCuiPath = receipt.PartialCuiPath, BeforeSha256 = receipt.BeforeSha256,
                AfterSha256 = new string('0', 64), BackupPath = receipt.BackupPath,
                PartialAdded = receipt.PartialAdded, References = receipt.References }.ToXml());
            // The staged file is written in full before the move, so the receipt path never holds
            // a partly written file.
            Directory.CreateDirectory(Path.GetDirectoryName(path)); string staged = Stage(path, receipt.ToXml());
            // File.Move throws if the target now exists, and the re-check also catches a backup
            // created meanwhile. If the move fails, the finally block deletes the orphaned staged
            // file.
            try
            {
                if (File.Exists(path) || Directory.Exists(path) || File.Exists(backup) || Directory.Exists(backup))
                    throw new IOException("TestOnly CUI owner receipt was created concurrently.");
                File.Move(staged, path);
            }
            finally { if (File.Exists(staged)) File.Delete(staged); }
        }

        /// <summary>
        /// The receipt on disk must match this one in every field except Phase and AfterSha256. A
        /// repeat call after success writes nothing if the stored AfterSha256 matches and the
        /// backup still holds the matching Preparing receipt; every other state throws.
        /// </summary>
        internal static void Commit(string path, TestOnlyCuiOwnerReceipt receipt)
        {
            if (receipt.Phase != Committed || !File.Exists(path)) throw new IOException("TestOnly CUI owner preparation is missing.");
            string backup = path + ".preparing.bak"; TestOnlyCuiOwnerReceipt observed = ReadBounded(path);
            if (!SameContract(observed, receipt)) throw new IOException("TestOnly CUI owner preparation changed; preserving customization.");
            if (observed.Phase == Committed)
            {
                // The backup is only read when it exists; otherwise the null fails the check
                // below.
                TestOnlyCuiOwnerReceipt accepted = File.Exists(backup) ? ReadBounded(backup) : null;
                if (observed.AfterSha256 != receipt.AfterSha256 || !File.Exists(backup) || accepted == null || !SameContract(accepted, receipt) || accepted.Phase != Preparing)
                    throw new IOException("TestOnly CUI owner retry lacks its exact preparation backup.");
                return;
            }
            // Before the first promotion the backup name must be free, because File.Replace writes
            // the Preparing receipt there.
            if (observed.Phase != Preparing || File.Exists(backup) || Directory.Exists(backup)) throw new IOException("TestOnly CUI owner preparation backup is occupied.");
            string staged = Stage(path, receipt.ToXml());
            try
            {
                if (File.Exists(backup) || Directory.Exists(backup)) throw new IOException("TestOnly CUI owner preparation backup was created concurrently.");
                // Puts the staged Committed receipt at path and moves the current Preparing
                // receipt to the backup name; a later retry reads that backup to confirm the
                // earlier state.
                File.Replace(staged, path, backup);
            }
            finally { if (File.Exists(staged)) File.Delete(staged); }
        }

        /// <summary>
        /// Leaves out Phase and AfterSha256, the two fields Commit is allowed to change; every
        /// comparison is ordinal.
        /// </summary>
        private static bool SameContract(TestOnlyCuiOwnerReceipt observed, TestOnlyCuiOwnerReceipt receipt)
        {
            if (observed.UserSid != receipt.UserSid || observed.BundlePath != receipt.BundlePath
                || observed.MainCuiPath != receipt.MainCuiPath || observed.PartialCuiPath != receipt.PartialCuiPath
                || observed.BeforeSha256 != receipt.BeforeSha256
                || observed.BackupPath != receipt.BackupPath || observed.PartialAdded != receipt.PartialAdded
                || observed.References.Length != receipt.References.Length) return false;
            for (int index = 0; index < observed.References.Length; index++)
                if (observed.References[index].WorkspaceId != receipt.References[index].WorkspaceId
                    || observed.References[index].PopupUid != receipt.References[index].PopupUid) return false;
            return true;
        }

        /// <summary>
        /// Size is checked before reading, so an oversized file is never loaded. The strict
        /// UTF8Encoding throws on invalid bytes instead of replacing them, and a missing file
        /// throws from FileInfo.Length.
        /// </summary>
        private static TestOnlyCuiOwnerReceipt ReadBounded(string path)
        {
            FileInfo info = new FileInfo(path);
            if (info.Length == 0 || info.Length > 16384 || (info.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("TestOnly CUI owner receipt is unsafe.");
            return Parse(File.ReadAllText(path, new UTF8Encoding(false, true)));
        }

        /// <summary>
        /// Counts bytes with the same strict encoding Stage writes with, so the count equals the
        /// file size; Parse applies the same limit on reading.
        /// </summary>
        private static void AssertBound(string xml)
        {
            if (new UTF8Encoding(false, true).GetByteCount(xml) > 16384)
                throw new InvalidDataException("TestOnly CUI owner receipt exceeds 16384 UTF8 bytes.");
        }

        private static string Stage(string path, string xml)
        {
            // The 32-digit GUID suffix gives each staged file a unique name beside the target;
            // CreateNew throws rather than reuse an existing file.
            AssertBound(xml); string staged = path + ".stage-" + Guid.NewGuid().ToString("N");
            byte[] bytes = new UTF8Encoding(false, true).GetBytes(xml);
            using (FileStream stream = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { stream.Write(bytes, 0, bytes.Length); stream.Flush(); }
            return staged;
        }

        private static void Set(XmlElement element, string name, string value) { element.SetAttribute(name, value); }

        /// <summary>
        /// Accepts the 11-character names "AutoCAD2010" to "AutoCAD2020". Substring(7) takes the
        /// four year digits, for example 2018 from "AutoCAD2018", and NumberStyles.None rejects
        /// signs and spaces.
        /// </summary>
        private static bool IsSupportedYear(string name)
        {
            if (name == null || name.Length != 11 || !name.StartsWith("AutoCAD20", StringComparison.Ordinal)) return false;
            int year;
            return int.TryParse(name.Substring(7), NumberStyles.None, CultureInfo.InvariantCulture, out year) && year >= 2010 && year <= 2020;
        }

        private void Validate()
        {
            // && binds tighter than ||, so the first clause means "Phase is neither value".
            if (Phase != Preparing && Phase != Committed || string.IsNullOrEmpty(UserSid)
                || string.IsNullOrEmpty(BundlePath) || string.IsNullOrEmpty(MainCuiPath)
                || string.IsNullOrEmpty(PartialCuiPath) || string.IsNullOrEmpty(BackupPath)
                || !IsHash(BeforeSha256) || (Phase == Preparing ? !string.IsNullOrEmpty(AfterSha256)
                    : !IsHash(AfterSha256)) || References == null || References.Length == 0)
                throw new InvalidDataException("TestOnly CUI owner receipt is incomplete.");
            // Joining with "\0" keeps apart pairs that would concatenate alike, for example
            // ("ab","c") and ("a","bc"); a null entry, an empty field or a repeated pair throws.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (TestOnlyCuiOwnerReference reference in References)
                if (reference == null || string.IsNullOrEmpty(reference.WorkspaceId)
                    || string.IsNullOrEmpty(reference.PopupUid)
                    || !seen.Add(reference.WorkspaceId + "\0" + reference.PopupUid))
                    throw new InvalidDataException("TestOnly CUI owner references are ambiguous.");
        }

        /// <summary>
        /// Only digits and uppercase A–F pass, which matches BitConverter output; lowercase hex and
        /// any length other than 64 fail.
        /// </summary>
        private static bool IsHash(string value)
        {
            if (value == null || value.Length != 64) return false;
            for (int i = 0; i < value.Length; i++)
                if ((value[i] < '0' || value[i] > '9') && (value[i] < 'A' || value[i] > 'F')) return false;
            return true;
        }
    }

    /// <summary>
    /// An immutable pair of a workspace ID and a popup UID; Validate, not this constructor, rejects
    /// null or empty values.
    /// </summary>
    internal sealed class TestOnlyCuiOwnerReference
    {
        internal readonly string WorkspaceId; internal readonly string PopupUid;
        internal TestOnlyCuiOwnerReference(string workspaceId, string popupUid) { WorkspaceId = workspaceId; PopupUid = popupUid; }
    }
}
