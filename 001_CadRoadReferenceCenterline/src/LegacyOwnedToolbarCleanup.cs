/*
 * Removes a legacy toolbar from a collection that is reached only through late-bound reflection. A
 * toolbar is deleted only when both its name and its button macros match an exact owned layout.
 * TryRemove walks the collection, MatchesExactOwned compares the buttons in order with the owned
 * command list, and ParseCommand reduces each macro to its command word. Any doubt stops the pass
 * and keeps the toolbar.
 */
using System;
using System.Reflection;

namespace CadRoadReferenceCenterline.Plugin
{
    internal static class LegacyOwnedToolbarCleanup
    {
        /// <summary>
        /// Compared case-insensitively with each toolbar's Name; toolbars with other names are
        /// skipped.
        /// </summary>
        private const string OwnedName = "CAD整合插件 2.0";
        /// <summary>
        /// Expected buttons in order; a toolbar matches only with exactly this many buttons, each
        /// running the command at the same position.
        /// </summary>
        private static readonly string[] OwnedCommands = new[]
        {
            "RDCENTERLINE",
            "RDMERGECURVES",
            "RDLAYERALLON",
            "RDWALL",
            "RDBATCHPLOT",
            "RDSHORTCUT"
        };

        /// <summary>
        /// Returns true for a null collection, when no same-name toolbar exists, or when each one
        /// found was deleted. Returns false at the first toolbar that cannot be inspected or does
        /// not match, and toolbars not yet visited are left alone.
        /// </summary>
        internal static bool TryRemove(object toolbars, Action<string> log)
        {
            if (toolbars == null)
            {
                return true;
            }
            // Walks from the last index down so deleting an item does not shift the indexes still
            // to be visited.
            for (int i = GetCount(toolbars) - 1; i >= 0; i--)
            {
                object toolbar;
                try
                {
                    toolbar = GetItem(toolbars, i);
                    if (!string.Equals(GetProperty(toolbar, "Name") as string, OwnedName,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }
                catch (Exception exception)
                {
                    SafeLog(log, "Legacy toolbar inspection failed; it was preserved: " + exception.Message);
                    return false;
                }
                if (!MatchesExactOwned(toolbar))
                {
                    SafeLog(log, "Same-name toolbar is customized or not owned; it was preserved.");
                    return false;
                }
                Invoke(toolbar, "Delete");
                SafeLog(log, "Removed the exact owned legacy toolbar; no toolbar was created.");
            }
            return true;
        }

        /// <summary>
        /// Any reflection failure while reading buttons counts as a mismatch, so the toolbar is
        /// preserved.
        /// </summary>
        private static bool MatchesExactOwned(object toolbar)
        {
            try
            {
                if (GetCount(toolbar) != OwnedCommands.Length)
                {
                    return false;
                }
                for (int i = 0; i < OwnedCommands.Length; i++)
                {
                    if (!string.Equals(ParseCommand(Convert.ToString(GetProperty(
                        GetItem(toolbar, i), "Macro"))), OwnedCommands[i],
                        StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Trims the macro, strips leading Ctrl+C characters and ^C pairs, and cuts at the first
        /// space, line break or semicolon. Example: "^C^CRDWALL;" becomes "RDWALL;" after both
        /// pairs are stripped, then "RDWALL".
        /// </summary>
        private static string ParseCommand(string macro)
        {
            string value = (macro ?? string.Empty).Trim();
            while (value.Length > 0 && value[0] == '\u0003')
            {
                value = value.Substring(1);
            }
            while (value.StartsWith("^C", StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring(2);
            }
            int end = value.IndexOfAny(new[] { ' ', '\r', '\n', ';' });
            return (end < 0 ? value : value.Substring(0, end)).Trim();
        }

        private static int GetCount(object target)
        {
            return Convert.ToInt32(GetProperty(target, "Count"));
        }

        private static object GetProperty(object target, string name)
        {
            return target.GetType().InvokeMember(name, BindingFlags.GetProperty, null,
                target, null);
        }

        /// <summary>
        /// Tries Item as a method first and falls back to an indexed property when the type has no
        /// such method.
        /// </summary>
        private static object GetItem(object target, int index)
        {
            try
            {
                return target.GetType().InvokeMember("Item", BindingFlags.InvokeMethod,
                    null, target, new object[] { index });
            }
            catch (MissingMethodException)
            {
                return target.GetType().InvokeMember("Item", BindingFlags.GetProperty,
                    null, target, new object[] { index });
            }
        }

        private static void Invoke(object target, string name)
        {
            target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null,
                target, null);
        }

        private static void SafeLog(Action<string> log, string value)
        {
            if (log != null)
            {
                log(value);
            }
        }
    }
}
