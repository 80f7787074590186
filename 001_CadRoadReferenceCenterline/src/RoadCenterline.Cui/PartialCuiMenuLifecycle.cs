/*
 * Keeps the plugin's CADROAD2 partial CUI menu group loaded and shown, or unloaded at startup,
 * inside AutoCAD. The work runs on the Application Idle event until it finishes or reaches a
 * bounded number of attempts. Initialize picks the mode. In show mode each idle pass loads the
 * partial CUIX, makes sure the main CUI's workspaces reference its popups, reloads menus and
 * mounts the popups on the menu bar. In hidden mode the pass makes sure the same workspace
 * references exist and then unloads the group. Static flags and a shared refresh gate carry state
 * between events, and main-CUI writes go through hash checks, a timestamped backup and reflection
 * into the AcCui customization API.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Xml;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadRoadReferenceCenterline.Plugin
{
    internal static class PartialCuiMenuLifecycle
    {
        private const string PartialFileName = "CadRoadReferenceCenterline.cuix";
        /// <summary>
        /// Counts idle passes that do work, not Idle events. The counter restarts at zero on
        /// Initialize and on every system variable change that schedules a refresh, so each cycle
        /// gets its own budget of 20.
        /// </summary>
        private const int MaximumAttempts = 20;
        /// <summary>
        /// Passed to the refresh gate as its cap. Once the gate refuses, RequestMenuRefresh logs
        /// REFRESH_LIMIT_REACHED and the show-mode pass reports failure.
        /// </summary>
        private const int MaximumSessionRefreshes = 20;
        private static readonly PartialCuiMenuRefreshGate RefreshGate =
            new PartialCuiMenuRefreshGate(MaximumSessionRefreshes);
        /// <summary>
        /// Set only after the TestOnly checks in Initialize pass, so a refused Initialize can be
        /// called again later. Terminate clears it.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// Tells OnIdle whether any work is left. It is cleared each time the handler unsubscribes,
        /// so a leftover Idle event does nothing.
        /// </summary>
        private static bool _pending;
        /// <summary>
        /// Selects the mode. True runs the load-and-show path, false runs the startup hide path. It
        /// is also checked by the system variable handler and the settling logic.
        /// </summary>
        private static bool _showAtStartup;
        /// <summary>
        /// Incremented once per working idle pass. It is also passed to the startup state machine,
        /// which receives the same MaximumAttempts bound.
        /// </summary>
        private static int _attempts;

        /// <summary>
        /// Does nothing when already initialized. A refused TestOnly check only logs and returns,
        /// leaving every flag and subscription unchanged.
        /// </summary>
        internal static void Initialize(bool showAtStartup)
        {
            if (_initialized)
            {
                return;
            }
            // The partial CUIX is expected next to the plugin assembly, so all later paths derive
            // from the assembly location.
            string sourcePath = typeof(PartialCuiMenuLifecycle).Assembly.Location;
            string partialPath = Path.Combine(Path.GetDirectoryName(sourcePath), PartialFileName);
            string receiptBundlePath;
            // When the assembly and partial paths map to a receipt bundle, the assembly must lie
            // under that bundle without reparse points. The receipt's installer SID must also
            // equal the current Windows user's SID. Any exception from either check aborts
            // initialization.
            if (TestOnlyCuiOwnerReceipt.TryGetBundlePath(sourcePath, partialPath, out receiptBundlePath))
            {
                try
                {
                    AssertNoReparseFrom(sourcePath, receiptBundlePath);
                    TestOnlyCuiOwnerReceipt.AssertInstallerSid(
                        receiptBundlePath,
                        System.Security.Principal.WindowsIdentity.GetCurrent().User.Value);
                }
                catch (Exception exception)
                {
                    Log("TESTONLY_SID_REFUSED", exception.Message);
                    return;
                }
            }
            else if (TestOnlyCuiOwnerReceipt.MentionsTestOnlyBundle(sourcePath))
            {
                // A path that mentions the TestOnly bundle but yields no bundle path is refused as
                // well, rather than being treated as a normal install.
                Log("TESTONLY_SID_REFUSED", "Malformed TestOnly assembly path.");
                return;
            }
            _initialized = true;
            _pending = true;
            _showAtStartup = showAtStartup;
            _attempts = 0;
            // Clears refresh counts and settling state left from an earlier session before the
            // first pass.
            RefreshGate.Reset();
            // Nothing is loaded or written here. The first attempt happens on the next idle pass.
            Application.Idle += OnIdle;
            if (_showAtStartup)
            {
                // Only show mode reacts to system variable changes. Hidden mode finishes once and
                // never re-arms.
                Application.SystemVariableChanged += OnSystemVariableChanged;
            }
            Log(_showAtStartup ? "PARTIAL_INIT" : "PARTIAL_STARTUP_HIDDEN_INIT",
                _showAtStartup
                    ? "Waiting for formal partial CUI verification."
                    : "Waiting to release CADROAD2 startup menu ownership.");
        }

        /// <summary>
        /// Removing a handler that is not subscribed has no effect on a .NET event, so Terminate is
        /// safe to call in either mode. Afterwards Initialize can run again from scratch.
        /// </summary>
        internal static void Terminate()
        {
            Application.Idle -= OnIdle;
            Application.SystemVariableChanged -= OnSystemVariableChanged;
            _initialized = false;
            _pending = false;
            _showAtStartup = false;
            _attempts = 0;
            RefreshGate.Reset();
        }

        /// <summary>
        /// Re-arms the idle work when the refresh gate accepts a changed system variable. Events
        /// that report no change are ignored, and so is every event outside show mode.
        /// </summary>
        private static void OnSystemVariableChanged(
            object sender, SystemVariableChangedEventArgs args)
        {
            if (!_showAtStartup) { return; }
            if (args == null || !args.Changed) { return; }

            // A null name becomes empty so the gate and the comparisons below never receive null.
            string variableName = args.Name ?? string.Empty;
            // The gate decides which variables schedule a refresh. Refused WSCURRENT and MENUNAME
            // changes are logged as coalesced, and all other refused names are dropped silently.
            if (!RefreshGate.ShouldScheduleSystemVariableChange(variableName))
            {
                if (variableName.Equals("WSCURRENT", StringComparison.OrdinalIgnoreCase) ||
                    variableName.Equals("MENUNAME", StringComparison.OrdinalIgnoreCase))
                {
                    // Explicit UI feedback for an active verification/settling pass is
                    // expected; remain observable, but do not start overlapping refreshes.
                    Log("REFRESH_EVENT_COALESCED", variableName);
                }
                return;
            }
            // Re-arming restarts the attempt budget. Example: after 7 failed passes, a scheduled
            // change sets _attempts to 0, so 20 more passes are allowed.
            _pending = true;
            _attempts = 0;
            // Removing before adding leaves exactly one subscription. Adding twice would run
            // OnIdle twice per idle event.
            Application.Idle -= OnIdle;
            Application.Idle += OnIdle;
            Log("REFRESH_REQUESTED", variableName);
        }

        /// <summary>
        /// Each call that gets past the checks counts as one attempt. The mode's worker returns
        /// true when finished and false to retry. Exceptions are logged and counted like a false
        /// result, and the handler unsubscribes when the work finishes, the cycle settles or
        /// attempts run out.
        /// </summary>
        private static void OnIdle(object sender, EventArgs args)
        {
            if (!_pending)
            {
                return;
            }

            // In show mode, once the gate reports that a settling idle has been consumed, the
            // cycle ends here without any menu work and without using an attempt.
            if (_showAtStartup && RefreshGate.ConsumeSettlingIdle())
            {
                _pending = false;
                Application.Idle -= OnIdle;
                Log(
                    "REFRESH_SETTLED",
                    "RefreshCount=" + RefreshGate.RefreshCount.ToString(
                        CultureInfo.InvariantCulture));
                return;
            }

            // Incremented before the try, so passes that throw also count toward MaximumAttempts.
            _attempts++;
            try
            {
                bool finished = _showAtStartup
                    ? RefreshWorkspaceIfRequired()
                    : TryHideOwnedMenuGroupAtStartup();
                if (finished)
                {
                    // After a successful refresh the gate may still wait for a settling idle. The
                    // handler stays subscribed so that the next pass takes the settling branch
                    // above.
                    if (_showAtStartup && RefreshGate.IsAwaitingSettlingIdle)
                    {
                        // Keep the idle handler subscribed for the settling pass.
                        _pending = true;
                    }
                    else
                    {
                        _pending = false;
                        Application.Idle -= OnIdle;
                    }
                    return;
                }
            }
            catch (Exception exception)
            {
                // Swallowed so a single failed pass does not stop the retries. Control falls
                // through to the limit check.
                Log("PARTIAL_FAILED", exception.ToString());
            }

            // Example: when the 20th pass also fails, _attempts is 20 and the handler stops for
            // good until a scheduled change re-arms it. The log says which mode gave up.
            if (_attempts >= MaximumAttempts)
            {
                _pending = false;
                Application.Idle -= OnIdle;
                Log(_showAtStartup ? "PARTIAL_RETRY_EXHAUSTED" : "PARTIAL_STARTUP_HIDE_RETRY_EXHAUSTED",
                    _showAtStartup
                        ? "No user CUI was overwritten."
                        : "CADROAD2 could not be unloaded during the bounded startup window.");
            }
        }

        /// <summary>
        /// Hidden-mode worker. It first checks that the workspace references are in place and then
        /// inspects the loaded menu groups. The state machine decides from those results. After an
        /// unload the groups are inspected again and the state machine decides a second time, and
        /// the pass finishes only if that second decision is CompleteHidden. Any action other than
        /// Unload or CompleteHidden means retry on a later pass.
        /// </summary>
        private static bool TryHideOwnedMenuGroupAtStartup()
        {
            // False when the partial file is missing, the workspace plan is ambiguous or mapping
            // fails. The result is fed to the state machine rather than stopping the pass here.
            bool explicitLoadReady = EnsureStartupWorkspaceReferences(
                Path.Combine(
                    Path.GetDirectoryName(typeof(PartialCuiMenuLifecycle).Assembly.Location),
                    PartialFileName));
            OwnedMenuGroupInspection inspection = InspectOwnedMenuGroup();
            StartupClassicMenuAction action = StartupClassicMenuStateMachine.Decide(
                explicitLoadReady,
                inspection.Observation,
                _attempts,
                MaximumAttempts);
            if (action == StartupClassicMenuAction.Unload)
            {
                // Late-bound COM call on the menu-group object that InspectOwnedMenuGroup found.
                Invoke(inspection.Group, "Unload");
                OwnedMenuGroupInspection inspectedAfterUnload = InspectOwnedMenuGroup();
                bool complete = StartupClassicMenuStateMachine.Decide(
                    explicitLoadReady, inspectedAfterUnload.Observation, _attempts, MaximumAttempts) ==
                    StartupClassicMenuAction.CompleteHidden;
                Log(complete ? "PARTIAL_STARTUP_HIDDEN" : "PARTIAL_STARTUP_HIDE_PENDING",
                    "MenuGroup=CADROAD2; State=" + inspectedAfterUnload.Observation);
                return complete;
            }
            if (action != StartupClassicMenuAction.CompleteHidden)
            {
                return false;
            }
            Log(
                "PARTIAL_STARTUP_HIDDEN",
                "MenuGroup=CADROAD2; State=" + inspection.Observation +
                "; ExplicitLoadReferences=Ready");
            return true;
        }

        /// <summary>
        /// Plan, apply, verify. It builds a plan from the main CUI's workspace snapshot, writes
        /// only when the plan is not already valid, then rebuilds the plan from a fresh read of the
        /// file. It returns true only when that re-read plan is valid. Nothing is loaded into the
        /// session.
        /// </summary>
        private static bool EnsureStartupWorkspaceReferences(string partialPath)
        {
            if (!File.Exists(partialPath))
            {
                Log("PARTIAL_MISSING", partialPath);
                return false;
            }
            string mainPath = GetMainCuiPath();
            WorkspacePopMenuPlan plan = WorkspacePopMenuPlanner.Build(ReadWorkspaceSnapshot(mainPath));
            if (plan.IsAmbiguous)
            {
                Log("WORKSPACE_AMBIGUOUS", plan.Diagnostic);
                return false;
            }
            if (!plan.IsAlreadyValid)
            {
                EnsureWorkspaceMenus(mainPath, partialPath, plan);
            }
            // Verification re-reads the saved file instead of trusting EnsureWorkspaceMenus, which
            // can complete without adding everything the plan listed.
            WorkspacePopMenuPlan verified = WorkspacePopMenuPlanner.Build(ReadWorkspaceSnapshot(mainPath));
            if (!verified.IsAlreadyValid)
            {
                Log("WORKSPACE_MAPPING_FAILED", verified.IsAmbiguous
                    ? verified.Diagnostic
                    : "MissingCount=" + verified.Missing.Length.ToString());
                return false;
            }
            // The log code depends on the first plan. Already valid means nothing was written,
            // otherwise the count of planned additions is reported.
            Log(
                plan.IsAlreadyValid ? "WORKSPACE_ALREADY_VALID" : "WORKSPACE_MAPPING_RESULT",
                plan.IsAlreadyValid
                    ? "All six CADROAD2 references remain available for explicit load."
                    : "Added=" + plan.Missing.Length.ToString() +
                      "; StartupVisibility=Hidden");
            return true;
        }

        /// <summary>
        /// Reports Loaded together with the live group object for the first group named CADROAD2,
        /// compared without regard to case. It reports NotLoaded when no group matches. A missing
        /// application object or any reflection or COM failure gives InspectionFailed, which stays
        /// separate from NotLoaded.
        /// </summary>
        private static OwnedMenuGroupInspection InspectOwnedMenuGroup()
        {
            try
            {
                // AcadApplication is the COM automation object. All access to it goes through the
                // late-bound helpers below.
                object application = global::Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
                if (application == null)
                {
                    return new OwnedMenuGroupInspection(
                        StartupClassicMenuObservation.InspectionFailed, null);
                }
                object groups = GetProperty(application, "MenuGroups");
                // The count is read once, and items are fetched by zero-based index through
                // GetIndexed.
                int count = Convert.ToInt32(
                    GetProperty(groups, "Count"), CultureInfo.InvariantCulture);
                for (int index = 0; index < count; index++)
                {
                    object group = GetIndexed(groups, index);
                    string name = Convert.ToString(
                        GetProperty(group, "Name"), CultureInfo.InvariantCulture);
                    if ("CADROAD2".Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        return new OwnedMenuGroupInspection(
                            StartupClassicMenuObservation.Loaded, group);
                    }
                }
                return new OwnedMenuGroupInspection(
                    StartupClassicMenuObservation.NotLoaded, null);
            }
            catch (Exception exception)
            {
                Log("PARTIAL_INSPECTION_FAILED", exception.Message);
                return new OwnedMenuGroupInspection(
                    StartupClassicMenuObservation.InspectionFailed, null);
            }
        }

        /// <summary>
        /// Pairs an observation with the group object. Group is non-null only when the observation
        /// is Loaded.
        /// </summary>
        private sealed class OwnedMenuGroupInspection
        {
            internal OwnedMenuGroupInspection(
                StartupClassicMenuObservation observation,
                object group)
            {
                Observation = observation;
                Group = group;
            }

            internal StartupClassicMenuObservation Observation { get; private set; }
            internal object Group { get; private set; }
        }

        /// <summary>
        /// Show-mode worker. The partial file must exist, then the menu group must be loaded in the
        /// session, then the workspaces are verified and the menus refreshed. A false result at any
        /// step makes OnIdle retry.
        /// </summary>
        internal static bool RefreshWorkspaceIfRequired()
        {
            string partialPath = Path.Combine(
                Path.GetDirectoryName(typeof(PartialCuiMenuLifecycle).Assembly.Location),
                PartialFileName);
            if (!File.Exists(partialPath))
            {
                Log("PARTIAL_MISSING", partialPath);
                return false;
            }

            if (!EnsurePartialCuiLoaded(partialPath)) { return false; }
            return VerifyAndEnsureWorkspaceMenus(partialPath);
        }

        /// <summary>
        /// Unlike Initialize, a failed TestOnly check throws here. OnIdle then logs PARTIAL_FAILED
        /// and counts the attempt. An already loaded group returns true without reading or writing
        /// the main CUI.
        /// </summary>
        internal static bool EnsurePartialCuiLoaded(string partialPath)
        {
            string sourcePath = typeof(PartialCuiMenuLifecycle).Assembly.Location;
            string receiptBundlePath;
            bool testOnly = TestOnlyCuiOwnerReceipt.TryGetBundlePath(
                sourcePath, partialPath, out receiptBundlePath);
            if (testOnly)
            {
                AssertNoReparseFrom(sourcePath, receiptBundlePath);
                TestOnlyCuiOwnerReceipt.AssertInstallerSid(
                    receiptBundlePath,
                    System.Security.Principal.WindowsIdentity.GetCurrent().User.Value);
            }
            else if (TestOnlyCuiOwnerReceipt.MentionsTestOnlyBundle(sourcePath))
            {
                throw new InvalidOperationException("Malformed TestOnly assembly path; refusing CUI load.");
            }
            // The loaded check comes after the TestOnly checks, so a refused path throws even when
            // the group is already in the session.
            if (IsMenuGroupLoaded())
            {
                Log("PARTIAL_LOADED", partialPath);
                return true;
            }
            if (!testOnly &&
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.Major >= 19)
            {
                // From release 19 on, package loading owns the CuiX route; never
                // write the main CUI after a failed package load.
                Log("PARTIAL_PACKAGE_MISSING",
                    "Package AppType=CuiX did not load CADROAD2; no main-CUI write attempted.");
                return false;
            }
            // Reached only on the TestOnly path or below major version 19. The main CUI gets the
            // partial reference and the workspace popups written before the session load.
            string mainPath = GetMainCuiPath();
            WorkspacePopMenuPlan plan = WorkspacePopMenuPlanner.Build(ReadWorkspaceSnapshot(mainPath));
            if (plan.IsAmbiguous)
            {
                Log("WORKSPACE_AMBIGUOUS", plan.Diagnostic);
                return false;
            }
            if (!plan.IsAlreadyValid)
            {
                EnsureWorkspaceMenus(mainPath, partialPath, plan);
            }
            LoadIntoCurrentSession(partialPath);
            // Success is re-checked against the live menu groups rather than assumed from the load
            // call.
            bool loaded = IsMenuGroupLoaded();
            Log(testOnly ? "PARTIAL_TESTONLY_LOAD" : "PARTIAL_R18_LOAD",
                loaded ? "Loaded" : "Missing");
            return loaded;
        }

        /// <summary>
        /// Show-mode workspace check. A valid plan leads straight to a menu refresh. Otherwise each
        /// missing workspace/popup pair is logged, the main CUI is written and re-read to verify,
        /// and only then is the menu refresh requested. The refresh can still fail because of the
        /// gate limit or the menu-bar mount, and that failure is returned.
        /// </summary>
        internal static bool VerifyAndEnsureWorkspaceMenus(string partialPath)
        {
            string mainPath = GetMainCuiPath();
            WorkspacePopMenuSnapshot[] snapshots = ReadWorkspaceSnapshot(mainPath);
            WorkspacePopMenuPlan plan = WorkspacePopMenuPlanner.Build(snapshots);
            Log("WORKSPACE_DETECTED", "Count=" + snapshots.Length.ToString(
                CultureInfo.InvariantCulture));
            if (plan.IsAmbiguous)
            {
                Log("WORKSPACE_AMBIGUOUS", plan.Diagnostic);
                return false;
            }

            if (plan.IsAlreadyValid)
            {
                // Even when nothing needs writing, the session menus are reloaded and mounted, so
                // a valid file alone is not enough to finish.
                if (!RequestMenuRefresh(partialPath)) { return false; }
                Log("WORKSPACE_ALREADY_VALID",
                    "All six CADROAD2 references occur exactly once in every workspace; " +
                    "current-session refresh requested.");
                return true;
            }

            for (int i = 0; i < plan.Missing.Length; i++)
            {
                Log("WORKSPACE_MISSING_UID", plan.Missing[i].WorkspaceName + "/" + plan.Missing[i].PopupUid);
            }
            EnsureWorkspaceMenus(mainPath, partialPath, plan);
            WorkspacePopMenuPlan verified = WorkspacePopMenuPlanner.Build(ReadWorkspaceSnapshot(mainPath));
            if (!verified.IsAlreadyValid)
            {
                Log("WORKSPACE_MAPPING_FAILED", verified.IsAmbiguous
                    ? verified.Diagnostic
                    : "MissingCount=" + verified.Missing.Length.ToString());
                return false;
            }
            if (!RequestMenuRefresh(partialPath)) { return false; }
            // The Added count comes from the first plan. EnsureWorkspaceMenus may add fewer when
            // the loaded customization already holds some pairs.
            Log("WORKSPACE_MAPPING_RESULT", "Added=" + plan.Missing.Length.ToString(
                CultureInfo.InvariantCulture));
            return true;
        }

        /// <summary>
        /// Writes the partial reference and the missing workspace popup references into the main
        /// CUI through CustomizationSection. The order is: TestOnly guards, hash, backup, then
        /// receipt on the TestOnly path. Next come loading both sections, adding the partial,
        /// rechecking and adding the missing pairs, a concurrency hash check and Save. TestOnly
        /// runs end with post-save checks and a receipt commit. Every failure throws, and messages
        /// after the backup carry its path.
        /// </summary>
        internal static void EnsureWorkspaceMenus(
            string mainPath, string partialPath, WorkspacePopMenuPlan plan)
        {
            string sourcePath = typeof(PartialCuiMenuLifecycle).Assembly.Location;
            string receiptBundlePath;
            bool testOnly = TestOnlyCuiOwnerReceipt.TryGetBundlePath(
                sourcePath, partialPath, out receiptBundlePath);
            // A malformed TestOnly path is refused before anything is hashed, copied or written.
            if (!testOnly && TestOnlyCuiOwnerReceipt.MentionsTestOnlyBundle(sourcePath))
            {
                throw new InvalidOperationException(
                    "Malformed TestOnly assembly path; refusing main CUI write.");
            }
            TestOnlyCuiOwnerReceipt ownerReceipt = null;
            string ownerReceiptPath = null;
            if (testOnly)
            {
                // The SID check repeats here so a direct call from any caller is checked too.
                TestOnlyCuiOwnerReceipt.AssertInstallerSid(
                    receiptBundlePath,
                    System.Security.Principal.WindowsIdentity.GetCurrent().User.Value);
                string appData = Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData);
                // TestOnly writes are limited to a main CUI under the current user's AppData. The
                // reparse check then runs from that file up to the AppData Autodesk folder.
                if (!TestOnlyCuiOwnerReceipt.IsCurrentUserMainCuiPath(mainPath, appData))
                {
                    throw new InvalidOperationException(
                        "TestOnly main CUI is outside current-user Autodesk AppData.");
                }
                AssertNoReparseFrom(mainPath, Path.Combine(appData, "Autodesk"));
                AssertNoReparseFrom(sourcePath, receiptBundlePath);
                AssertNoReparseFrom(partialPath, receiptBundlePath);
                ownerReceiptPath = TestOnlyCuiOwnerReceipt.GetReceiptPath(mainPath, appData);
                // An existing receipt means an earlier owned write. The method refuses rather than
                // replacing it.
                if (File.Exists(ownerReceiptPath))
                {
                    throw new IOException(
                        "TestOnly CUI owner receipt already exists; preserving customization.");
                }
                // The receipt folder is created first and checked afterwards, so a reparse point
                // anywhere between it and AppData is rejected before the receipt is written.
                Directory.CreateDirectory(Path.GetDirectoryName(ownerReceiptPath));
                AssertNoReparseFrom(Path.GetDirectoryName(ownerReceiptPath), appData);
                // The receipt lists exactly the workspace/popup pairs this write plans to add, one
                // entry per Missing item in plan order.
                TestOnlyCuiOwnerReference[] ownedReferences =
                    new TestOnlyCuiOwnerReference[plan.Missing.Length];
                for (int i = 0; i < ownedReferences.Length; i++)
                {
                    ownedReferences[i] = new TestOnlyCuiOwnerReference(
                        plan.Missing[i].WorkspaceId,
                        plan.Missing[i].PopupUid);
                }
                // The receipt starts in the Preparing phase. PartialAdded is true only when the
                // main CUI holds no exact reference to this partial path. Competing or ambiguous
                // references already throw inside IsExactPartialAbsent.
                ownerReceipt = new TestOnlyCuiOwnerReceipt
                {
                    Phase = "Preparing",
                    UserSid = System.Security.Principal.WindowsIdentity.GetCurrent().User.Value,
                    BundlePath = receiptBundlePath,
                    MainCuiPath = Path.GetFullPath(mainPath),
                    PartialCuiPath = Path.GetFullPath(partialPath),
                    PartialAdded = IsExactPartialAbsent(mainPath, Path.GetFullPath(partialPath)),
                    References = ownedReferences
                };
                if (!ownerReceipt.PartialAdded)
                {
                    throw new IOException(
                        "TestOnly partial CUI reference pre-existed; preserving user customization.");
                }
            }

            // The hash of the untouched file is used three times: to confirm the backup, to detect
            // concurrent edits before Save, and in the receipt.
            string before = ComputeHash(mainPath);
            if (ownerReceipt != null) { ownerReceipt.BeforeSha256 = before; }
            // CreateBackup copies without overwrite, so an existing file with the same name throws
            // before any change.
            string backup = CreateBackup(mainPath, before);
            if (ownerReceipt != null)
            {
                // On the TestOnly path the backup must hash identically to the original before the
                // receipt points to it.
                if (!string.Equals(ComputeHash(backup), before, StringComparison.Ordinal))
                {
                    throw new IOException("TestOnly main CUI backup differs from its original hash.");
                }
                ownerReceipt.BackupPath = Path.GetFullPath(backup);
                // The receipt is written before the main CUI changes, so an interrupted write
                // leaves a Preparing receipt that names the backup.
                TestOnlyCuiOwnerReceipt.WriteNew(ownerReceiptPath, ownerReceipt);
            }
            Assembly acCui = FindAcCuiAssembly();
            Type sectionType = acCui.GetType(
                "Autodesk.AutoCAD.Customization.CustomizationSection", true);
            // Both sections are opened from their file paths. Changes stay in memory until Save.
            object main = Activator.CreateInstance(sectionType, mainPath);
            object partial = Activator.CreateInstance(sectionType, partialPath);
            // The string overload of AddPartialMenu is tried first, then the section overload.
            // When neither exists a MissingMethodException is thrown. The add result is only
            // logged.
            MethodInfo addPartial = sectionType.GetMethod("AddPartialMenu", new Type[] { typeof(string) });
            object addResult;
            if (addPartial != null)
            {
                addResult = addPartial.Invoke(main, new object[] { partialPath });
            }
            else
            {
                MethodInfo sectionAdd = sectionType.GetMethod("AddPartialMenu", new Type[] { sectionType });
                if (sectionAdd == null)
                {
                    throw new MissingMethodException("No compatible AddPartialMenu overload.");
                }
                addResult = sectionAdd.Invoke(main, new object[] { partial });
            }

            // The plan came from the on-disk XML, so each planned pair is checked again in the
            // loaded objects. Only pairs still absent there are created.
            MissingWorkspacePopMenu[] missing = FindMissingInCustomizationObjects(main, partial, plan);
            AddOnlyMissingReferences(main, partial, missing);
            // Any change to the file since the first hash, from another writer, aborts before
            // Save. Both hashes are uppercase hex from ComputeHash.
            if (!string.Equals(before, ComputeHash(mainPath), StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(
                    "Main CUI changed concurrently before Save; refusing overwrite. Backup=" + backup);
            }
            // Save must exist and return true. Otherwise the method throws and names the backup.
            MethodInfo save = sectionType.GetMethod("Save", Type.EmptyTypes);
            if (save == null || !(bool)save.Invoke(main, null))
            {
                throw new IOException("CustomizationSection.Save did not succeed. Backup=" + backup);
            }
            if (ownerReceipt != null)
            {
                // The post-save checks for the TestOnly path: the file hash must have changed, the
                // exact partial reference must now be present, and a fresh workspace plan must be
                // valid. Any failure leaves the receipt in Preparing.
                ownerReceipt.AfterSha256 = ComputeHash(mainPath);
                if (string.Equals(ownerReceipt.BeforeSha256, ownerReceipt.AfterSha256,
                    StringComparison.Ordinal))
                {
                    throw new IOException(
                        "TestOnly main CUI did not change after Save; owner receipt remains Preparing. Backup=" + backup);
                }
                if (IsExactPartialAbsent(mainPath, ownerReceipt.PartialCuiPath) ||
                    !WorkspacePopMenuPlanner.Build(ReadWorkspaceSnapshot(mainPath)).IsAlreadyValid)
                {
                    throw new IOException(
                        "TestOnly main CUI saved without the expected owned references; owner receipt remains Preparing. Backup=" + backup);
                }
                // Commit happens only after every post-save check has passed.
                ownerReceipt.Phase = "Committed";
                TestOnlyCuiOwnerReceipt.Commit(ownerReceiptPath, ownerReceipt);
            }
            Log("WORKSPACE_ADDED", "Requested=" + plan.Missing.Length.ToString() +
                "; AddPartialMenu=" + Convert.ToString(addResult, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reads Header.cui from the CUIX package (an Open Packaging Conventions archive) with DTDs
        /// prohibited, no resolver and a 65536-character cap. Returns true when no PartialMenuFile
        /// equals partialPath and false when exactly one does, comparing full paths without regard
        /// to case. Throws on an unexpected root, on entries outside CommonItems, on entries with
        /// attributes or anything other than a single text node, and on duplicates. It also throws
        /// when a same-named file appears in another folder; for example, an entry naming
        /// CadRoadReferenceCenterline.cuix in a different directory is treated as competing.
        /// </summary>
        private static bool IsExactPartialAbsent(string mainPath, string partialPath)
        {
            using (FileStream mainStream = OpenWorkspacePackageForSharedRead(mainPath))
            using (Package package = Package.Open(
                mainStream, FileMode.Open, FileAccess.Read))
            {
                PackagePart header = package.GetPart(PackUriHelper.CreatePartUri(
                    new Uri("Header.cui", UriKind.Relative)));
                XmlReaderSettings settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 65536
                };
                XmlDocument document = new XmlDocument { XmlResolver = null };
                using (Stream partStream = header.GetStream(FileMode.Open, FileAccess.Read))
                using (XmlReader reader = XmlReader.Create(partStream, settings))
                {
                    document.Load(reader);
                }
                if (document.DocumentElement == null ||
                    document.DocumentElement.Name != "CustSection")
                {
                    throw new InvalidDataException("TestOnly main CUI Header.cui differs.");
                }
                XmlNodeList allPartials = document.SelectNodes("//PartialMenuFile");
                XmlNodeList ownedPartials = document.SelectNodes(
                    "/CustSection/Header/CommonConfiguration/CommonItems/PartialMenuFile");
                // Equal counts mean every PartialMenuFile in the document sits at the expected
                // CommonItems location.
                if (allPartials.Count != ownedPartials.Count)
                {
                    throw new InvalidDataException("TestOnly main CUI partial references are ambiguous.");
                }
                int exact = 0;
                foreach (XmlElement item in ownedPartials)
                {
                    if (item.Attributes.Count != 0 || item.ChildNodes.Count != 1 ||
                        item.FirstChild.NodeType != XmlNodeType.Text)
                    {
                        throw new InvalidDataException("TestOnly main CUI partial reference shape differs.");
                    }
                    string value = item.InnerText;
                    if (string.Equals(value, partialPath, StringComparison.OrdinalIgnoreCase))
                    {
                        exact++;
                    }
                    else if (string.Equals(Path.GetFileName(value), Path.GetFileName(partialPath), StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException(
                            "TestOnly main CUI contains a competing partial path.");
                    }
                }
                if (exact > 1) { throw new InvalidDataException("TestOnly main CUI contains duplicate owned partial paths."); }
                // Zero exact matches means absent, and one means present. More than one has
                // already thrown above.
                return exact == 0;
            }
        }

        /// <summary>
        /// Requires path to lie strictly below ancestor. It then checks the ReparsePoint attribute
        /// on path and on each parent up to ancestor, ancestor included. Example: a main CUI in
        /// Autodesk\x under AppData, with ancestor AppData\Autodesk, checks the file, then x, then
        /// Autodesk. File.GetAttributes throws when any level does not exist.
        /// </summary>
        private static void AssertNoReparseFrom(string path, string ancestor)
        {
            string fullPath = Path.GetFullPath(path);
            // Trailing separators are trimmed so an ancestor given with or without a final slash
            // compares the same way.
            string root = Path.GetFullPath(ancestor).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Appending the separator keeps a sibling such as AutodeskX from passing as a child,
            // and rejects the ancestor itself as path.
            if (!fullPath.StartsWith(root + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("TestOnly ownership path is outside its expected root.");
            }
            while (!string.Equals(fullPath, root, StringComparison.OrdinalIgnoreCase))
            {
                if ((File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException(
                        "TestOnly ownership path contains a reparse point: " + fullPath);
                }
                fullPath = Path.GetDirectoryName(fullPath);
            }
            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("TestOnly ownership root contains a reparse point: " + root);
            }
        }

        /// <summary>
        /// For each planned pair, finds the workspace by ElementID in the loaded main section and
        /// asks its WorkspacePopMenus for the popup under CADROAD2. A missing FindWorkspacePopMenu
        /// method or a null result keeps the pair in the result. A workspace that disappeared since
        /// the snapshot throws.
        /// </summary>
        private static MissingWorkspacePopMenu[] FindMissingInCustomizationObjects(
            object main,
            object partial,
            WorkspacePopMenuPlan original)
        {
            List<MissingWorkspacePopMenu> stillMissing = new List<MissingWorkspacePopMenu>();
            object workspaces = GetProperty(main, "Workspaces");
            for (int i = 0; i < original.Missing.Length; i++)
            {
                MissingWorkspacePopMenu item = original.Missing[i];
                object workspace = FindElementById(workspaces, item.WorkspaceId);
                if (workspace == null)
                {
                    throw new InvalidOperationException(
                        "Workspace disappeared during update: " + item.WorkspaceId);
                }
                object references = GetProperty(workspace, "WorkspacePopMenus");
                MethodInfo find = references.GetType().GetMethod("FindWorkspacePopMenu",
                    new Type[] { typeof(string), typeof(string) });
                if (find == null || find.Invoke(references, new object[]
                    { item.PopupUid, "CADROAD2" }) == null)
                {
                    stillMissing.Add(item);
                }
            }
            return stillMissing.ToArray();
        }

        /// <summary>
        /// An empty list returns before any reflection. Otherwise every workspace and popup is
        /// resolved by ElementID, the popups coming from the partial's own MenuGroup. Each pair is
        /// created through CreateWSPop under CADROAD2. Any unresolved element throws before later
        /// pairs are added.
        /// </summary>
        private static void AddOnlyMissingReferences(
            object main,
            object partial,
            MissingWorkspacePopMenu[] missing)
        {
            if (missing.Length == 0)
            {
                return;
            }
            MethodInfo createWsPop = main.GetType().GetMethod(
                "CreateWSPop", BindingFlags.Instance | BindingFlags.Public);
            if (createWsPop == null)
            {
                throw new MissingMethodException("CustomizationSection.CreateWSPop is unavailable.");
            }
            object workspaces = GetProperty(main, "Workspaces");
            object popups = GetProperty(GetProperty(partial, "MenuGroup"), "PopMenus");
            for (int i = 0; i < missing.Length; i++)
            {
                object workspace = FindElementById(workspaces, missing[i].WorkspaceId);
                object popup = FindElementById(popups, missing[i].PopupUid);
                if (workspace == null || popup == null)
                {
                    throw new InvalidOperationException(
                        "Missing workspace or formal popup while applying " + missing[i].PopupUid);
                }
                createWsPop.Invoke(main, new object[] { workspace, popup, "CADROAD2" });
            }
        }

        /// <summary>
        /// Linear scan with a case-insensitive ElementID compare. Returns the first match, or null
        /// for an empty collection or no match.
        /// </summary>
        private static object FindElementById(object collection, string elementId)
        {
            int count = Convert.ToInt32(GetProperty(collection, "Count"),
                CultureInfo.InvariantCulture);
            for (int index = 0; index < count; index++)
            {
                object element = GetIndexed(collection, index);
                if (string.Equals(Convert.ToString(GetProperty(element, "ElementID"),
                    CultureInfo.InvariantCulture), elementId, StringComparison.OrdinalIgnoreCase))
                {
                    return element;
                }
            }
            return null;
        }

        /// <summary>
        /// Removes the partial reference from the main CUI and returns false rather than throwing
        /// in the refusal cases: an ambiguous workspace snapshot, or a file changed on disk. It
        /// prefers the (group, path) overload of RemovePartialMenu and falls back to the path-only
        /// one.
        /// </summary>
        internal static bool RemovePartialCui(string mainPath, string partialPath)
        {
            if (WorkspacePopMenuPlanner.Build(ReadWorkspaceSnapshot(mainPath)).IsAmbiguous)
            {
                return false;
            }
            // A backup is taken before any change, and the hash is kept for the concurrency check
            // before Save.
            string before = ComputeHash(mainPath);
            CreateBackup(mainPath, before);
            Type sectionType = FindAcCuiAssembly().GetType(
                "Autodesk.AutoCAD.Customization.CustomizationSection", true);
            object main = Activator.CreateInstance(sectionType, mainPath);
            MethodInfo removeByName = sectionType.GetMethod(
                "RemovePartialMenu", new Type[] { typeof(string), typeof(string) });
            object result;
            if (removeByName != null)
            {
                result = removeByName.Invoke(main, new object[] { "CADROAD2", partialPath });
            }
            else
            {
                removeByName = sectionType.GetMethod("RemovePartialMenu", new Type[] { typeof(string) });
                if (removeByName == null)
                {
                    throw new MissingMethodException("No compatible RemovePartialMenu overload.");
                }
                result = removeByName.Invoke(main, new object[] { partialPath });
            }
            if (!string.Equals(before, ComputeHash(mainPath), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            MethodInfo save = sectionType.GetMethod("Save", Type.EmptyTypes);
            // A non-bool removal result counts as success. Save runs only when the result is
            // acceptable and Save exists, and its return value decides the outcome.
            return (!(result is bool) || (bool)result) && save != null && (bool)save.Invoke(main, null);
        }

        /// <summary>
        /// Reads WorkspaceRoot.cui straight from the package without loading AcCui. It makes one
        /// snapshot per top-level Workspace, holding its UID, its Name (falling back to the UID)
        /// and its WSPop MenuGroup/pUID pairs in document order. Absent attributes read as empty
        /// strings.
        /// </summary>
        internal static WorkspacePopMenuSnapshot[] ReadWorkspaceSnapshot(string mainPath)
        {
            List<WorkspacePopMenuSnapshot> snapshots = new List<WorkspacePopMenuSnapshot>();
            using (FileStream packageStream = OpenWorkspacePackageForSharedRead(mainPath))
            using (Package package = Package.Open(packageStream, FileMode.Open, FileAccess.Read))
            {
                PackagePart part = package.GetPart(
                    PackUriHelper.CreatePartUri(new Uri("WorkspaceRoot.cui", UriKind.Relative)));
                XmlDocument document = new XmlDocument { XmlResolver = null };
                using (Stream stream = part.GetStream(FileMode.Open, FileAccess.Read)) { document.Load(stream); }
                XmlNodeList workspaces = document.SelectNodes("/WorkspaceRoot/Workspace");
                foreach (XmlElement workspace in workspaces)
                {
                    List<WorkspacePopMenuReference> references = new List<WorkspacePopMenuReference>();
                    foreach (XmlElement reference in workspace.SelectNodes("WSPopRoot/WSPop"))
                    {
                        references.Add(new WorkspacePopMenuReference(
                            reference.GetAttribute("MenuGroup"), reference.GetAttribute("pUID")));
                    }
                    XmlElement name = workspace.SelectSingleNode("Name") as XmlElement;
                    snapshots.Add(new WorkspacePopMenuSnapshot(
                        workspace.GetAttribute("UID"),
                        name == null ? workspace.GetAttribute("UID") : name.InnerText,
                        references.ToArray()));
                }
            }
            return snapshots.ToArray();
        }

        /// <summary>
        /// FileShare.ReadWrite lets the read succeed while another handle keeps the file open for
        /// writing. Open failures are rethrown with the path, and the original is kept as the inner
        /// exception.
        /// </summary>
        private static FileStream OpenWorkspacePackageForSharedRead(string mainPath)
        {
            try
            {
                return new FileStream(
                    mainPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite);
            }
            catch (IOException exception)
            {
                throw new IOException(
                    "Main CUI is unavailable for shared read; no user CUI was overwritten. Path=" + mainPath,
                    exception);
            }
        }

        /// <summary>
        /// Resolves MENUNAME to a file through MainCuiPathResolver. The callback searches with
        /// FindFile against the active document's database, or with no database when no document is
        /// open. Every call logs the result, so each plan and write shows which file it used.
        /// </summary>
        private static string GetMainCuiPath()
        {
            string menuName = Convert.ToString(
                Application.GetSystemVariable("MENUNAME"), CultureInfo.InvariantCulture);
            string resolved = MainCuiPathResolver.Resolve(
                menuName,
                (candidate) =>
                {
                    Document document = Application.DocumentManager.MdiActiveDocument;
                    return HostApplicationServices.Current.FindFile(
                        candidate, document == null ? null : document.Database, FindFileHint.Default);
                });
            Log("MAIN_CUI_RESOLVED", "MENUNAME=" + menuName + "; Path=" + resolved);
            return resolved;
        }

        /// <summary>
        /// Brackets the refresh with the gate. TryBeginRefresh must succeed first, CompleteRefresh
        /// follows a successful mount, and CancelRefresh follows a failed mount or any exception.
        /// ReloadAllMenus is looked up by reflection, and when it is absent the partial is loaded
        /// only if its group is missing.
        /// </summary>
        private static bool RequestMenuRefresh(string partialPath)
        {
            if (!RefreshGate.TryBeginRefresh())
            {
                Log("REFRESH_LIMIT_REACHED",
                    "RefreshCount=" + RefreshGate.RefreshCount.ToString(CultureInfo.InvariantCulture));
                return false;
            }
            try
            {
                MethodInfo reload = typeof(AcAp).GetMethod(
                    "ReloadAllMenus", BindingFlags.Public | BindingFlags.Static);
                if (reload != null) { reload.Invoke(null, null); }
                else if (!IsMenuGroupLoaded()) { LoadIntoCurrentSession(partialPath); }
                if (!EnsureOwnedPopupMenusMounted())
                {
                    RefreshGate.CancelRefresh();
                    return false;
                }
                RefreshGate.CompleteRefresh();
                Log("REFRESH_REQUESTED", "Workspace=" + Convert.ToString(
                    Application.GetSystemVariable("WSCURRENT"), CultureInfo.InvariantCulture));
                return true;
            }
            catch
            {
                RefreshGate.CancelRefresh();
                // Rethrown with the original stack after cancelling, so OnIdle still logs the
                // failure.
                throw;
            }
        }

        /// <summary>
        /// Requires exactly one CADROAD2 group; IsMenuGroupLoaded, by contrast, stops at the first.
        /// The planner compares the group's menus with the menu-bar entries by COM identity and the
        /// expected popup count. Every menu it reports missing is appended to the menu bar. A fresh
        /// menu-bar read then verifies the result, and any ambiguity or menu still missing fails
        /// the mount.
        /// </summary>
        private static bool EnsureOwnedPopupMenusMounted()
        {
            object application = AcAp.AcadApplication;
            if (application == null)
            {
                Log("MENUBAR_MOUNT_FAILED", "AutoCAD application object is unavailable.");
                return false;
            }

            object groups = GetProperty(application, "MenuGroups");
            object ownedGroup = null;
            int ownedGroupCount = 0;
            int groupCount = GetCount(groups);
            for (int groupIndex = 0; groupIndex < groupCount; groupIndex++)
            {
                object group = GetIndexed(groups, groupIndex);
                string groupName = Convert.ToString(
                    GetProperty(group, "Name"), CultureInfo.InvariantCulture);
                if ("CADROAD2".Equals(groupName, StringComparison.OrdinalIgnoreCase))
                {
                    ownedGroup = group;
                    ownedGroupCount++;
                }
            }
            if (ownedGroupCount != 1)
            {
                Log("MENUBAR_MOUNT_FAILED",
                    "Expected exactly one owned menu group; Actual=" +
                    ownedGroupCount.ToString(CultureInfo.InvariantCulture));
                return false;
            }

            object[] ownedMenus = ReadCollection(GetProperty(ownedGroup, "Menus"));
            object menuBar = GetProperty(application, "MenuBar");
            PartialCuiOwnedPopupMountPlan plan = PartialCuiOwnedPopupMountPlanner.Build(
                ownedMenus,
                ReadCollection(menuBar),
                WorkspacePopMenuPlanner.ExpectedPopupUids.Length,
                SameComIdentity);
            if (plan.IsAmbiguous)
            {
                Log("MENUBAR_MOUNT_FAILED", plan.Diagnostic);
                return false;
            }
            if (plan.IsAlreadyMounted)
            {
                // OwnedVisible reports the total number of menus in the owned group, not the
                // number just added.
                Log("MENUBAR_ALREADY_MOUNTED",
                    "OwnedVisible=" + ownedMenus.Length.ToString());
                return true;
            }

            for (int missingIndex = 0; missingIndex < plan.MissingIndexes.Length; missingIndex++)
            {
                // The insert position is re-read on each loop, so menus append in MissingIndexes
                // order. Example: with 10 bar entries and two missing menus, they go to positions
                // 10 and 11.
                Invoke(ownedMenus[plan.MissingIndexes[missingIndex]], "InsertInMenuBar", GetCount(menuBar));
            }
            PartialCuiOwnedPopupMountPlan verified = PartialCuiOwnedPopupMountPlanner.Build(
                ownedMenus,
                ReadCollection(GetProperty(application, "MenuBar")),
                WorkspacePopMenuPlanner.ExpectedPopupUids.Length,
                SameComIdentity);
            if (verified.IsAmbiguous || !verified.IsAlreadyMounted)
            {
                Log("MENUBAR_MOUNT_FAILED",
                    verified.IsAmbiguous
                        ? verified.Diagnostic
                        : "MissingAfterMount=" + verified.MissingIndexes.Length.ToString());
                return false;
            }
            Log("MENUBAR_MOUNTED",
                "Added=" + plan.MissingIndexes.Length.ToString() +
                "; OwnedVisible=" + ownedMenus.Length.ToString());
            return true;
        }

        /// <summary>
        /// Copies a late-bound collection into an array, reading Count once.
        /// </summary>
        private static object[] ReadCollection(object collection)
        {
            object[] values = new object[GetCount(collection)];
            for (int index = 0; index < values.Length; index++)
            {
                values[index] = GetIndexed(collection, index);
            }
            return values;
        }

        private static int GetCount(object collection)
        {
            return Convert.ToInt32(
                GetProperty(collection, "Count"), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Two runtime-callable wrappers can stand for the same COM object without being the same
        /// .NET reference, so identity is decided by comparing IUnknown pointers. Distinct objects
        /// that are not COM objects compare false.
        /// </summary>
        private static bool SameComIdentity(object left, object right)
        {
            if (ReferenceEquals(left, right)) { return true; }
            if (left == null || right == null) { return false; }
            if (!Marshal.IsComObject(left) || !Marshal.IsComObject(right)) { return false; }
            IntPtr leftIdentity = IntPtr.Zero;
            IntPtr rightIdentity = IntPtr.Zero;
            try
            {
                leftIdentity = Marshal.GetIUnknownForObject(left);
                rightIdentity = Marshal.GetIUnknownForObject(right);
                return leftIdentity == rightIdentity;
            }
            finally
            {
                // GetIUnknownForObject adds a reference to each pointer, so both are released in
                // every case.
                if (leftIdentity != IntPtr.Zero) { Marshal.Release(leftIdentity); }
                if (rightIdentity != IntPtr.Zero) { Marshal.Release(rightIdentity); }
            }
        }

        /// <summary>
        /// Prefers a static LoadPartialMenu on the application class. Otherwise it calls Load on
        /// the COM MenuGroups collection with the partial path.
        /// </summary>
        private static void LoadIntoCurrentSession(string partialPath)
        {
            MethodInfo load = typeof(AcAp).GetMethod(
                "LoadPartialMenu", BindingFlags.Public | BindingFlags.Static);
            if (load != null) { load.Invoke(null, new object[] { partialPath }); return; }
            Invoke(GetProperty(AcAp.AcadApplication, "MenuGroups"), "Load", partialPath);
        }

        /// <summary>
        /// Same scan as InspectOwnedMenuGroup, but a failure is logged and reported as not loaded.
        /// </summary>
        private static bool IsMenuGroupLoaded()
        {
            try
            {
                object groups = GetProperty(AcAp.AcadApplication, "MenuGroups");
                int count = Convert.ToInt32(
                    GetProperty(groups, "Count"), CultureInfo.InvariantCulture);
                for (int index = 0; index < count; index++)
                {
                    object group = GetIndexed(groups, index);
                    string name = Convert.ToString(
                        GetProperty(group, "Name"), CultureInfo.InvariantCulture);
                    if ("CADROAD2".Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch (Exception exception)
            {
                Log("PARTIAL_INSPECTION_FAILED", exception.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns an already loaded AcCui by simple name first. Otherwise Assembly.Load resolves
        /// it by name and throws when it cannot.
        /// </summary>
        private static Assembly FindAcCuiAssembly()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (string.Equals(assembly.GetName().Name, "AcCui",
                    StringComparison.OrdinalIgnoreCase))
                {
                    return assembly;
                }
            }
            return Assembly.Load("AcCui");
        }

        /// <summary>
        /// Uses a managed Item(int) indexer when the type has one. Otherwise it calls Item as a
        /// late-bound method, which is how COM collections expose items.
        /// </summary>
        private static object GetIndexed(object target, int index)
        {
            PropertyInfo item = target.GetType().GetProperty(
                "Item", BindingFlags.Public | BindingFlags.Instance, null,
                null, new Type[] { typeof(int) }, null);
            return item == null ? Invoke(target, "Item", index) : item.GetValue(target, new object[] { index });
        }

        /// <summary>
        /// InvokeMember works for managed objects and for COM objects through IDispatch. A null
        /// target throws ArgumentNullException instead of a reflection error.
        /// </summary>
        private static object GetProperty(object target, string name)
        {
            if (target == null) { throw new ArgumentNullException("target"); }
            return target.GetType().InvokeMember(name,
                BindingFlags.GetProperty, null, target, null, CultureInfo.InvariantCulture);
        }

        private static object Invoke(object target, string name, params object[] arguments)
        {
            if (target == null) { throw new ArgumentNullException("target"); }
            return target.GetType().InvokeMember(name,
                BindingFlags.InvokeMethod, null, target, arguments, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The backup goes beside the main file as its name plus .cadroad2-before-, a UTC timestamp
        /// to milliseconds ending in Z, and the original extension. Copying without overwrite means
        /// a name collision throws. The hash is only written to the log.
        /// </summary>
        private static string CreateBackup(string mainPath, string hash)
        {
            string directory = Path.GetDirectoryName(mainPath);
            string backupName = Path.GetFileNameWithoutExtension(mainPath) +
                ".cadroad2-before-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffZ", CultureInfo.InvariantCulture) +
                Path.GetExtension(mainPath);
            string backup = Path.Combine(directory, backupName);
            File.Copy(mainPath, backup, false);
            Log("MAIN_CUI_BACKUP", backup + "; Hash=" + hash);
            return backup;
        }

        /// <summary>
        /// BitConverter gives dash-separated uppercase byte pairs. Removing the dashes leaves 64
        /// hex characters.
        /// </summary>
        private static string ComputeHash(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha256 = SHA256.Create())
            {
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Appends one line of local timestamp, code and detail to CuiMenu.log under the user's
        /// AppData CadRoadReferenceCenterline folder, creating the folder on every call if needed.
        /// </summary>
        private static void Log(string code, string detail)
        {
            try
            {
                string directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "CadRoadReferenceCenterline");
                Directory.CreateDirectory(directory);
                File.AppendAllText(
                    Path.Combine(directory, "CuiMenu.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) +
                    " " + code + "; " + detail + Environment.NewLine);
            }
            catch
            {
                // Logging must never break document editing.
            }
        }
    }
}
