/*
 * Reconciles AutoCAD classic menus with the plug-in's menu definitions through late-bound
 * reflection calls. It adopts, refreshes, creates or removes a menu only when that menu's captured
 * content exactly matches a known plug-in structure. Each menu found by name in the menu bar or
 * the menus collection is read into a snapshot tree by Capture, then compared by Matches against a
 * definition built from PluginMenuGroupDefinition arrays or against fixed earlier layouts. There
 * are two flows: a single top-level menu with one submenu per group (TrySynchronize,
 * TryRemoveExactOwned), and one top-level menu per group (TrySynchronizeTopLevelMenus,
 * TryRemoveExactOwnedTopLevelMenus). Menus created during a failed build are removed before the
 * exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CadRoadReferenceCenterline.Plugin
{
    /// <summary>Synchronize a clearly owned AutoCAD classic menu while preserving unrecognized customized items.</summary>
    internal static class ClassicMenuSynchronizer
    {
        /// <summary>
        /// Kinds that ReadItemKind maps from the numeric Type property: 0 is Command, 1 is
        /// Separator and 2 is SubMenu. Any other value makes the capture fail.
        /// </summary>
        private enum MenuItemKind
        {
            Command,
            Separator,
            SubMenu
        }

        /// <summary>
        /// One menu entry, either captured from AutoCAD or expected. Macro is set only for Command
        /// and Children only for SubMenu; separators carry neither. In a captured item Macro is the
        /// raw macro text with its prefix, while in an expected item it is the bare command name
        /// that Matches compares against the parsed macro.
        /// </summary>
        private sealed class MenuItemSnapshot
        {
            internal readonly MenuItemKind Kind;
            internal readonly string Caption;
            internal readonly string Macro;
            internal readonly MenuSnapshot Children;

            internal MenuItemSnapshot(MenuItemKind kind, string caption, string macro, MenuSnapshot children)
            {
                Kind = kind;
                Caption = caption;
                Macro = macro;
                Children = children;
            }
        }

        /// <summary>
        /// Entries in menu order. Order is significant because Matches compares actual and expected
        /// items index by index.
        /// </summary>
        private sealed class MenuSnapshot
        {
            internal readonly List<MenuItemSnapshot> Items = new List<MenuItemSnapshot>();
        }

        /// <summary>
        /// A same-name menu that passed matching. Snapshot is kept so TryReplaceContents can
        /// restore it, and NeedsRefresh is true when the match was against a known legacy layout
        /// rather than the current definition.
        /// </summary>
        private sealed class MenuCandidate
        {
            internal readonly object Menu;
            internal readonly MenuSnapshot Snapshot;
            internal readonly bool NeedsRefresh;

            internal MenuCandidate(object menu, MenuSnapshot snapshot, bool needsRefresh)
            {
                Menu = menu;
                Snapshot = snapshot;
                NeedsRefresh = needsRefresh;
            }
        }

        /// <summary>
        /// Which prefix TryParseCommandMacro stripped from a macro: two literal characters with
        /// code 3, or the text "^C^C".
        /// </summary>
        private enum MacroPrefixStyle
        {
            Etx,
            Caret
        }

        /// <summary>
        /// All-or-nothing removal. Every group must resolve to exactly one menu that matches its
        /// flat definition and uses ETX macros before any menu is touched. One absent, customized
        /// or duplicated group leaves every menu in place and returns false.
        /// </summary>
        internal static bool TryRemoveExactOwnedTopLevelMenus(
            object menuBar,
            object menus,
            PluginMenuGroupDefinition[] groups,
            Action<string> log)
        {
            // Unlike the other entry points, missing input yields false instead of an
            // ArgumentNullException.
            if (menuBar == null || menus == null || groups == null) return false;
            object[] exact = new object[groups.Length];
            for (int index = 0; index < groups.Length; index++)
            {
                // The lookup returns true with a null menu when no same-name menu exists, so the
                // null check is what turns an absent group into an incomplete set.
                if (!TryFindDirectLegacyEtxMenu(menuBar, menus, groups[index], log, out exact[index]) || exact[index] == null)
                {
                    SafeLog(log, "Legacy detected but the six-menu fingerprint is incomplete or customized; preserved all candidates.");
                    return false;
                }
            }
            // Removal starts only after the whole set was verified. Both calls go through
            // TryInvoke, so their failures are swallowed and the true result does not report
            // whether they succeeded.
            for (int index = 0; index < exact.Length; index++)
            {
                TryInvoke(exact[index], "RemoveFromMenuBar");
                TryInvoke(exact[index], "Delete");
            }
            SafeLog(log, "Legacy detected/removed: exact six COM-owned top-level menus.");
            return true;
        }

        /// <summary>
        /// Scans menuBar and then menus for items whose Name equals group.Title, ignoring case. It
        /// accepts one distinct object whose content matches BuildDirectDefinition and whose
        /// commands all start with two code-3 characters. The same object seen in both collections
        /// counts once. It returns true with a null result when nothing has the name. Read errors
        /// from the collections are not caught here and reach the caller.
        /// </summary>
        private static bool TryFindDirectLegacyEtxMenu(object menuBar, object menus, PluginMenuGroupDefinition group, Action<string> log, out object exact)
        {
            exact = null;
            MenuSnapshot expected = BuildDirectDefinition(group);
            bool ambiguousOrCustomized = false;
            for (int collectionIndex = 0; collectionIndex < 2; collectionIndex++)
            {
                object collection = collectionIndex == 0 ? menuBar : menus;
                int count = GetCount(collection);
                for (int itemIndex = 0; itemIndex < count; itemIndex++)
                {
                    object item = GetIndexedProperty(collection, "Item", itemIndex);
                    if (!string.Equals(GetProperty(item, "Name") as string, group.Title, StringComparison.OrdinalIgnoreCase)) continue;
                    MenuSnapshot snapshot;
                    string ignored;
                    // AllCommandsUseLiteralEtx is needed on top of Matches because Matches also
                    // accepts the caret style.
                    if (!TryCapture(item, out snapshot, out ignored) || !Matches(snapshot, expected) || !AllCommandsUseLiteralEtx(snapshot))
                        ambiguousOrCustomized = true;
                    else if (exact != null && exact != item)
                        ambiguousOrCustomized = true;
                    else
                        exact = item;
                }
            }
            if (ambiguousOrCustomized)
            {
                SafeLog(log, "Same-name menu is not an exact legacy ETX-owned menu and was preserved: " + group.Title);
                exact = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Walks the tree recursively and ignores separators. For example, a macro made of two
        /// code-3 characters followed by RDAREA passes, while "^C^CRDAREA" or a one-character macro
        /// fails the whole snapshot.
        /// </summary>
        private static bool AllCommandsUseLiteralEtx(MenuSnapshot snapshot)
        {
            for (int index = 0; index < snapshot.Items.Count; index++)
            {
                MenuItemSnapshot item = snapshot.Items[index];
                if (item.Kind == MenuItemKind.SubMenu)
                {
                    if (item.Children == null || !AllCommandsUseLiteralEtx(item.Children)) return false;
                }
                else if (item.Kind == MenuItemKind.Command && (string.IsNullOrEmpty(item.Macro) || item.Macro.Length < 2 || item.Macro[0] != 3 || item.Macro[1] != 3))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs in two phases. First every group is resolved, and any customized or ambiguous group
        /// aborts with an empty array before anything changes. Then missing menus are created and
        /// all menus are re-inserted in group order. On success, synchronizedMenus[i] is the menu
        /// for groups[i].
        /// </summary>
        internal static bool TrySynchronizeTopLevelMenus(
            object menuBar,
            object menus,
            PluginMenuGroupDefinition[] groups,
            Func<string, string> buildCommandMacro,
            Action<string> log,
            out object[] synchronizedMenus)
        {
            if (menuBar == null) throw new ArgumentNullException("menuBar");
            if (menus == null) throw new ArgumentNullException("menus");
            if (groups == null) throw new ArgumentNullException("groups");
            if (buildCommandMacro == null) throw new ArgumentNullException("buildCommandMacro");
            // After the lookup loop, a null slot means no same-name menu exists for that group,
            // and the next loop creates it.
            object[] desired = new object[groups.Length];
            for (int index = 0; index < groups.Length; index++)
            {
                if (!TryFindDirectMenu(menuBar, menus, groups[index], log, out desired[index]))
                {
                    synchronizedMenus = new object[0];
                    return false;
                }
            }
            // Tracks only menus made by this call, so the rollback never deletes a pre-existing
            // adopted menu.
            List<object> created = new List<object>();
            try
            {
                for (int index = 0; index < groups.Length; index++)
                {
                    if (desired[index] == null)
                    {
                        desired[index] = Invoke(menus, "Add", new object[] { groups[index].Title });
                        created.Add(desired[index]);
                        PopulateDirect(desired[index], groups[index], buildCommandMacro, log);
                    }
                }
                // Each menu is taken off the bar and inserted at the current count, which is its
                // end. Processing groups A, B, C in order leaves A, B, C adjacent at the end of
                // the bar. Adopted existing menus are moved too.
                for (int index = 0; index < desired.Length; index++)
                {
                    TryInvoke(desired[index], "RemoveFromMenuBar");
                    Invoke(desired[index], "InsertInMenuBar", new object[] { GetCount(menuBar) });
                }
            }
            catch
            {
                // Only menus created here are removed. Moves already applied to adopted menus stay
                // as they are.
                for (int index = 0; index < created.Count; index++) { TryInvoke(created[index], "RemoveFromMenuBar"); TryInvoke(created[index], "Delete"); }
                throw;
            }
            synchronizedMenus = desired;
            SafeLog(log, "Synchronized six top-level classic menus in fixed product order.");
            return true;
        }

        /// <summary>
        /// Same search as the ETX variant, but any macro prefix style is accepted and read errors
        /// count as customization. A customized or ambiguous same-name menu makes it return false
        /// even when an exact match was also found. Returning true with a null result means the
        /// menu must be created.
        /// </summary>
        private static bool TryFindDirectMenu(object menuBar, object menus, PluginMenuGroupDefinition group, Action<string> log, out object synchronizedMenu)
        {
            synchronizedMenu = null;
            MenuSnapshot expected = BuildDirectDefinition(group);
            object exact = null;
            bool customized = false;
            for (int collectionIndex = 0; collectionIndex < 2; collectionIndex++)
            {
                object collection = collectionIndex == 0 ? menuBar : menus;
                int count = GetCount(collection);
                for (int index = 0; index < count; index++)
                {
                    object item;
                    try
                    {
                        item = GetIndexedProperty(collection, "Item", index);
                        if (!string.Equals(GetProperty(item, "Name") as string, group.Title, StringComparison.OrdinalIgnoreCase)) continue;
                        MenuSnapshot snapshot;
                        string ignored;
                        if (!TryCapture(item, out snapshot, out ignored) || !Matches(snapshot, expected)) { customized = true; continue; }
                    }
                    catch { customized = true; continue; }
                    // A second distinct matching object, for example one in menuBar and a
                    // different one in menus, is treated like a customized menu.
                    if (exact != null && exact != item) customized = true; else exact = item;
                }
            }
            if (customized)
            {
                SafeLog(log, "Same-name top-level menu is customized or ambiguous and was preserved: " + group.Title);
                return false;
            }
            synchronizedMenu = exact;
            return true;
        }

        /// <summary>
        /// Removes one top-level menu named menuName, but only when it matches the current
        /// definition or a known legacy layout and no other same-name menu conflicts with it.
        /// Returns true when there is nothing to remove. Returns false, touching nothing, when any
        /// same-name menu is unreadable, different or duplicated.
        /// </summary>
        internal static bool TryRemoveExactOwned(
            object menuBar,
            object menus,
            string menuName,
            PluginMenuGroupDefinition[] currentGroups,
            Action<string> log)
        {
            if (menuBar == null || menus == null || currentGroups == null)
                throw new ArgumentNullException("Classic menu removal input is missing.");

            MenuSnapshot currentDefinition = BuildCurrentDefinition(currentGroups);
            bool ambiguousOrCustomized = false;
            bool uncertain = false;
            MenuCandidate menuBarCandidate = FindCandidate(
                menuBar, menuName, currentDefinition, log, ref ambiguousOrCustomized, ref uncertain);
            // Once the menu bar scan has found two distinct matches, the menus collection is not
            // scanned.
            MenuCandidate menusCandidate = uncertain
                ? null
                : FindCandidate(menus, menuName, currentDefinition, log, ref ambiguousOrCustomized, ref uncertain);

            // The same menu usually appears in both collections. Two different objects mean it is
            // unclear which one is owned.
            if (!uncertain && menuBarCandidate != null && menusCandidate != null &&
                !ReferenceEquals(menuBarCandidate.Menu, menusCandidate.Menu))
                uncertain = true;
            if (uncertain || ambiguousOrCustomized)
            {
                SafeLog(log, "Previous same-name menu was ambiguous or customized; it was preserved.");
                return false;
            }
            // The menu bar candidate is preferred. When both exist they are the same object here.
            MenuCandidate target = menuBarCandidate ?? menusCandidate;
            if (target == null) return true;
            TryInvoke(target.Menu, "RemoveFromMenuBar");
            // Delete goes through Invoke so a failure throws, while the preceding
            // RemoveFromMenuBar failure is ignored.
            Invoke(target.Menu, "Delete");
            SafeLog(log, "Removed an exact owned previous classic menu before hierarchy migration.");
            return true;
        }

        /// <summary>Build a classic submenu once and insert it in the menu bar. Customized same-name content is preserved.</summary>
        internal static bool TrySynchronize(
            object menuBar,
            object menus,
            string menuName,
            PluginMenuGroupDefinition[] groups,
            Func<string, string> buildCommandMacro,
            Action<string> log,
            out object synchronizedMenu)
        {
            if (menuBar == null) throw new ArgumentNullException("menuBar");
            if (menus == null) throw new ArgumentNullException("menus");
            if (groups == null) throw new ArgumentNullException("groups");
            if (buildCommandMacro == null) throw new ArgumentNullException("buildCommandMacro");

            synchronizedMenu = null;
            // The expected shape is one submenu per group holding that group's commands in order,
            // the same shape Populate builds.
            MenuSnapshot currentDefinition = BuildCurrentDefinition(groups);

            bool ambiguousOrCustomized = false;
            bool uncertain = false;
            MenuCandidate menuBarCandidate = FindCandidate(
                menuBar, menuName, currentDefinition, log, ref ambiguousOrCustomized, ref uncertain);
            MenuCandidate menusCandidate = null;
            if (!uncertain)
            {
                menusCandidate = FindCandidate(
                    menus, menuName, currentDefinition, log, ref ambiguousOrCustomized, ref uncertain);
            }

            if (!uncertain && menuBarCandidate != null && menusCandidate != null &&
                !ReferenceEquals(menuBarCandidate.Menu, menusCandidate.Menu))
                uncertain = true;
            // Only ambiguity blocks this path. A customized same-name menu next to an exact
            // candidate does not stop the candidate from being adopted below.
            if (uncertain)
            {
                SafeLog(log, "Multiple same-name owned-menu candidates were found; none was modified.");
                return false;
            }

            MenuCandidate target = menuBarCandidate ?? menusCandidate;
            // A candidate found in the menu bar is already shown. One found only in menus still
            // has to be inserted.
            bool targetIsInMenuBarCollection = menuBarCandidate != null;

            if (target != null)
            {
                // A legacy layout is rebuilt in place. When that fails, TryReplaceContents has
                // already restored or removed the menu, and false is returned.
                if (target.NeedsRefresh)
                {
                    if (!TryReplaceContents(target.Menu, target.Snapshot, groups, buildCommandMacro, log))
                        return false;
                    SafeLog(log, "Refreshed an exact known legacy classic menu.");
                }
                else
                {
                    SafeLog(log, "Classic menu already matches the exact current definition.");
                }

                // Appends at the end of the bar, at index equal to the current count.
                if (!targetIsInMenuBarCollection)
                    Invoke(target.Menu, "InsertInMenuBar", new object[] { GetCount(menuBar) });

                synchronizedMenu = target.Menu;
                return true;
            }

            // No adoptable menu exists, but a same-name customized menu does, so no second
            // same-name menu is created.
            if (ambiguousOrCustomized)
            {
                SafeLog(log, "Same-name menu content is not an exact known plug-in structure; it was preserved and not adopted.");
                return false;
            }

            // Declared outside the try so the catch can remove a partly built menu if Populate or
            // InsertInMenuBar throws.
            object newMenu = null;
            try
            {
                newMenu = Invoke(menus, "Add", new object[] { menuName });
                Populate(newMenu, groups, buildCommandMacro, log);
                Invoke(newMenu, "InsertInMenuBar", new object[] { GetCount(menuBar) });
                synchronizedMenu = newMenu;
                SafeLog(log, "Created and inserted the current classic menu.");
                return true;
            }
            catch
            {
                if (newMenu != null)
                {
                    TryInvoke(newMenu, "RemoveFromMenuBar");
                    TryInvoke(newMenu, "Delete");
                }
                throw;
            }
        }

        /// <summary>
        /// Scans one collection. Entries that cannot be read are skipped silently. A same-name menu
        /// that cannot be captured, or that matches neither the current nor a legacy layout, sets
        /// collision. A second distinct match sets ambiguous and returns null at once, dropping the
        /// first match. The callers pass their ambiguousOrCustomized and uncertain flags as these
        /// two refs.
        /// </summary>
        private static MenuCandidate FindCandidate(
            object collection,
            string menuName,
            MenuSnapshot currentDefinition,
            Action<string> log,
            ref bool collision,
            ref bool ambiguous)
        {
            MenuCandidate result = null;
            int count = GetCount(collection);
            for (int index = 0; index < count; index++)
            {
                object item;
                string candidateName;
                try
                {
                    item = GetIndexedProperty(collection, "Item", index);
                    candidateName = GetProperty(item, "Name") as string;
                }
                catch
                {
                    // Unknown/unsupported entries may belong to AutoCAD or another plug-in.
                    continue;
                }

                if (!string.Equals(candidateName, menuName, StringComparison.OrdinalIgnoreCase))
                    continue;

                MenuSnapshot snapshot;
                string inspectError;
                if (!TryCapture(item, out snapshot, out inspectError))
                {
                    collision = true;
                    SafeLog(log, "Same-name menu type could not be inspected reliably; it was preserved: " + inspectError);
                    continue;
                }
                bool exact = Matches(snapshot, currentDefinition);
                // Legacy layouts are tried only when the current definition did not match, so an
                // exact current menu gets NeedsRefresh false.
                bool exactKnownLegacy = !exact && MatchesAnyKnownLegacy(snapshot);
                if (!exact && !exactKnownLegacy)
                {
                    collision = true;
                    continue;
                }

                if (result != null && !ReferenceEquals(result.Menu, item))
                {
                    ambiguous = true;
                    return null;
                }
                result = new MenuCandidate(item, snapshot, exactKnownLegacy);
            }
            return result;
        }


        /// <summary>
        /// Tries each fixed layout in turn and stops at the first match. Every builder returns a
        /// new snapshot, so the derived builders can edit their base without affecting later
        /// comparisons.
        /// </summary>
        private static bool MatchesAnyKnownLegacy(MenuSnapshot actual)
        {
            return Matches(actual, BuildImmediatelyPrecedingVisible26Definition())
                || Matches(actual, BuildRetiredPavement28Definition())
                || Matches(actual, BuildImmediatelyPrecedingSixGroup27Definition())
                || Matches(actual, BuildImmediatelyPrecedingSixGroup28Definition())
                || Matches(actual, BuildKnownSixGroup28Definition())
                || Matches(actual, BuildKnownSixGroup27Definition())
                || Matches(actual, BuildKnownSixGroup17Definition())
                || Matches(actual, BuildKnownLegacyDefinition(false))
                || Matches(actual, BuildKnownLegacyDefinition(true));
        }

        /// <summary>
        /// Six submenus with 3, 7, 12, 1, 1 and 2 commands, 26 in all.
        /// </summary>
        private static MenuSnapshot BuildImmediatelyPrecedingVisible26Definition()
        {
            MenuSnapshot snapshot = new MenuSnapshot();
            snapshot.Items.Add(SubMenu("道路工具(&R)", Items(
                Command("生成参考中线(&C)", "RDCENTERLINE"),
                Command("纬地宽度文件增加错车道(&W)", "RDWEIDIPASSINGBAY"),
                Command("直线/二维多段线合并(&D)", "RDMERGE2DPOLYLINE"))));
            snapshot.Items.Add(SubMenu("常用工具(&C)", Items(
                Command("单行文字居中(&C)", "RDTEXTCENTER"),
                Command("单行文字转多行(&T)", "RDTEXTTOMTEXT"),
                Command("任意单元合并成多段线(&M)", "RDMERGECURVES"),
                Command("删除多段线节点(&V)", "RDDELETEVERTEX"),
                Command("绘制坐标标注(&P)", "RDCOORDMARK"),
                Command("文字数值合计(&N)", "RDCALCSUM"),
                Command("查询区域面积(&A)", "RDAREA"))));
            snapshot.Items.Add(SubMenu("图层工具(&L)", Items(
                Command("打开全部图层(&O)", "RDLAYERALLON"),
                Command("关闭全部图层(&A)", "RDLAYEROFFALL"),
                Command("关闭对象图层(&F)", "RDLAYEROFFOBJECT"),
                Command("仅显对象图层(&I)", "RDLAYERISOLATE"),
                Command("锁定全部图层(&K)", "RDLAYERLOCKALL"),
                Command("解锁全部图层(&U)", "RDLAYERUNLOCKALL"),
                Command("锁定对象图层(&J)", "RDLAYERLOCKOBJECT"),
                Command("解锁对象图层(&N)", "RDLAYERUNLOCKOBJECT"),
                Command("冻结全部图层(&Z)", "RDLAYERFREEZEALL"),
                Command("解冻全部图层(&T)", "RDLAYERTHAWALL"),
                Command("冻结对象图层(&B)", "RDLAYERFREEZEOBJECT"),
                Command("解冻对象图层(&D)", "RDLAYERTHAWOBJECT"))));
            snapshot.Items.Add(SubMenu("挡土墙工具(&W)", Items(Command("绘制挡土墙断面(&W)", "RDWALL"))));
            snapshot.Items.Add(SubMenu("批量打印(&B)", Items(Command("打开批量打印(&B)", "RDBATCHPLOT"))));
            snapshot.Items.Add(SubMenu("帮助(&H)", Items(
                Command("快捷键设置(&K)", "RDSHORTCUT"),
                Command("关于/帮助(&A)", "RDCABOUT"))));
            return snapshot;
        }

        /// <summary>
        /// Starts from the 28-command six-group layout and removes the second command (RDWALLCALC)
        /// of the fourth submenu, giving 27 commands.
        /// </summary>
        private static MenuSnapshot BuildImmediatelyPrecedingSixGroup27Definition()
        {
            MenuSnapshot snapshot = BuildImmediatelyPrecedingSixGroup28Definition();
            snapshot.Items[3].Children.Items.RemoveAt(1);
            return snapshot;
        }

        /// <summary>
        /// The 26-command layout with two commands appended to the first submenu, giving 28
        /// commands.
        /// </summary>
        private static MenuSnapshot BuildRetiredPavement28Definition()
        {
            MenuSnapshot snapshot = BuildImmediatelyPrecedingVisible26Definition();
            snapshot.Items[0].Children.Items.Add(Command("公路沥青路面计算(&H)", "RDPAVEMENTHIGHWAY"));
            snapshot.Items[0].Children.Items.Add(Command("城市道路沥青路面计算(&U)", "RDPAVEMENTURBAN"));
            return snapshot;
        }

        /// <summary>
        /// Six submenus with 3, 7, 11, 2, 2 and 3 commands, 28 in all.
        /// </summary>
        private static MenuSnapshot BuildImmediatelyPrecedingSixGroup28Definition()
        {
            MenuSnapshot snapshot = new MenuSnapshot();
            snapshot.Items.Add(SubMenu("道路工具(&R)", Items(
                Command("生成参考中线(&C)", "RDCENTERLINE"),
                Command("纬地宽度文件增加错车道(&W)", "RDWEIDIPASSINGBAY"),
                Command("直线/二维多段线合并(&D)", "RDMERGE2DPOLYLINE"))));
            snapshot.Items.Add(SubMenu("常用工具(&C)", Items(
                Command("单行文字居中(&C)", "RDTEXTCENTER"),
                Command("单行文字转多行(&T)", "RDTEXTTOMTEXT"),
                Command("任意单元合并成多段线(&M)", "RDMERGECURVES"),
                Command("删除多段线节点(&V)", "RDDELETEVERTEX"),
                Command("绘制坐标标注(&P)", "RDCOORDMARK"),
                Command("文字数值合计(&N)", "RDCALCSUM"),
                Command("查询区域面积(&A)", "RDAREA"))));
            snapshot.Items.Add(SubMenu("图层工具(&L)", Items(
                Command("全部图层打开(&O)", "RDLAYERALLON"),
                Command("关闭全部图层(&A)", "RDLAYEROFFALL"),
                Command("关闭对象所在层(&F)", "RDLAYEROFFOBJECT"),
                Command("锁定全部图层(&K)", "RDLAYERLOCKALL"),
                Command("解锁全部图层(&U)", "RDLAYERUNLOCKALL"),
                Command("锁定对象所在层(&J)", "RDLAYERLOCKOBJECT"),
                Command("解锁对象所在层(&N)", "RDLAYERUNLOCKOBJECT"),
                Command("冻结全部图层(&Z)", "RDLAYERFREEZEALL"),
                Command("解冻全部图层(&T)", "RDLAYERTHAWALL"),
                Command("冻结对象所在层(&B)", "RDLAYERFREEZEOBJECT"),
                Command("解冻对象所在层(&D)", "RDLAYERTHAWOBJECT"))));
            snapshot.Items.Add(SubMenu("挡土墙工具(&W)", Items(
                Command("绘制挡土墙断面(&W)", "RDWALL"),
                Command("挡墙计算（未校核）(&C)", "RDWALLCALC"))));
            snapshot.Items.Add(SubMenu("批量打印(&B)", Items(
                Command("打开批量打印向导(&B)", "RDBATCHPLOT"),
                Command("打开批量打印向导-兼容入口(&X)", "RDBATCHPLOTEXEC"))));
            snapshot.Items.Add(SubMenu("帮助(&H)", Items(
                Command("快捷键设置(&K)", "RDSHORTCUT"),
                Command("应用快捷键设置(&P)", "RDSHORTCUTAPPLY"),
                Command("关于/帮助(&A)", "RDCABOUT"))));
            return snapshot;
        }

        /// <summary>
        /// The 27-command layout below with RDWALLCALC appended to the fourth submenu.
        /// </summary>
        private static MenuSnapshot BuildKnownSixGroup28Definition()
        {
            MenuSnapshot snapshot = BuildKnownSixGroup27Definition();
            snapshot.Items[3].Children.Items.Add(Command("挡墙计算（未校核）(&C)", "RDWALLCALC"));
            return snapshot;
        }

        /// <summary>
        /// Six submenus with 3, 5, 13, 1, 2 and 3 commands, 27 in all.
        /// </summary>
        private static MenuSnapshot BuildKnownSixGroup27Definition()
        {
            MenuSnapshot snapshot = new MenuSnapshot();
            snapshot.Items.Add(SubMenu("道路工具(&R)", Items(
                Command("生成参考中线(&C)", "RDCENTERLINE"),
                Command("曲线合并多段线(&M)", "RDMERGECURVES"),
                Command("删除多段线节点(&V)", "RDDELETEVERTEX"))));
            snapshot.Items.Add(SubMenu("常用工具(&C)", Items(
                Command("单行文字居中(&C)", "RDTEXTCENTER"),
                Command("单行文字转多行(&T)", "RDTEXTTOMTEXT"),
                Command("绘制坐标标志(&P)", "RDCOORDMARK"),
                Command("文字数值合计(&N)", "RDCALCSUM"),
                Command("查询区域面积(&A)", "RDAREA"))));
            snapshot.Items.Add(SubMenu("图层工具(&L)", Items(
                Command("图层隔离(&I)", "RDLAYERISOLATE"),
                Command("全部图层打开(&O)", "RDLAYERALLON"),
                Command("选定对象图层置为当前(&S)", "RDLAYERSETCURRENT"),
                Command("关闭全部图层(&A)", "RDLAYEROFFALL"),
                Command("关闭对象所在层(&F)", "RDLAYEROFFOBJECT"),
                Command("锁定全部图层(&K)", "RDLAYERLOCKALL"),
                Command("解锁全部图层(&U)", "RDLAYERUNLOCKALL"),
                Command("锁定对象所在层(&J)", "RDLAYERLOCKOBJECT"),
                Command("解锁对象所在层(&N)", "RDLAYERUNLOCKOBJECT"),
                Command("冻结全部图层(&Z)", "RDLAYERFREEZEALL"),
                Command("解冻全部图层(&T)", "RDLAYERTHAWALL"),
                Command("冻结对象所在层(&B)", "RDLAYERFREEZEOBJECT"),
                Command("解冻对象所在层(&D)", "RDLAYERTHAWOBJECT"))));
            snapshot.Items.Add(SubMenu("挡土墙工具(&W)", Items(Command("绘制挡土墙断面(&W)", "RDWALL"))));
            snapshot.Items.Add(SubMenu("批量打印(&B)", Items(
                Command("生成批量打印计划(&B)", "RDBATCHPLOT"),
                Command("执行已审核打印计划(&X)", "RDBATCHPLOTEXEC"))));
            snapshot.Items.Add(SubMenu("帮助(&H)", Items(
                Command("快捷键设置(&K)", "RDSHORTCUT"),
                Command("应用快捷键设置(&P)", "RDSHORTCUTAPPLY"),
                Command("关于/帮助(&A)", "RDCABOUT"))));
            return snapshot;
        }

        /// <summary>
        /// Same as the 27-command layout except the third submenu keeps only three layer commands,
        /// 17 in all.
        /// </summary>
        private static MenuSnapshot BuildKnownSixGroup17Definition()
        {
            MenuSnapshot snapshot = new MenuSnapshot();
            snapshot.Items.Add(SubMenu("道路工具(&R)", Items(
                Command("生成参考中线(&C)", "RDCENTERLINE"),
                Command("曲线合并多段线(&M)", "RDMERGECURVES"),
                Command("删除多段线节点(&V)", "RDDELETEVERTEX"))));
            snapshot.Items.Add(SubMenu("常用工具(&C)", Items(
                Command("单行文字居中(&C)", "RDTEXTCENTER"),
                Command("单行文字转多行(&T)", "RDTEXTTOMTEXT"),
                Command("绘制坐标标志(&P)", "RDCOORDMARK"),
                Command("文字数值合计(&N)", "RDCALCSUM"),
                Command("查询区域面积(&A)", "RDAREA"))));
            snapshot.Items.Add(SubMenu("图层工具(&L)", Items(
                Command("图层隔离(&I)", "RDLAYERISOLATE"),
                Command("全部图层打开(&O)", "RDLAYERALLON"),
                Command("选定对象图层置为当前(&S)", "RDLAYERSETCURRENT"))));
            snapshot.Items.Add(SubMenu("挡土墙工具(&W)", Items(Command("绘制挡土墙断面(&W)", "RDWALL"))));
            snapshot.Items.Add(SubMenu("批量打印(&B)", Items(
                Command("生成批量打印计划(&B)", "RDBATCHPLOT"),
                Command("执行已审核打印计划(&X)", "RDBATCHPLOTEXEC"))));
            snapshot.Items.Add(SubMenu("帮助(&H)", Items(
                Command("快捷键设置(&K)", "RDSHORTCUT"),
                Command("应用快捷键设置(&P)", "RDSHORTCUTAPPLY"),
                Command("关于/帮助(&A)", "RDCABOUT"))));
            return snapshot;
        }

        /// <summary>
        /// Must stay in step with Populate, so that a menu created by this code matches on the next
        /// run instead of being treated as customized.
        /// </summary>
        private static MenuSnapshot BuildCurrentDefinition(PluginMenuGroupDefinition[] groups)
        {
            MenuSnapshot snapshot = new MenuSnapshot();
            for (int groupIndex = 0; groupIndex < groups.Length; groupIndex++)
            {
                PluginMenuGroupDefinition group = groups[groupIndex];
                MenuSnapshot children = new MenuSnapshot();
                for (int itemIndex = 0; itemIndex < group.Items.Length; itemIndex++)
                {
                    PluginMenuItemDefinition item = group.Items[itemIndex];
                    children.Items.Add(Command(item.ClassicCaption, item.Command));
                }
                snapshot.Items.Add(SubMenu(group.ClassicCaption, children));
            }
            return snapshot;
        }

        /// <summary>
        /// Flat command list with no submenus, the shape PopulateDirect builds for one top-level
        /// menu.
        /// </summary>
        private static MenuSnapshot BuildDirectDefinition(PluginMenuGroupDefinition group)
        {
            MenuSnapshot snapshot = new MenuSnapshot();
            for (int index = 0; index < group.Items.Length; index++)
                snapshot.Items.Add(Command(group.Items[index].ClassicCaption, group.Items[index].Command));
            return snapshot;
        }

        /// <summary>
        /// With brokenCommandPrefix the expected command names gain a leading "C". For example
        /// "^C^CCRDAREA" parses to CRDAREA and matches. Unlike the other layouts, this one has
        /// separators and commands at the top level.
        /// </summary>
        private static MenuSnapshot BuildKnownLegacyDefinition(bool brokenCommandPrefix)
        {
            string prefix = brokenCommandPrefix ? "C" : string.Empty;
            MenuSnapshot snapshot = new MenuSnapshot();

            snapshot.Items.Add(SubMenu("图形处理(&G)", Items(
                Command("生成参考中线(&C)", prefix + "RDCENTERLINE"),
                Command("曲线合并多段线(&M)", prefix + "RDMERGECURVES"),
                Command("删除多段线节点(&V)", prefix + "RDDELETEVERTEX"))));

            snapshot.Items.Add(SubMenu("文字与查询(&Q)", Items(
                Command("单行文字居中(&C)", prefix + "RDTEXTCENTER"),
                Command("单行文字转多行(&T)", prefix + "RDTEXTTOMTEXT"),
                Separator(),
                Command("绘制坐标标志(&P)", prefix + "RDCOORDMARK"),
                Command("文字数值合计(&N)", prefix + "RDCALCSUM"),
                Command("查询区域面积(&A)", prefix + "RDAREA"))));

            snapshot.Items.Add(SubMenu("图层工具(&L)", Items(
                Command("图层隔离(&I)", prefix + "RDLAYERISOLATE"),
                Command("全部图层打开(&O)", prefix + "RDLAYERALLON"),
                Command("选定对象图层置为当前(&S)", prefix + "RDLAYERSETCURRENT"))));

            snapshot.Items.Add(SubMenu("工程与输出(&E)", Items(
                Command("绘制挡土墙断面(&W)", prefix + "RDWALL"),
                Separator(),
                Command("生成批量打印计划(&B)", prefix + "RDBATCHPLOT"),
                Command("执行已审核打印计划(&X)", prefix + "RDBATCHPLOTEXEC"))));

            // The top level ends with a separator and two plain commands after the four submenus.
            snapshot.Items.Add(Separator());
            snapshot.Items.Add(Command("快捷键设置(&K)", prefix + "RDSHORTCUT"));
            snapshot.Items.Add(Command("关于/帮助(&A)", prefix + "RDCABOUT"));
            return snapshot;
        }

        /// <summary>
        /// Wraps the given items in a new snapshot, keeping their order.
        /// </summary>
        private static MenuSnapshot Items(params MenuItemSnapshot[] items)
        {
            MenuSnapshot snapshot = new MenuSnapshot();
            for (int index = 0; index < items.Length; index++)
                snapshot.Items.Add(items[index]);
            return snapshot;
        }

        /// <summary>
        /// For expected snapshots the macro slot holds the bare command name, not a full macro.
        /// </summary>
        private static MenuItemSnapshot Command(string caption, string command)
        {
            return new MenuItemSnapshot(MenuItemKind.Command, caption, command, null);
        }

        private static MenuItemSnapshot SubMenu(string caption, MenuSnapshot children)
        {
            return new MenuItemSnapshot(MenuItemKind.SubMenu, caption, null, children);
        }

        private static MenuItemSnapshot Separator()
        {
            return new MenuItemSnapshot(MenuItemKind.Separator, null, null, null);
        }

        /// <summary>
        /// Starts with no observed style, so the style rule in the overload below applies across
        /// one whole tree.
        /// </summary>
        private static bool Matches(MenuSnapshot actual, MenuSnapshot expected)
        {
            MacroPrefixStyle? ignoredObservedStyle = null;
            return Matches(actual, expected, ref ignoredObservedStyle);
        }

        /// <summary>
        /// Compares item count, kind, caption (ordinal and case-sensitive, including the
        /// accelerator marker) and, for commands, the parsed command name ignoring case. Separators
        /// are compared by kind only. observedStyle is passed by ref through the recursion, so one
        /// ETX command and one caret command anywhere in the same tree fail the match.
        /// </summary>
        private static bool Matches(MenuSnapshot actual, MenuSnapshot expected, ref MacroPrefixStyle? observedStyle)
        {
            if (actual.Items.Count != expected.Items.Count) return false;

            for (int index = 0; index < actual.Items.Count; index++)
            {
                MenuItemSnapshot actualItem = actual.Items[index];
                MenuItemSnapshot expectedItem = expected.Items[index];
                if (actualItem.Kind != expectedItem.Kind) return false;
                if (actualItem.Kind == MenuItemKind.Separator) continue;
                if (!string.Equals(actualItem.Caption, expectedItem.Caption, StringComparison.Ordinal)) return false;

                if (actualItem.Kind == MenuItemKind.SubMenu)
                {
                    // Captured submenus always carry children from Capture. The null check covers
                    // the expected side.
                    if (actualItem.Children == null || expectedItem.Children == null ||
                        !Matches(actualItem.Children, expectedItem.Children, ref observedStyle))
                        return false;
                    continue;
                }

                string command;
                MacroPrefixStyle style;
                if (!TryParseCommandMacro(actualItem.Macro, out command, out style) ||
                    !string.Equals(command, expectedItem.Macro, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // Current and legacy plug-in menus are homogeneous. Do not let one recognized
                // item make the remainder of a customized menu eligible for replacement.
                if (observedStyle.HasValue && observedStyle.Value != style) return false;
                observedStyle = style;
            }
            return true;
        }

        /// <summary>
        /// Examples: "^C^CRDAREA " gives RDAREA in caret style after trimming, "^c^cRDAREA" is
        /// accepted because the check ignores case, "^C^CRDAREA X" fails because of the inner
        /// space, and "RDAREA" fails because it has no prefix. The ETX form is checked first.
        /// </summary>
        private static bool TryParseCommandMacro(string macro, out string command, out MacroPrefixStyle style)
        {
            command = null;
            style = MacroPrefixStyle.Etx;
            if (string.IsNullOrEmpty(macro)) return false;

            string body;
            if (macro.Length >= 2 && macro[0] == (char)3 && macro[1] == (char)3)
            {
                body = macro.Substring(2);
                style = MacroPrefixStyle.Etx;
            }
            else if (macro.StartsWith("^C^C", StringComparison.OrdinalIgnoreCase))
            {
                body = macro.Substring(4);
                style = MacroPrefixStyle.Caret;
            }
            else
            {
                return false;
            }

            // Only trailing whitespace is trimmed. A space right after the prefix stays in the
            // body and rejects the macro.
            body = body.TrimEnd(new char[] { ' ', '\t', '\r', '\n' });
            if (body.Length == 0 || body.IndexOfAny(new char[] { ' ', '\t', '\r', '\n' }) >= 0)
                return false;
            command = body;
            return true;
        }

        /// <summary>
        /// Converts any capture exception into false plus its message, so a same-name menu that
        /// cannot be read is logged and preserved instead of aborting the scan.
        /// </summary>
        private static bool TryCapture(object menu, out MenuSnapshot snapshot, out string error)
        {
            try
            {
                snapshot = Capture(menu);
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                snapshot = null;
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Recurses into submenus. A missing caption, macro or submenu object, or an unknown Type,
        /// throws instead of producing an incomplete snapshot, so a partly readable menu can never
        /// match.
        /// </summary>
        private static MenuSnapshot Capture(object menu)
        {
            MenuSnapshot snapshot = new MenuSnapshot();
            int count = GetCount(menu);
            for (int index = 0; index < count; index++)
            {
                object item = GetIndexedProperty(menu, "Item", index);
                MenuItemKind kind = ReadItemKind(item);
                // Separators are identified only by their Type value, and nothing else is read
                // from them.
                if (kind == MenuItemKind.Separator)
                {
                    // Never infer a native separator from caption/macro heuristics.
                    snapshot.Items.Add(Separator());
                    continue;
                }

                string caption = GetProperty(item, "Caption") as string;
                if (caption == null) throw new InvalidOperationException("Menu item caption is unavailable.");
                if (kind == MenuItemKind.Command)
                {
                    string macro = GetProperty(item, "Macro") as string;
                    if (macro == null) throw new InvalidOperationException("Menu command macro is unavailable.");
                    snapshot.Items.Add(new MenuItemSnapshot(kind, caption, macro, null));
                }
                else
                {
                    object child = GetProperty(item, "SubMenu");
                    if (child == null) throw new InvalidOperationException("Submenu object is unavailable.");
                    snapshot.Items.Add(new MenuItemSnapshot(kind, caption, null, Capture(child)));
                }
            }
            return snapshot;
        }

        /// <summary>
        /// Both the property read and the numeric conversion are rethrown as
        /// InvalidOperationException so TryCapture reports one message type.
        /// </summary>
        private static MenuItemKind ReadItemKind(object item)
        {
            object rawType;
            try { rawType = GetProperty(item, "Type"); }
            catch (Exception ex) { throw new InvalidOperationException("Menu item Type is unavailable.", ex); }

            int typeValue;
            try { typeValue = Convert.ToInt32(rawType); }
            catch (Exception ex) { throw new InvalidOperationException("Menu item Type is not numeric.", ex); }

            switch (typeValue)
            {
                case 0: return MenuItemKind.Command;
                case 1: return MenuItemKind.Separator;
                case 2: return MenuItemKind.SubMenu;
                default: throw new InvalidOperationException("Unknown menu item Type: " + typeValue + ".");
            }
        }

        /// <summary>
        /// Clears and repopulates the menu in place. If that fails, it clears again and rebuilds
        /// the snapshot taken before the change. If the rollback also fails, the menu is taken off
        /// the bar and deleted. Both failure paths return false without rethrowing.
        /// </summary>
        private static bool TryReplaceContents(
            object menu,
            MenuSnapshot snapshot,
            PluginMenuGroupDefinition[] groups,
            Func<string, string> buildCommandMacro,
            Action<string> log)
        {
            try
            {
                Clear(menu);
                Populate(menu, groups, buildCommandMacro, log);
                return true;
            }
            catch (Exception refreshError)
            {
                try
                {
                    Clear(menu);
                    Restore(menu, snapshot);
                    SafeLog(log, "Classic menu refresh failed; the typed previous content was restored: " + refreshError.Message);
                }
                catch (Exception rollbackError)
                {
                    TryInvoke(menu, "RemoveFromMenuBar");
                    TryInvoke(menu, "Delete");
                    SafeLog(log, "Classic menu refresh and rollback failed; only the proven owned partial menu was removed: " +
                        rollbackError.Message);
                }
                return false;
            }
        }

        private static void Clear(object menu)
        {
            // Deletes from the last index down so each deletion does not shift the items still to
            // visit. With a count of 3, items 2, 1 and 0 are deleted in that order.
            for (int index = GetCount(menu) - 1; index >= 0; index--)
                Invoke(GetIndexedProperty(menu, "Item", index), "Delete", new object[0]);
        }

        /// <summary>
        /// Adds one submenu per group at the group's index, then that group's commands at their
        /// item indexes, with macros from buildCommandMacro. An exception from Invoke propagates,
        /// while the optional properties are set best-effort.
        /// </summary>
        private static void Populate(
            object menu,
            PluginMenuGroupDefinition[] groups,
            Func<string, string> buildCommandMacro,
            Action<string> log)
        {
            for (int groupIndex = 0; groupIndex < groups.Length; groupIndex++)
            {
                PluginMenuGroupDefinition group = groups[groupIndex];
                object child = Invoke(menu, "AddSubMenu", new object[] { groupIndex, group.ClassicCaption });
                for (int itemIndex = 0; itemIndex < group.Items.Length; itemIndex++)
                {
                    PluginMenuItemDefinition item = group.Items[itemIndex];
                    object created = Invoke(child, "AddMenuItem", new object[]
                    {
                        itemIndex,
                        item.ClassicCaption,
                        buildCommandMacro(item.Command)
                    });
                    // The tag is "CADROAD2_" plus the command name, for example CADROAD2_RDAREA.
                    SetOptionalProperty(created, "TagString", "CADROAD2_" + item.Command);
                    SetOptionalProperty(created, "HelpString", item.ToolTip);
                    SetOptionalProperty(created, "Enable", true);
                    LogCreatedItem(created, item.Command, log);
                }
            }
        }

        /// <summary>
        /// Same per-item setup as Populate, but the commands go straight into the given menu with
        /// no submenu level.
        /// </summary>
        private static void PopulateDirect(object menu, PluginMenuGroupDefinition group, Func<string, string> buildCommandMacro, Action<string> log)
        {
            for (int itemIndex = 0; itemIndex < group.Items.Length; itemIndex++)
            {
                PluginMenuItemDefinition item = group.Items[itemIndex];
                object created = Invoke(menu, "AddMenuItem", new object[] { itemIndex, item.ClassicCaption, buildCommandMacro(item.Command) });
                SetOptionalProperty(created, "TagString", "CADROAD2_" + item.Command);
                SetOptionalProperty(created, "HelpString", item.ToolTip);
                SetOptionalProperty(created, "Enable", true);
                LogCreatedItem(created, item.Command, log);
            }
        }

        /// <summary>
        /// Logs what AutoCAD reports back for a new item. Any property that cannot be read shows as
        /// a placeholder instead of throwing.
        /// </summary>
        private static void LogCreatedItem(object item, string command, Action<string> log)
        {
            if (log == null || item == null) return;
            SafeLog(log, "Entry read-back: Command=" + command +
                "; Macro=" + ReadOptionalProperty(item, "Macro") +
                "; TagString=" + ReadOptionalProperty(item, "TagString") +
                "; HelpString=" + ReadOptionalProperty(item, "HelpString") +
                "; Enable=" + ReadOptionalProperty(item, "Enable") + ".");
        }

        private static string ReadOptionalProperty(object target, string name)
        {
            try
            {
                object value = GetProperty(target, name);
                // Code-3 characters are replaced with <ETX> so the macro prefix is visible in the
                // log text.
                return value == null ? "<null>" : Convert.ToString(value).Replace("\u0003", "<ETX>");
            }
            catch (Exception ex) { return "<unavailable:" + ex.GetType().Name + ">"; }
        }

        private static void SetOptionalProperty(object target, string name, object value)
        {
            // Any failure to set the property is ignored, so items still get created where a
            // property is unsupported.
            try { target.GetType().InvokeMember(name, BindingFlags.SetProperty, null, target, new object[] { value }); }
            catch { }
        }

        /// <summary>
        /// Rebuilds the items at their original indexes, recursing into submenus. Macros are the
        /// raw captured text, so their prefixes come back unchanged. Only caption, macro and
        /// structure were captured, so other item properties are not restored.
        /// </summary>
        private static void Restore(object menu, MenuSnapshot snapshot)
        {
            for (int index = 0; index < snapshot.Items.Count; index++)
            {
                MenuItemSnapshot item = snapshot.Items[index];
                switch (item.Kind)
                {
                    case MenuItemKind.Command:
                        Invoke(menu, "AddMenuItem", new object[] { index, item.Caption, item.Macro });
                        break;
                    case MenuItemKind.SubMenu:
                        object child = Invoke(menu, "AddSubMenu", new object[] { index, item.Caption });
                        Restore(child, item.Children);
                        break;
                    case MenuItemKind.Separator:
                        Invoke(menu, "AddSeparator", new object[] { index });
                        break;
                    default:
                        throw new InvalidOperationException("Unknown snapshot item kind.");
                }
            }
        }

        private static int GetCount(object target)
        {
            // Reads Count through reflection and converts it to int. A failure throws.
            return Convert.ToInt32(GetProperty(target, "Count"));
        }

        private static object GetProperty(object target, string name)
        {
            return target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, null);
        }

        /// <summary>
        /// Calls Item as a method first. It falls back to an indexed property get when that member
        /// is missing, or when the COM call fails with that particular error code. Every other
        /// failure is rethrown.
        /// </summary>
        private static object GetIndexedProperty(object target, string name, int index)
        {
            try
            {
                return target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, new object[] { index });
            }
            catch (MissingMethodException)
            {
                return target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, new object[] { index });
            }
            catch (TargetInvocationException ex)
            {
                COMException comEx = ex.InnerException as COMException;
                if (comEx != null && comEx.ErrorCode == unchecked((int)0x80020003))
                {
                    return target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, new object[] { index });
                }
                throw;
            }
        }

        private static object Invoke(object target, string name, params object[] arguments)
        {
            // Late-bound method call. Exceptions from the target come back wrapped by reflection.
            return target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, arguments);
        }

        private static void TryInvoke(object target, string name)
        {
            // Calls a parameterless method and ignores any failure. It is used for cleanup steps
            // whose failure must not hide the original error.
            try { Invoke(target, name, new object[0]); }
            catch { }
        }

        private static void SafeLog(Action<string> log, string message)
        {
            // A null log disables logging. An exception thrown by the log delegate itself still
            // propagates.
            if (log != null) log(message);
        }
    }
}
