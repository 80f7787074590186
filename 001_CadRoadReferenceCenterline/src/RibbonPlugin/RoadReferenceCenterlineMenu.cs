/*
 * Removes, on load, the classic menus and toolbar that earlier releases created, reaching the
 * host's COM application object by late-bound reflection and appending each outcome to a per-user
 * Menu.log. Initialize walks from the application to its menu bar and its first menu group. It
 * then hands those COM objects to the synchronizer and toolbar cleanup helpers, passing each of
 * them AppendMenuLog as its log sink. Any exception on the way is written to the log instead of
 * being thrown, so Initialize itself does not throw.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace CadRoadReferenceCenterline.Plugin
{
    /// <summary>
    /// Removes the exact classic menus and toolbar that earlier versions created through
    /// COM; the current classic menu is the CADROAD2 partial CUI (PartialCuiMenuLifecycle).
    /// Its log, Menu.log, is shared with ClassicCommandDispatchMonitor.
    /// </summary>
    internal static class RoadReferenceCenterlineMenu
    {
        private const string LegacyRootMenuName = "CAD整合插件 2.0";

        internal static void Initialize()
        {
            try
            {
                object application = AcAp.AcadApplication;
                object menuBar = GetProperty(application, "MenuBar");
                // The group at index 0 supplies both the Menus collection searched here and the
                // Toolbars collection cleaned below.
                object mainGroup = GetItem(GetProperty(application, "MenuGroups"), 0);
                object menus = GetProperty(mainGroup, "Menus");
                // The single-root legacy menu is removed first, then the per-group top-level
                // menus; both calls work on the same menu bar and menus collection.
                ClassicMenuSynchronizer.TryRemoveExactOwned(menuBar, menus, LegacyRootMenuName,
                    PluginMenuDefinition.LegacySingleRootClassicGroups, AppendMenuLog);
                ClassicMenuSynchronizer.TryRemoveExactOwnedTopLevelMenus(menuBar, menus,
                    PluginMenuDefinition.Groups, AppendMenuLog);
                LegacyOwnedToolbarCleanup.TryRemove(GetProperty(mainGroup, "Toolbars"), AppendMenuLog);
                AppendMenuLog("Legacy classic menu cleanup finished.");
            }
            catch (Exception exception)
            {
                AppendMenuLog("Legacy classic menu cleanup failed: " + exception);
            }
        }

        internal static void Terminate()
        {
            AppendMenuLog("Classic menu host terminated.");
        }

        internal static void AppendMenuLog(string message)
        {
            try
            {
                string directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "CadRoadReferenceCenterline");
                Directory.CreateDirectory(directory);
                // The timestamp uses the invariant culture and includes milliseconds, so entries
                // read the same on any locale and close events keep their order.
                File.AppendAllText(
                    Path.Combine(directory, "Menu.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) +
                    " " + message + Environment.NewLine);
            }
            catch
            {
                // Logging must never break document editing.
            }
        }

        private static object GetProperty(object target, string name)
        {
            if (target == null) { throw new ArgumentNullException("target"); }
            // A null target throws here, so a missing COM object ends in the logged catch of
            // Initialize instead of failing inside InvokeMember.
            return target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, null);
        }

        private static object GetItem(object target, int index)
        {
            try
            {
                // Some COM collections expose Item as a method and others as an indexed property;
                // the method form is tried first, and the property form is used only when binding
                // raises MissingMethodException.
                return target.GetType().InvokeMember("Item", BindingFlags.InvokeMethod,
                    null, target, new object[] { index });
            }
            catch (MissingMethodException)
            {
                return target.GetType().InvokeMember("Item", BindingFlags.GetProperty,
                    null, target, new object[] { index });
            }
        }
    }
}
