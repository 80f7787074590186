/*
 * Finds the full path of the main customization file named by MENUNAME. The name is used directly
 * if it is an existing file. Otherwise each candidate from BuildCandidates is passed to the
 * caller's findFile lookup, and the first result that exists is returned as an absolute path. An
 * unresolved name throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CadRoadReferenceCenterline.Plugin
{
    internal static class MainCuiPathResolver
    {
        internal static string Resolve(string menuName, Func<string, string> findFile)
        {
            if (string.IsNullOrEmpty(menuName))
            {
                throw new InvalidOperationException("MENUNAME is empty.");
            }
            string direct = TryExisting(menuName);
            if (direct != null)
            {
                return direct;
            }
            if (findFile == null)
            {
                throw new InvalidOperationException("MENUNAME does not resolve to a readable main CUIx.");
            }
            foreach (string candidate in BuildCandidates(menuName))
            {
                string resolved;
                try
                {
                    // A lookup that throws moves on to the next candidate.
                    resolved = findFile(candidate);
                }
                catch
                {
                    continue;
                }
                string checkedPath = TryExisting(resolved);
                if (checkedPath != null)
                {
                    return checkedPath;
                }
            }
            throw new InvalidOperationException("MENUNAME does not resolve to a readable main CUIx.");
        }

        /// <summary>
        /// Example: "acad" yields "acad" then "acad.cuix"; "acad.cui" yields "acad.cui" then
        /// "acad.cuix"; any other extension yields only the name itself.
        /// </summary>
        private static IEnumerable<string> BuildCandidates(string menuName)
        {
            yield return menuName;
            string extension = Path.GetExtension(menuName);
            if (string.IsNullOrEmpty(extension))
            {
                yield return menuName + ".cuix";
                yield break;
            }
            if (extension.Equals(".cui", StringComparison.OrdinalIgnoreCase))
            {
                yield return Path.ChangeExtension(menuName, ".cuix");
            }
        }

        private static string TryExisting(string path)
        {
            // Null for an empty or nonexistent path, so empty lookup results fall through to the
            // next candidate.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }
            return Path.GetFullPath(path);
        }
    }
}
