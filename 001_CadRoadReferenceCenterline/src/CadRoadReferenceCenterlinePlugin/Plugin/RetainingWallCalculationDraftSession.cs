/*
 * Keeps a working copy of the engineering draft for each of the two wall types, "Gravity" and
 * "Balanced", loaded from the plugin settings when the session is built. Reads return a clone or a
 * snapshot rather than the cached instance. ReplaceDraft changes only the session's copy.
 * SaveDraft validates the draft, persists a serialized copy of the whole settings and only then
 * updates the live settings and the cache. Wall-type names match case-insensitively and any other
 * name throws ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using CadRoadReferenceCenterline.CoreSettings;
using CadRoadReferenceCenterline.RetainingWall;

namespace CadRoadReferenceCenterline.Plugin
{
    internal sealed class RetainingWallCalculationDraftSession
    {
        private readonly PluginSettings _settings;
        private readonly IDictionary<string, RetainingWallEngineeringDraftSettings> _drafts;
        private readonly Action<PluginSettings> _persist;

        internal RetainingWallCalculationDraftSession(
            PluginSettings settings,
            Action<PluginSettings> persist)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _persist = persist ?? throw new ArgumentNullException(nameof(persist));
            // Only these two keys are ever present, so RequireDraft rejects every other wall type
            // even though the comparer alone would accept any casing of them.
            _drafts = new Dictionary<string, RetainingWallEngineeringDraftSettings>(StringComparer.OrdinalIgnoreCase)
            {
                { "Gravity", settings.GetWallEngineeringDraft("Gravity") },
                { "Balanced", settings.GetWallEngineeringDraft("Balanced") }
            };
        }

        internal RetainingWallEngineeringDraftSettings GetDraft(string wallType)
        {
            return RequireDraft(wallType).Clone();
        }

        internal WallEngineeringDraftSnapshot GetSnapshot(string wallType)
        {
            return RequireDraft(wallType).CreateSnapshot();
        }

        internal void ReplaceDraft(string wallType, RetainingWallEngineeringDraftSettings draft)
        {
            RetainingWallEngineeringDraftSettings value = draft ?? throw new ArgumentNullException(nameof(draft));
            // A clone of the argument, not the caller's instance, is validated and stored in the
            // session.
            value = value.Clone();
            value.Validate();
            // Updates the session cache only; neither the settings object nor the persist callback
            // is touched, so the change is lost unless SaveDraft follows.
            _drafts[NormalizeWallType(wallType)] = value;
        }

        internal void SaveDraft(string wallType, RetainingWallEngineeringDraftSettings draft)
        {
            string normalized = NormalizeWallType(wallType);
            RetainingWallEngineeringDraftSettings value = draft ?? throw new ArgumentNullException(nameof(draft));
            value = value.Clone();
            value.Validate();

            // The settings copy goes to _persist first; if it throws, neither _settings nor
            // _drafts has changed yet, so the session still matches what was last saved.
            PluginSettings settingsCopy = CloneSettings(_settings);
            settingsCopy.SetWallEngineeringDraft(normalized, value);
            _persist(settingsCopy);

            _settings.SetWallEngineeringDraft(normalized, value);
            // The cache gets its own clone, distinct from the instance just handed to _settings.
            _drafts[normalized] = value.Clone();
        }

        private RetainingWallEngineeringDraftSettings RequireDraft(string wallType)
        {
            RetainingWallEngineeringDraftSettings draft;
            if (!_drafts.TryGetValue(NormalizeWallType(wallType), out draft))
            {
                throw new ArgumentException("Unsupported retaining-wall type.", nameof(wallType));
            }

            return draft;
        }

        /// <summary>
        /// Maps any casing to the canonical key, for example "gravity" becomes "Gravity"; null
        /// matches neither name and throws.
        /// </summary>
        private static string NormalizeWallType(string wallType)
        {
            if (string.Equals(wallType, "Gravity", StringComparison.OrdinalIgnoreCase))
            {
                return "Gravity";
            }

            if (string.Equals(wallType, "Balanced", StringComparison.OrdinalIgnoreCase))
            {
                return "Balanced";
            }

            throw new ArgumentException("Unsupported retaining-wall type.", nameof(wallType));
        }

        private static PluginSettings CloneSettings(PluginSettings source)
        {
            // Deep-copies the settings graph by writing it to JSON and reading it back.
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(PluginSettings));
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, source);
                // Rewinds the stream so ReadObject starts at the written data.
                stream.Position = 0L;

                PluginSettings clone = serializer.ReadObject(stream) as PluginSettings;
                if (clone == null)
                {
                    throw new InvalidOperationException("The settings graph could not be cloned.");
                }

                // The copy is normalized before SaveDraft sets the new draft on it.
                clone.Normalize();
                return clone;
            }
        }
    }
}
