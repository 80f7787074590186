/*
 * Holds the outcomes of the preflight and file-write steps of the WID/STA pair flow, plus the
 * file-system calls that flow runs through. Both result classes are built only inside this
 * assembly, because their constructors are internal, and they are read-only to callers. Null
 * strings are stored as empty text. The nested analysis or transform may be null.
 */
using System;
using System.Collections.Generic;

namespace CadRoadReferenceCenterline.Algorithms
{
    public sealed class WeidiPassingBayFilePreflightResult
    {
        internal WeidiPassingBayFilePreflightResult(
            bool success,
            string diagnostic,
            string sourcePath,
            string sourceFingerprint,
            WeidiWidthVariationAnalysisResult analysis)
        {
            Success = success;
            // Diagnostic, SourcePath and SourceFingerprint never hold null after construction, so
            // callers need no null checks on them; Analysis alone may stay null.
            Diagnostic = diagnostic ?? string.Empty;
            SourcePath = sourcePath ?? string.Empty;
            SourceFingerprint = sourceFingerprint ?? string.Empty;
            Analysis = analysis;
        }

        public bool Success { get; private set; }
        public string Diagnostic { get; private set; }
        public string SourcePath { get; private set; }
        public string SourceFingerprint { get; private set; }
        public WeidiWidthVariationAnalysisResult Analysis { get; private set; }
        /// <summary>
        /// Without an analysis, each read returns a new empty array, so callers never see null.
        /// Arrays are fixed-size, so adding to that list throws NotSupportedException. Otherwise
        /// the analysis's own warning list is returned.
        /// </summary>
        public IList<WeidiWidthVariationWarning> Warnings => Analysis == null
            ? (IList<WeidiWidthVariationWarning>)new WeidiWidthVariationWarning[0]
            : Analysis.Warnings;
    }

    public sealed class WeidiPassingBayFileResult
    {
        internal WeidiPassingBayFileResult(
            bool success,
            string diagnostic,
            string sourcePath,
            string backupPath,
            WeidiPassingBayTransformResult transform)
        {
            Success = success;
            Diagnostic = diagnostic ?? string.Empty;
            SourcePath = sourcePath ?? string.Empty;
            BackupPath = backupPath ?? string.Empty;
            // Transform is stored as given and may be null; unlike Warnings on the preflight
            // result, nothing supplies an empty fallback.
            Transform = transform;
        }

        public bool Success { get; private set; }
        public string Diagnostic { get; private set; }
        public string SourcePath { get; private set; }
        public string BackupPath { get; private set; }
        public WeidiPassingBayTransformResult Transform { get; private set; }
    }

    /// <summary>File system calls of the WID/STA pair flow.</summary>
    internal interface IWeidiPassingBayFileOperations
    {
        DateTime Now { get; }
        string GetFullPath(string path);
        bool Exists(string path);
        byte[] ReadAllBytes(string path);
        void WriteNewAndFlush(string path, byte[] bytes);
        void Replace(string temporaryPath, string sourcePath, byte[] originalBytes);
        void Restore(string sourcePath, byte[] originalBytes);
        void Delete(string path);
    }
}
