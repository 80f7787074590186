/*
 * Adds a ribbon tab and its command buttons on the first Idle event at which the ribbon exists. A
 * clicked button hands its command string to RibbonCommandHandler, which queues it on the active
 * document. While the tab is active, the ribbon's panel-bar height is raised to fit the tallest
 * panel. Once a ribbon has been tracked, its captured original height settings are put back
 * whenever a different ribbon is tracked or Terminate runs. All of this state lives in static
 * fields, so Initialize must come before any creation, and Terminate resets the fields so that
 * Initialize works again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using CadRoadReferenceCenterline.CoreSettings;
using Exception = System.Exception;
namespace CadRoadReferenceCenterline.Plugin
{
    public sealed class RoadReferenceCenterlineMenuCommand
    {
        [CommandMethod("RDCABOUT", CommandFlags.Modal)]
        public void ShowAbout()
        {
            using (AboutDialog dialog = new AboutDialog()) dialog.ShowDialog();
        }
    }

    internal static class RoadReferenceCenterlineRibbon
    {
        /// <summary>
        /// Used as both Id and Name. FindTab matches it case-insensitively so an existing tab is
        /// reused instead of added twice.
        /// </summary>
        private const string TabId = "CadRoadReferenceCenterline.RibbonTab";
        private const double CompactRowHeight = 28;
        private const double CompactPanelBarHeight = 32;
        /// <summary>
        /// Initialize does nothing again until Terminate clears this flag. Only the first call's
        /// activate choice is used.
        /// </summary>
        private static bool _initialized;
        private static bool _created;
        /// <summary>
        /// Never reset, not even by Terminate, so at most one creation failure is written per
        /// process.
        /// </summary>
        private static bool _failureLogged;
        private static bool _activateTabOnCreate;
        private static RibbonControl _trackedRibbon;
        private static double _originalPanelBarMinHeight;
        /// <summary>
        /// Held as object because the property may not exist on the runtime type. Null then means
        /// "nothing to restore".
        /// </summary>
        private static object _originalLockRibbonHeight;
        private static bool _heightHandlerAttached;
        internal static void Initialize(bool activateTabOnCreate)
        {
            if (_initialized) return;
            _activateTabOnCreate = activateTabOnCreate;
            _initialized = true;
            Application.Idle += OnIdle;
        }
        internal static void Terminate()
        {
            Application.Idle -= OnIdle;
            RestoreRibbonHeight();
            // Clearing these lets a later Initialize rebuild the ribbon from scratch.
            _initialized = false; _created = false; _activateTabOnCreate = false;
        }
        private static void OnIdle(object sender, EventArgs args)
        {
            // Idle can fire after success but before the handler is removed, so a guard unhooks it
            // here.
            if (_created) { Application.Idle -= OnIdle; return; }
            try { _created = CreateRibbon(); }
            catch (Exception ex) { LogFailure(ex); }
            if (_created) Application.Idle -= OnIdle;
        }
        private static bool CreateRibbon()
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            // The ribbon may not exist yet early in startup. Returning false makes OnIdle try
            // again.
            if (ribbon == null) return false;
            RibbonTab tab = FindTab(ribbon);
            if (tab == null)
            {
                tab = new RibbonTab { Id = TabId, Name = TabId, Title = PluginMenuDefinition.RibbonTabTitle, IsVisible = true };
                ribbon.Tabs.Add(tab);
            }
            // Panels are rebuilt from PluginMenuDefinition each time, so running this again does
            // not add duplicates.
            tab.Panels.Clear();
            foreach (PluginMenuGroupDefinition group in PluginMenuDefinition.Groups) tab.Panels.Add(CreatePanel(group));
            tab.IsVisible = true;
            if (_activateTabOnCreate) tab.IsActive = true;
            ConfigureCompactHeight(ribbon);
            return true;
        }
        private static RibbonTab FindTab(RibbonControl ribbon)
        {
            foreach (RibbonTab existing in ribbon.Tabs)
                if (string.Equals(existing.Id, TabId, StringComparison.OrdinalIgnoreCase)) return existing;
            return null;
        }
        private static RibbonPanel CreatePanel(PluginMenuGroupDefinition group)
        {
            // The row panel height is the row count times 28, so 3 rows give 84.
            int rowCount = PluginMenuDefinition.GetRibbonRowCount(group);
            RibbonRowPanel row = new RibbonRowPanel
            {
                Height = CompactRowHeight * rowCount,
                MaxHeight = CompactRowHeight * rowCount
            };
            int currentRow = 0;
            foreach (PluginMenuItemDefinition item in group.Items)
            {
                // Items must arrive grouped by RibbonRow. Each change of row value inserts a
                // break. A first item on a row other than 0 also gets a leading break.
                if (item.RibbonRow != currentRow)
                {
                    row.Items.Add(new RibbonRowBreak());
                    currentRow = item.RibbonRow;
                }
                // The trailing space ends the command input when the string is later queued with
                // SendStringToExecute.
                row.Items.Add(CreateButton(item.RibbonText, item.Command + " ", item.ToolTip));
            }
            RibbonPanelSource source = new RibbonPanelSource { Title = group.Title };
            source.Items.Add(row);
            return new RibbonPanel { Source = source, IsEnabled = true, IsVisible = true };
        }
        private static RibbonButton CreateButton(string text, string command, string toolTip)
        {
            // The Id and Name use the trimmed name. CommandParameter keeps the trailing space for
            // execution.
            string commandName = command.Trim();
            return new RibbonButton
            {
                Id = "CadRoadReferenceCenterline." + commandName,
                Name = commandName,
                Text = text,
                ShowText = true,
                ShowImage = false,
                IsEnabled = true,
                IsVisible = true,
                CommandParameter = command,
                CommandHandler = new RibbonCommandHandler(),
                Size = RibbonItemSize.Standard,
                Height = CompactRowHeight,
                MaxHeight = CompactRowHeight,
                ToolTip = toolTip
            };
        }
        private static void ConfigureCompactHeight(RibbonControl ribbon)
        {
            // Original heights are captured only for a new ribbon instance. Any earlier ribbon is
            // restored first, so values already changed by this code are never saved as originals.
            if (!object.ReferenceEquals(_trackedRibbon, ribbon))
            {
                RestoreRibbonHeight();
                _trackedRibbon = ribbon;
                _originalPanelBarMinHeight = ribbon.PanelBarMinHeight;
                _originalLockRibbonHeight = GetOptionalProperty(ribbon, "LockRibbonHeight");
            }
            if (!_heightHandlerAttached)
            {
                // Attached only once per tracked ribbon. RestoreRibbonHeight clears the flag when
                // it detaches.
                ribbon.PropertyChanged += OnRibbonPropertyChanged;
                _heightHandlerAttached = true;
            }
            ApplyHeightForActiveTab(ribbon);
        }
        private static void OnRibbonPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            RibbonControl ribbon = sender as RibbonControl;
            // A missing or empty property name is treated as a possible tab change, so the height
            // is applied again.
            if (ribbon != null && (args == null || String.IsNullOrEmpty(args.PropertyName) ||
                args.PropertyName == "ActiveTab"))
                ApplyHeightForActiveTab(ribbon);
        }
        private static void ApplyHeightForActiveTab(RibbonControl ribbon)
        {
            bool active = ribbon.ActiveTab != null &&
                String.Equals(ribbon.ActiveTab.Id, TabId, StringComparison.OrdinalIgnoreCase);
            // The height lock is lifted only while this tab is active. Otherwise the captured
            // value is restored, and nothing happens if that value was null.
            TrySetOptionalProperty(ribbon, "LockRibbonHeight",
                active ? (object)false : _originalLockRibbonHeight);
            // With a tallest panel of 3 rows this gives 32 + 2×28 = 88. Other tabs get the
            // captured original minimum back.
            ribbon.PanelBarMinHeight = active
                ? CompactPanelBarHeight + (PluginMenuDefinition.GetMaximumRibbonRowCount() - 1) * CompactRowHeight
                : _originalPanelBarMinHeight;
            ribbon.InvalidateMeasure();
            ribbon.UpdateLayout();
        }
        private static void RestoreRibbonHeight()
        {
            if (_trackedRibbon == null) return;
            try
            {
                // Errors while restoring are swallowed. The finally block still clears the
                // tracking fields so a later ConfigureCompactHeight captures originals afresh.
                if (_heightHandlerAttached) _trackedRibbon.PropertyChanged -= OnRibbonPropertyChanged;
                TrySetOptionalProperty(_trackedRibbon, "LockRibbonHeight", _originalLockRibbonHeight);
                _trackedRibbon.PanelBarMinHeight = _originalPanelBarMinHeight;
                _trackedRibbon.InvalidateMeasure();
                _trackedRibbon.UpdateLayout();
            }
            catch (Exception) { }
            finally
            {
                _trackedRibbon = null; _originalLockRibbonHeight = null; _heightHandlerAttached = false;
            }
        }
        private static void LogFailure(Exception exception)
        {
            if (_failureLogged) return;
            _failureLogged = true;
            try
            {
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "CadRoadReferenceCenterline");
                if (!Directory.Exists(root)) Directory.CreateDirectory(root);
                // The entry is appended to a log under the user's roaming application-data folder,
                // with a sortable timestamp, the full exception text and a blank line after it.
                File.AppendAllText(Path.Combine(root, "Ribbon.log"), DateTime.Now.ToString("s") +
                    " Ribbon initialization failed:" + Environment.NewLine + exception + Environment.NewLine + Environment.NewLine);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Unlike LogFailure, this logs on every call. Any I/O error is ignored so that a click
        /// never fails because of logging.
        /// </summary>
        internal static void LogCommandDispatch(string message)
        {
            try
            {
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "CadRoadReferenceCenterline");
                if (!Directory.Exists(root)) Directory.CreateDirectory(root);
                File.AppendAllText(Path.Combine(root, "Ribbon.log"), DateTime.Now.ToString("s") +
                    " Ribbon command dispatch: " + message + Environment.NewLine);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Reflection lets the code read a property the ribbon type may not have. If the property
        /// is missing, the result is null.
        /// </summary>
        private static object GetOptionalProperty(object target, string name)
        {
            PropertyInfo property = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            return property == null ? null : property.GetValue(target, null);
        }
        private static void TrySetOptionalProperty(object target, string name, object value)
        {
            // Null stands for "no original value captured", so nothing is written.
            if (value == null) return;
            try
            {
                PropertyInfo property = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
                if (property != null) property.SetValue(target, value, null);
            }
            catch (Exception) { }
        }
    }

    internal sealed class RibbonCommandHandler : ICommand
    {
        /// <summary>
        /// Subscribers are discarded, so this handler never signals the ribbon to re-query
        /// CanExecute.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object parameter)
        {
            return Application.DocumentManager.MdiActiveDocument != null;
        }
        public void Execute(object parameter)
        {
            RoadReferenceCenterlineRibbon.LogCommandDispatch(
                "Execute entered; parameterType=" + (parameter == null ? "<null>" : parameter.GetType().FullName));
            // The ribbon passes the clicked button as the parameter, and the command string is
            // read from its CommandParameter.
            RibbonCommandItem item = parameter as RibbonCommandItem;
            Autodesk.AutoCAD.ApplicationServices.Document document = Application.DocumentManager.MdiActiveDocument;
            if (item == null)
            {
                RoadReferenceCenterlineRibbon.LogCommandDispatch(
                    "ignored; expected Autodesk.Windows.RibbonCommandItem");
                return;
            }
            string command = item.CommandParameter as string;
            if (document == null)
            {
                RoadReferenceCenterlineRibbon.LogCommandDispatch("ignored; no active document");
                return;
            }
            if (String.IsNullOrEmpty(command))
            {
                RoadReferenceCenterlineRibbon.LogCommandDispatch(
                    "ignored; RibbonCommandItem.CommandParameter is not a non-empty string");
                return;
            }
            try
            {
                // A nonzero CMDACTIVE means another command is running. The user is asked to
                // finish or cancel it instead of having the new command interleave with it. If
                // reading the variable throws, the click is dropped silently.
                if (Convert.ToInt32(Application.GetSystemVariable("CMDACTIVE")) != 0)
                {
                    document.Editor.WriteMessage("\n请先结束或取消当前命令，再选择工具。");
                    return;
                }
            }
            catch (Exception) { return; }
            // If the active document changed during the checks, the command is not queued to a
            // document that is no longer active.
            if (!object.ReferenceEquals(Application.DocumentManager.MdiActiveDocument, document)) return;
            RoadReferenceCenterlineRibbon.LogCommandDispatch("queue requested; command=" + command.Trim());
            // The string is queued on the document with activation on, no wrap-up of an inactive
            // document, and no echo.
            document.SendStringToExecute(command, true, false, false);
            RoadReferenceCenterlineRibbon.LogCommandDispatch("queue accepted; command=" + command.Trim());
        }
    }
    /// <summary>
    /// A data-contract shape for exported shortcuts: a Version that defaults to 1, then the binding
    /// list, with Order fixing member sequence in the serialized output.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    internal sealed class ShortcutExportFile { [System.Runtime.Serialization.DataMember(Order = 1)] public int Version = 1; [System.Runtime.Serialization.DataMember(Order = 2)] public List<ShortcutBinding> Bindings = new List<ShortcutBinding>(); }
}
