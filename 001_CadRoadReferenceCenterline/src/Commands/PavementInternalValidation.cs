/*
 * Holds two retired pavement commands that only print a notice, plus a resolver that decides
 * whether the plugin runs from an internal-validation package. The resolver first requires the
 * assembly to sit in Contents/Windows/AutoCAD20xx, then reads marker files in Contents and accepts
 * them only on exact byte equality. TryResolve returns false when no marker exists but throws once
 * a marker is present and anything else fails; on success it returns paths built by the private
 * constructor. InspectStartupPackage maps the same evidence to an AutoCad2012InternalPackageState
 * without throwing. The Highway payload is checked as a closed set: every file under its two
 * directories must appear in HighwayPayloadIdentity with the same length and SHA-256.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace CadRoadReferenceCenterline.Commands
{
    /// <summary>Retired pavement entry commands; each only reports that the feature is retired.</summary>
    public sealed class PavementEntryCommands
    {
        [CommandMethod("RDPAVEMENTHIGHWAY", CommandFlags.Modal)]
        public void RunHighway()
        {
            ShowRetiredMessage();
        }

        [CommandMethod("RDPAVEMENTURBAN", CommandFlags.Modal)]
        public void RunUrban()
        {
            ShowRetiredMessage();
        }

        /// <summary>
        /// Both commands share this notice; without an active document nothing is printed.
        /// </summary>
        private static void ShowRetiredMessage()
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document != null)
            {
                document.Editor.WriteMessage("\n本产品已停用路面设计整合，请使用独立路面设计产品。");
            }
        }
    }

    /// <summary>
    /// Expected identity of one payload file: a path relative to Contents with '/' separators, its
    /// byte length, and an uppercase hex SHA-256 that HasExactFileIdentity compares ordinally.
    /// </summary>
    internal sealed class PavementInternalValidationFileIdentity
    {
        internal PavementInternalValidationFileIdentity(
            string relativePath, long length, string sha256)
        {
            RelativePath = relativePath;
            Length = length;
            Sha256 = sha256;
        }

        internal string RelativePath { get; private set; }
        internal long Length { get; private set; }
        internal string Sha256 { get; private set; }
    }

    /// <summary>Resolves the shared package closure and refuses to guess after any validation failure.</summary>
    public sealed class PavementInternalValidationPaths
    {
        /// <summary>
        /// Marker texts are compared byte for byte by HasExactFileBytes against their UTF-8
        /// encoding without BOM. Reformatting the JSON, adding a trailing newline or adding a BOM
        /// makes the file unrecognised.
        /// </summary>
        public const string MarkerFileName = "InternalValidationOnly.json";
        public const string MarkerContent =
            "{\"Flags\":[\"Test-Only\",\"NotSigned\",\"NotReleased\",\"InternalValidationOnly\"],\"SchemaVersion\":1}";
        /// <summary>
        /// The combined marker uses the same MarkerFileName as the legacy one. Its extra flags and
        /// schema 2 mark a package that must also carry exact Native Dock evidence.
        /// </summary>
        public const string CombinedMarkerContent =
            "{\"Flags\":[\"Test-Only\",\"NotSigned\",\"NotReleased\",\"InternalValidationOnly\",\"DualAsphalt\",\"NativeDock2012\"],\"NativeDockPayload\":true,\"SchemaVersion\":2}";
        public const string NativeDockMarkerFileName = "AutoCad2012NativeDock.InternalValidationOnly.json";
        public const string NativeDockMarkerContent =
            "{\"Flags\":[\"Test-Only\",\"NotSigned\",\"NotReleased\",\"InternalValidationOnly\",\"NativeDock2012\"],\"NativeDockPayload\":true,\"SchemaVersion\":1}";
        public const string NativeDockAvailabilityFileName = "AutoCad2012NativeDock.Availability.json";
        public const string NativeDockAvailabilityContent =
            "{\"Arx\":{\"Length\":52224,\"RelativePath\":\"Windows/AutoCAD2012/CadRoadMenu2012.arx\",\"Sha256\":\"290CB95376714CB694FF01822D89C4023554FFC952C8682AAB061482C3D8347E\"},\"Kind\":\"CadRoadAutoCad2012NativeDockAvailability\",\"NativeSourceCommit\":\"96147834b0acafe8766eb8148713e1df84c3957a\",\"NativeSourceTree\":\"52412fcfa2acc2d5458e986ae20fb7f6c81a38da\",\"Registry64SourceCommit\":\"f0f7a655342ada6c38a7017b4bb45553a86f9db0\",\"SchemaVersion\":1}";
        /// <summary>
        /// Expected size and hash of CadRoadMenu2012.arx, used by HasExpectedNativeDockArxIdentity;
        /// the same two values are repeated inside NativeDockAvailabilityContent.
        /// </summary>
        private const long NativeDockArxLength = 52224L;
        private const string NativeDockArxSha256 = "290CB95376714CB694FF01822D89C4023554FFC952C8682AAB061482C3D8347E";
        /// <summary>
        /// The complete Highway closure. HasExactHighwayPayloadIdentity requires the files under
        /// Asphalt/Highway and Examples/Highway to be exactly these twelve paths, and
        /// AllRequiredFilesExist checks that each path exists.
        /// </summary>
        private static readonly PavementInternalValidationFileIdentity[] HighwayPayloadIdentity =
        {
            new PavementInternalValidationFileIdentity("Asphalt/Highway/contracts/project/project_file.schema.json", 3003L, "953753AE2F83FCB13B630526F1EDFB20310991B02C924B924192FEB1AEC6A3AC"),
            new PavementInternalValidationFileIdentity("Asphalt/Highway/contracts/schemas/project_input.schema.json", 35431L, "D46FE338AF0D9AC29A30DE8FC9E5B66E07627879B69FCE4C28DC9E53CCC80626"),
            new PavementInternalValidationFileIdentity("Asphalt/Highway/contracts/schemas/project_output.schema.json", 53238L, "B5A1533DF9FEA1E4BAA96A38B33A5A4E5EBF306D14CF3F91FD8DB250A7AC0E7D"),
            new PavementInternalValidationFileIdentity("Asphalt/Highway/jtg_d50_engine.exe", 735744L, "AB16B05102D9D78391671716C4851BF602D40A5A902309523CE274F5D13BB555"),
            new PavementInternalValidationFileIdentity("Asphalt/Highway/licenses/nlohmann/LICENSE.MIT", 1075L, "62176251AFFDDA17BECE4DDD44271D68019E2448CA721D2C1AF4C650F29C9898"),
            new PavementInternalValidationFileIdentity("Asphalt/Highway/msvcp140.dll", 557648L, "8F141B4454FA78DB34BC1F28C571B4DA0E00CD2C43F7AD0E282F313036826AAE"),
            new PavementInternalValidationFileIdentity("Asphalt/Highway/msvcp140_2.dll", 280176L, "8F481C24983FE695E29DF1BFF55A44072A1C96927322E70844EF5E6A58ECF8D1"),
            new PavementInternalValidationFileIdentity("Asphalt/Highway/payload-sbom.spdx.json", 10155L, "3DD849446C49D00184FD1369030EC3F3DE6E01FB03B3D6C413518872F73802BC"),
            new PavementInternalValidationFileIdentity("Asphalt/Highway/THIRD_PARTY_NOTICES.md", 2093L, "CF0A8AE7AF000C54C623D075E3649CD73CA50CACEE277B379B05DAD18EFFB26E"),
            new PavementInternalValidationFileIdentity("Asphalt/Highway/vcruntime140.dll", 124496L, "0205071C36C17F1EFBD70178C852CB7D49985C484202752B8704B7AC6B184E60"),
            new PavementInternalValidationFileIdentity("Asphalt/Highway/vcruntime140_1.dll", 49744L, "963E45EDD064545962E216C12D68071CED94DC8E11862A18F07F14EB2690A57C"),
            new PavementInternalValidationFileIdentity("Examples/Highway/input.json", 10519L, "924EA32413750174C51510EBC7E61376B52F1DA81B65FCF62737B22439C58A24")
        };

        /// <summary>
        /// Only derives paths from the root and checks nothing on disk; existence is left to
        /// AllRequiredFilesExist. The Urban paths are not part of the hashed closure.
        /// </summary>
        private PavementInternalValidationPaths(string contentsRoot)
        {
            ContentsRoot = contentsRoot;
            string asphalt = Path.Combine(contentsRoot, "Asphalt");
            string highway = Path.Combine(asphalt, "Highway");
            HighwayEnginePath = Path.Combine(highway, "jtg_d50_engine.exe");
            HighwayInputSchemaPath = Path.Combine(
                Path.Combine(Path.Combine(highway, "contracts"), "schemas"),
                "project_input.schema.json");
            HighwayOutputSchemaPath = Path.Combine(
                Path.Combine(Path.Combine(highway, "contracts"), "schemas"),
                "project_output.schema.json");
            HighwayProjectSchemaPath = Path.Combine(
                Path.Combine(Path.Combine(highway, "contracts"), "project"),
                "project_file.schema.json");
            HighwaySampleInputPath = Path.Combine(
                Path.Combine(Path.Combine(contentsRoot, "Examples"), "Highway"),
                "input.json");
            UrbanReleaseDirectory = Path.Combine(asphalt, "Urban");
            UrbanEntryPointPath = Path.Combine(UrbanReleaseDirectory, "城市道路沥青路面结构计算.exe");
            string evidence = Path.Combine(asphalt, "UrbanEvidence");
            UrbanManifestPath = Path.Combine(evidence, "urban-rebuilt-successor-contract.json");
            UrbanLimitationDisclosurePath = Path.Combine(evidence, "KNOWN-LIMITATIONS.md");
            UrbanInventoryPath = Path.Combine(evidence, "urban-internal-validation-inventory.tsv");
        }

        public string ContentsRoot { get; private set; }
        public string HighwayEnginePath { get; private set; }
        public string HighwayInputSchemaPath { get; private set; }
        public string HighwayOutputSchemaPath { get; private set; }
        public string HighwayProjectSchemaPath { get; private set; }
        public string HighwaySampleInputPath { get; private set; }

        public string UrbanReleaseDirectory { get; private set; }
        public string UrbanEntryPointPath { get; private set; }
        public string UrbanManifestPath { get; private set; }
        public string UrbanLimitationDisclosurePath { get; private set; }
        public string UrbanInventoryPath { get; private set; }

        public static bool TryResolve(string assemblyLocation,
            out PavementInternalValidationPaths paths)
        {
            paths = null;
            return false;
        }

        internal static bool TryResolveHistorical(string assemblyLocation,
            out PavementInternalValidationPaths paths)
        {
            // Production pairing of both verifiers: the ARX is hashed against NativeDockArxSha256
            // and the Highway payload against HighwayPayloadIdentity.
            return TryResolve(assemblyLocation, HasExpectedNativeDockArxIdentity,
                HasExpectedHighwayPayloadIdentity, out paths);
        }

        /// <summary>Identity-injected seam; the caller supplies native verification.</summary>
        internal static bool TryResolve(string assemblyLocation, Func<string, bool> nativeArxVerifier,
            out PavementInternalValidationPaths paths)
        {
            return TryResolve(assemblyLocation, nativeArxVerifier, HasExpectedHighwayPayloadIdentity, out paths);
        }

        /// <summary>Identity-injected seam; the caller supplies the expected package identities.</summary>
        internal static bool TryResolve(string assemblyLocation, Func<string, bool> nativeArxVerifier,
            Func<string, bool> highwayPayloadVerifier, out PavementInternalValidationPaths paths)
        {
            paths = null;
            // The argument checks throw before the layout test, so a null verifier fails even when
            // the assembly is not inside a package.
            if (nativeArxVerifier == null) throw new ArgumentNullException("nativeArxVerifier");
            if (highwayPayloadVerifier == null) throw new ArgumentNullException("highwayPayloadVerifier");
            DirectoryInfo contentsRoot;
            // A missing layout or missing marker returns false, meaning there is no validation
            // package. Every later failure throws, so a package that is present but damaged is
            // never treated as an ordinary install.
            if (!TryGetControlledLayout(assemblyLocation, out contentsRoot)) return false;
            string markerPath = Path.Combine(contentsRoot.FullName, MarkerFileName);
            if (!File.Exists(markerPath)) return false;
            // At most one of these can be true because the two constants differ; if neither is
            // true, the marker is unrecognised.
            bool legacy = HasExactFileBytes(markerPath, MarkerContent);
            bool combined = HasExactFileBytes(markerPath, CombinedMarkerContent);
            if (!legacy && !combined) throw new InvalidDataException(
                "The pavement internal-validation marker is invalid.");
            PavementInternalValidationPaths resolved = new PavementInternalValidationPaths(contentsRoot.FullName);
            if (!resolved.AllRequiredFilesExist()) throw new InvalidDataException(
                "The pavement internal-validation payload layout is incomplete.");
            bool highwayIdentityMatches;
            // An exception from the verifier is folded into a mismatch, so it surfaces as the same
            // InvalidDataException.
            try
            {
                highwayIdentityMatches = highwayPayloadVerifier.Invoke(contentsRoot.FullName);
            }
            catch (System.Exception)
            {
                highwayIdentityMatches = false;
            }
            if (!highwayIdentityMatches)
            {
                throw new InvalidDataException(
                    "The frozen Highway internal-validation payload identity is invalid.");
            }
            // Native Dock files are checked after the payload. A combined marker demands both
            // exact native files and a verified ARX, while a legacy marker must see neither native
            // file, so a single stray native file is enough to reject a legacy package.
            bool nativeEvidencePresent = HasNativeEvidenceFiles(contentsRoot.FullName);
            if (combined)
            {
                if (!HasExactNativeEvidence(contentsRoot.FullName, nativeArxVerifier))
                {
                    throw new InvalidDataException(
                        "The combined package Native Dock evidence is incomplete or invalid.");
                }
            }
            else if (nativeEvidencePresent)
            {
                throw new InvalidDataException(
                    "Legacy pavement and Native Dock package evidence are ambiguous.");
            }

            paths = resolved;
            return true;
        }

        /// <summary>Classifies AutoCAD startup evidence without exposing or executing native package code.</summary>
        internal static AutoCad2012InternalPackageState InspectStartupPackage(string assemblyLocation)
        {
            return InspectStartupPackage(assemblyLocation, HasExpectedNativeDockArxIdentity);
        }

        /// <summary>Identity-injected seam; the single-argument InspectStartupPackage supplies native verification.</summary>
        internal static AutoCad2012InternalPackageState InspectStartupPackage(
            string assemblyLocation, Func<string, bool> nativeArxVerifier)
        {
            // Unlike TryResolve, this returns a state instead of throwing and does not hash the
            // Highway payload; it only checks that the required files exist.
            if (nativeArxVerifier == null) throw new ArgumentNullException("nativeArxVerifier");
            DirectoryInfo contentsRoot;
            if (!TryGetControlledLayout(assemblyLocation, out contentsRoot))
            {
                return AutoCad2012InternalPackageState.InvalidOrAmbiguous;
            }
            string root = contentsRoot.FullName;
            string markerPath = Path.Combine(root, MarkerFileName);
            // Legacy evidence means only that the marker file exists; its content is then matched
            // against both the legacy and the combined texts.
            bool legacyEvidencePresent = File.Exists(markerPath);
            bool legacyMarkerExact = legacyEvidencePresent
                && HasExactFileBytes(markerPath, MarkerContent);
            bool combinedMarkerExact = legacyEvidencePresent
                && HasExactFileBytes(markerPath, CombinedMarkerContent);

            if (legacyEvidencePresent && !legacyMarkerExact && !combinedMarkerExact)
            {
                return AutoCad2012InternalPackageState.InvalidOrAmbiguous;
            }
            bool nativeEvidencePresent = HasNativeEvidenceFiles(root);
            bool exactNativeEvidence = nativeEvidencePresent
                && HasExactNativeEvidence(root, nativeArxVerifier);
            if (nativeEvidencePresent && !exactNativeEvidence)
            {
                return AutoCad2012InternalPackageState.InvalidOrAmbiguous;
            }
            // With no marker and no native file this is an ordinary install. Traces: an exact
            // legacy marker with no native files gives LegacyDualAsphaltManagedFallback, and exact
            // native files without a marker give NativeDockOnly. A legacy marker beside exact
            // native files falls through to InvalidOrAmbiguous, as does a combined marker without
            // native files.
            if (!legacyEvidencePresent && !nativeEvidencePresent)
            {
                return AutoCad2012InternalPackageState.OrdinaryGolden;
            }

            // The paths object is built only when a marker exists, so fullLinkedPayload is
            // non-null wherever it is dereferenced.
            PavementInternalValidationPaths fullLinkedPayload = legacyEvidencePresent
                ? new PavementInternalValidationPaths(root) : null;
            if (legacyEvidencePresent && !fullLinkedPayload.AllRequiredFilesExist())
            {
                return AutoCad2012InternalPackageState.InvalidOrAmbiguous;
            }
            if (legacyMarkerExact && !nativeEvidencePresent)
            {
                return AutoCad2012InternalPackageState.LegacyDualAsphaltManagedFallback;
            }
            if (!legacyEvidencePresent && exactNativeEvidence)
            {
                return AutoCad2012InternalPackageState.NativeDockOnly;
            }
            if (combinedMarkerExact && exactNativeEvidence)
            {
                return AutoCad2012InternalPackageState.CombinedNativeDockDualAsphalt;
            }
            return AutoCad2012InternalPackageState.InvalidOrAmbiguous;
        }

        /// <summary>
        /// Accepts only an existing, rooted assembly whose directory chain is
        /// Contents/Windows/AutoCAD20xx; for example,
        /// C:\Pkg\Contents\Windows\AutoCAD2012\plugin.dll yields C:\Pkg\Contents. Names are
        /// compared ordinally, so case must match, and any path exception counts as no layout.
        /// </summary>
        private static bool TryGetControlledLayout(string assemblyLocation,
            out DirectoryInfo contentsDirectory)
        {
            contentsDirectory = null;
            if (string.IsNullOrEmpty(assemblyLocation) || !Path.IsPathRooted(assemblyLocation)) return false;
            try
            {
                string fullAssemblyPath = Path.GetFullPath(assemblyLocation);
                if (!File.Exists(fullAssemblyPath)) return false;
                string directory = Path.GetDirectoryName(fullAssemblyPath);
                if (string.IsNullOrEmpty(directory)) return false;
                DirectoryInfo yearDirectory = new DirectoryInfo(directory);
                DirectoryInfo windows = yearDirectory.Parent;
                DirectoryInfo contents = windows == null ? null : windows.Parent;
                if (windows == null || contents == null
                    || !string.Equals(windows.Name, "Windows", StringComparison.Ordinal)
                    || !string.Equals(contents.Name, "Contents", StringComparison.Ordinal)
                    || !IsExactYearDirectory(yearDirectory.Name))
                {
                    return false;
                }
                contentsDirectory = contents;
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        private static bool IsExactYearDirectory(string name)
        {
            // The name must be eleven characters and start with AutoCAD20, and the text after
            // AutoCAD parses as the year. AutoCAD2015 passes, AutoCAD2021 falls outside 2010 to
            // 2020, and AutoCAD201 fails the length test.
            if (name == null || name.Length != "AutoCAD2012".Length
                || !name.StartsWith("AutoCAD20", StringComparison.Ordinal)) return false;
            int year;
            return int.TryParse(name.Substring("AutoCAD".Length), out year)
                && year >= 2010 && year <= 2020;
        }

        private static bool HasNativeEvidenceFiles(string contentsRoot)
        {
            // Either native file alone counts as evidence, so a lone file later fails the exact
            // check instead of being ignored.
            return File.Exists(Path.Combine(contentsRoot, NativeDockMarkerFileName))
                || File.Exists(Path.Combine(contentsRoot, NativeDockAvailabilityFileName));
        }

        private static bool HasExactNativeEvidence(string contentsRoot,
            Func<string, bool> nativeArxVerifier)
        {
            if (nativeArxVerifier == null) return false;
            string nativeMarker = Path.Combine(contentsRoot, NativeDockMarkerFileName);
            string availability = Path.Combine(contentsRoot, NativeDockAvailabilityFileName);
            // The ARX path is fixed to the AutoCAD2012 folder, whichever year directory holds the
            // assembly.
            string nativeArx = Path.Combine(Path.Combine(Path.Combine(
                contentsRoot, "Windows"), "AutoCAD2012"), "CadRoadMenu2012.arx");
            if (!HasExactFileBytes(nativeMarker, NativeDockMarkerContent)
                || !HasExactFileBytes(availability, NativeDockAvailabilityContent)
                || !File.Exists(nativeArx)) return false;
            // Exceptions from the verifier count as failed evidence.
            try { return nativeArxVerifier(nativeArx); }
            catch (System.Exception) { return false; }
        }

        private static bool HasExpectedNativeDockArxIdentity(string arxPath)
        {
            return HasExactFileIdentity(arxPath, NativeDockArxLength, NativeDockArxSha256);
        }

        private static bool HasExpectedHighwayPayloadIdentity(string contentsRoot)
        {
            return HasExactHighwayPayloadIdentity(contentsRoot, HighwayPayloadIdentity);
        }

        internal static bool HasExactHighwayPayloadIdentity(
            string contentsRoot, PavementInternalValidationFileIdentity[] expectedIdentity)
        {
            // The expected list is validated first. A null entry, a path starting with '/', any
            // '..', a negative length, an empty hash or a duplicate path makes the whole check
            // false.
            if (string.IsNullOrEmpty(contentsRoot) || expectedIdentity == null) return false;
            try
            {
                // Trailing separators are trimmed so that root plus one separator prefixes every
                // collected file, and Substring(root.Length + 1) yields a clean relative path.
                string root = Path.GetFullPath(contentsRoot).TrimEnd(
                    Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!Directory.Exists(root) || IsReparsePoint(root)) return false;
                var expectedByPath = new Dictionary<string, PavementInternalValidationFileIdentity>(
                    StringComparer.Ordinal);
                foreach (PavementInternalValidationFileIdentity entry in expectedIdentity)
                {
                    if (entry == null || string.IsNullOrEmpty(entry.RelativePath)
                        || entry.RelativePath.StartsWith("/", StringComparison.Ordinal)
                        || entry.RelativePath.IndexOf("..", StringComparison.Ordinal) >= 0
                        || entry.Length < 0L || string.IsNullOrEmpty(entry.Sha256)
                        || expectedByPath.ContainsKey(entry.RelativePath)) return false;
                    expectedByPath.Add(entry.RelativePath, entry);
                }
                var actualPaths = new List<string>();
                string asphaltDirectory = Path.Combine(root, "Asphalt");
                string examplesDirectory = Path.Combine(root, "Examples");
                string highwayDirectory = Path.Combine(asphaltDirectory, "Highway");
                string highwayExamplesDirectory = Path.Combine(examplesDirectory, "Highway");
                if (!Directory.Exists(asphaltDirectory) || IsReparsePoint(asphaltDirectory)
                    || !Directory.Exists(examplesDirectory) || IsReparsePoint(examplesDirectory))
                {
                    return false;
                }
                // Only the two Highway directories are enumerated, so other content such as the
                // Urban files lies outside the closure. An extra or missing file changes the count
                // and fails here.
                if (!TryCollectClosureFiles(root, highwayDirectory, actualPaths)
                    || !TryCollectClosureFiles(root, highwayExamplesDirectory, actualPaths)
                    || actualPaths.Count != expectedByPath.Count)
                {
                    return false;
                }
                // seenPaths rejects a path reported twice, and each path must be expected and
                // match its length and hash. Together with the equal counts, this makes the actual
                // set equal the expected set.
                var seenPaths = new HashSet<string>(StringComparer.Ordinal);
                foreach (string relativePath in actualPaths)
                {
                    PavementInternalValidationFileIdentity expected;
                    if (!seenPaths.Add(relativePath) || !expectedByPath.TryGetValue(relativePath, out expected)
                        || !HasExactFileIdentity(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)),
                            expected.Length, expected.Sha256))
                    {
                        return false;
                    }
                }
                return seenPaths.Count == expectedByPath.Count;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Recurses depth-first, rejecting any reparse-point directory or file and any file whose
        /// full path leaves the root. For example, with root C:\Pkg\Contents, the file
        /// C:\Pkg\Contents\Asphalt\Highway\msvcp140.dll is recorded as
        /// Asphalt/Highway/msvcp140.dll.
        /// </summary>
        private static bool TryCollectClosureFiles(
            string contentsRoot, string directory, ICollection<string> relativeFiles)
        {
            if (!Directory.Exists(directory) || IsReparsePoint(directory)) return false;
            foreach (string childDirectory in Directory.GetDirectories(directory))
            {
                if (!TryCollectClosureFiles(contentsRoot, childDirectory, relativeFiles)) return false;
            }
            foreach (string file in Directory.GetFiles(directory))
            {
                if (IsReparsePoint(file)) return false;
                string fullFile = Path.GetFullPath(file);
                if (!fullFile.StartsWith(contentsRoot + Path.DirectorySeparatorChar,
                        StringComparison.Ordinal)) return false;
                relativeFiles.Add(fullFile.Substring(contentsRoot.Length + 1)
                    .Replace('\\', '/'));
            }
            return true;
        }

        private static bool IsReparsePoint(string path)
        {
            // File.GetAttributes throws for a missing path; every caller tests existence first or
            // catches the exception.
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }

        private static bool HasExactFileIdentity(string path,
            long expectedLength, string expectedSha256)
        {
            try
            {
                // The cheap length comparison runs before hashing. The digest is rendered as
                // uppercase hex with X2 and compared ordinally, so a lowercase expected hash never
                // matches.
                if (!File.Exists(path) || IsReparsePoint(path)
                    || new FileInfo(path).Length != expectedLength) return false;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read))
                using (SHA256 hash = SHA256.Create())
                {
                    byte[] digest = hash.ComputeHash(stream);
                    var builder = new StringBuilder(digest.Length * 2);
                    for (int i = 0; i < digest.Length; i++) builder.Append(digest[i].ToString("X2"));
                    return string.Equals(builder.ToString(), expectedSha256, StringComparison.Ordinal);
                }
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        private static bool HasExactFileBytes(string path, string expectedText)
        {
            try
            {
                // Compares raw bytes against the UTF-8 encoding without BOM; any read error counts
                // as a mismatch.
                if (!File.Exists(path)) return false;
                byte[] actual = File.ReadAllBytes(path);
                byte[] expected = new UTF8Encoding(false).GetBytes(expectedText);
                if (actual.Length != expected.Length) return false;
                for (int i = 0; i < actual.Length; i++)
                {
                    if (actual[i] != expected[i]) return false;
                }
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        private bool AllRequiredFilesExist()
        {
            // Checks existence only, for every HighwayPayloadIdentity path plus the Urban
            // directory and its four files; content identity is left to the verifiers.
            foreach (PavementInternalValidationFileIdentity entry in HighwayPayloadIdentity)
            {
                if (!File.Exists(Path.Combine(ContentsRoot,
                        entry.RelativePath.Replace('/', Path.DirectorySeparatorChar))))
                {
                    return false;
                }
            }
            return Directory.Exists(UrbanReleaseDirectory)
                && File.Exists(UrbanEntryPointPath)
                && File.Exists(UrbanManifestPath)
                && File.Exists(UrbanLimitationDisclosurePath)
                && File.Exists(UrbanInventoryPath);
        }
    }
}
