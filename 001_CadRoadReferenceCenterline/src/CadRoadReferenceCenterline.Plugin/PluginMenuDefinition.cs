/*
 * Declares the plugin's command menu as static data: immutable item and group records, the ribbon
 * and menu groups in Groups, a second grouping for a single-root classic menu, and help strings.
 * Item builds each entry and lets a UserCommandCatalog match replace the passed ribbon text and
 * tooltip. LegacySingleRootClassicGroups is assembled by looking each command up in Groups through
 * ClassicGroup and FindItem, so it reuses those item objects and depends on Groups being
 * initialized first. GetRibbonRowCount and GetMaximumRibbonRowCount turn the zero-based RibbonRow
 * values into row counts.
 */
using CadRoadReferenceCenterline.CoreSettings;

using System;

namespace CadRoadReferenceCenterline.Plugin
{
    /// <summary>
    /// One menu entry. All values are fixed in the constructor and have private setters, so an
    /// instance can be shared between several groups without either side changing it.
    /// </summary>
    internal sealed class PluginMenuItemDefinition
    {
        /// <summary>
        /// ribbonRow is a zero-based row index that GetRibbonRowCount reads; classicCaption carries
        /// the Windows menu access-key marker such as "(&amp;C)", while ribbonText does not.
        /// </summary>
        internal PluginMenuItemDefinition(
            string ribbonText,
            string classicCaption,
            string command,
            int ribbonRow,
            string toolTip)
        {
            RibbonText = ribbonText;
            ClassicCaption = classicCaption;
            Command = command;
            RibbonRow = ribbonRow;
            // A null or empty tooltip falls back to the ribbon text plus the command in
            // parentheses. For example, ribbonText "X" with command "RDAREA" gives "X (RDAREA)".
            // The explicit tooltips in Groups already end with that same suffix.
            ToolTip = string.IsNullOrEmpty(toolTip)
                ? ribbonText + " (" + command + ")"
                : toolTip;
        }

        internal string RibbonText { get; private set; }
        internal string ClassicCaption { get; private set; }
        internal string Command { get; private set; }
        internal int RibbonRow { get; private set; }
        internal string ToolTip { get; private set; }
    }

    /// <summary>
    /// A named set of entries. Title is used for the ribbon, and ClassicCaption, with its
    /// access-key marker, is used for the classic menu.
    /// </summary>
    internal sealed class PluginMenuGroupDefinition
    {
        internal PluginMenuGroupDefinition(
            string title,
            string classicCaption,
            PluginMenuItemDefinition[] items)
        {
            Title = title;
            ClassicCaption = classicCaption;
            Items = items;
        }

        internal string Title { get; private set; }
        internal string ClassicCaption { get; private set; }
        /// <summary>
        /// The array is stored as passed, not copied, so the group shares the caller's array.
        /// </summary>
        internal PluginMenuItemDefinition[] Items { get; private set; }
    }

    /// <summary>
    /// Static field initializers run in textual order, so fields that call Item, ClassicGroup or
    /// FindItem can only see the fields declared above them.
    /// </summary>
    internal static class PluginMenuDefinition
    {
        internal static readonly string RibbonTabTitle =
            "筑衡云道路CAD整合插件 1.0";

        internal static readonly string AboutTitle =
            "筑衡云道路CAD整合插件 1.0 - 关于/帮助";

        /// <summary>
        /// Plain strings with embedded \n line breaks. Nothing in this class builds or changes
        /// them.
        /// </summary>
        internal static readonly string LegacyDeveloperNotes =
            "CAD整合插件 1.0\n\n"
            + "RDCENTERLINE：保持第一条边方向，自动统一第二条边方向；"
            + "按两边较长者和用户精度确定含端点的共同采样数 N，"
            + "两边分别按自身真实全链弧长等分，再逐对取 XY 中点。"
            + "不进行 RDP、fillet 或道路规范圆顺；输出一条轻量多段线（LWPOLYLINE）。\n"
            + "RDWEIDIPASSINGBAY：直接修改纬地 WID 宽度文件增加错车道；修改前自动创建同目录时间戳备份。\n"
            + "RDMERGE2DPOLYLINE：仅合并直线、二维多段线和轻量多段线；"
            + "只有首尾顶点完全重合才合并，任一不重合整次拒绝；"
            + "输出传统二维多段线（POLYLINE）。\n"
            + "RDMERGECURVES：合并直线、开口多段线、圆弧和真正的样条；"
            + "直线/多段线保留原顶点与 bulge，圆弧精确转 bulge，"
            + "只有选中真正的 Spline 时才提示 0.01–5 CAD图纸单位离散精度。"
            + "端点精确重合时去重；不重合且间距不超过 10 时增加直线连接，超过 10 整次拒绝。"
            + "Circle、Ellipse、闭合对象和拟合/样条 Polyline2d 拒绝。"
            + "输出轻量多段线（LWPOLYLINE）。\n"
            + "RDDELETEVERTEX：删除多段线节点。\n"
            + "RDTEXTCENTER：选择一条 TEXT，将其定位点移动到用户两角定义的当前 UCS 矩形几何中心，并保留原对齐模式。"
            + "RDTEXTTOMTEXT：支持将一条或多条 TEXT 转为一个 MTEXT。\n"
            + "RDCOORDMARK / RDCALCSUM / RDAREA：标注与查询工具。\n"
            + "RDLAYERALLON：全部图层打开。\n"
            + "RDLAYERISOLATE / RDLAYERSETCURRENT：保留命令行兼容，未在菜单中显示。\n"
            + "RDLAYEROFFALL / RDLAYEROFFOBJECT：关闭全部或对象所在图层。\n"
            + "RDLAYERLOCKALL / RDLAYERUNLOCKALL / RDLAYERLOCKOBJECT / RDLAYERUNLOCKOBJECT：图层锁定与解锁。\n"
            + "RDLAYERFREEZEALL / RDLAYERTHAWALL / RDLAYERFREEZEOBJECT / RDLAYERTHAWOBJECT：图层冻结与解冻；当前层按安全规则保护。\n"
            + "RDWALL：已可用的重力式/衡重式挡土墙断面参数插值与几何绘图。\n"
            + "挡墙计算模块内部开发中，正式菜单未开放；"
            + "RDWALLCALC 仅保留内部兼容/开发命令行入口，未经完整规范闭合与工程复核，不得用于工程。\n"
            + "RDBATCHPLOT：打开批量打印窗口，可在基本打印设置和多文档打印之间直接切换；"
            + "RDBATCHPLOTEXEC 仅作为兼容命令行别名保留。默认每个图框一个 PDF；"
            + "已验证的块参照/外部参照图框和成功探测的 Word/Excel 自动纳入打印，无法确定的图框警告并跳过。"
            + "点击打印后程序自动复验文件、布局、图框和真实打印配置，无人工二次确认。\n"
            + "RDSHORTCUT / RDSHORTCUTAPPLY：设置并重新应用 AutoCAD 命令别名。\n"
            + "\n\n"
            + "道路工具：生成参考中线、纬地宽度文件增加错车道、直线/二维多段线合并。\n"
            + "常用工具：文字处理、曲线合并、节点编辑、坐标标注、数值合计和面积查询。\n"
            + "图层工具：图层显示、关闭、锁定、解锁、冻结与解冻。\n"
            + "挡土墙工具：绘制挡土墙断面。\n"
            + "PDF批量打印：批量输出图纸。\n"
            + "帮助：快捷键设置和本帮助。";

        internal static readonly string LegacyUserHelpText =
            "CAD整合插件 1.0\n\n"
            + "道路工具\n"
            + "生成参考中线：根据两侧边线生成参考中线。\n"
            + "纬地宽度文件增加错车道：修改纬地宽度文件。\n"
            + "直线/二维多段线合并：合并相连线段。\n\n"
            + "常用工具\n"
            + "单行文字居中：将单行文字居中。\n"
            + "单行文字转多行：转换文字对象。\n"
            + "任意单元合并成多段线：合并可连接曲线。\n"
            + "删除多段线节点：删除选定节点。\n"
            + "绘制坐标标注：绘制坐标标注。\n"
            + "文字数值合计：统计文字数值。\n"
            + "查询区域面积：查询封闭区域面积。\n\n"
            + "图层工具\n"
            + "打开全部图层：打开全部图层。\n"
            + "关闭全部图层：关闭全部图层。\n"
            + "关闭对象图层：关闭对象所在图层。\n"
            + "仅显对象图层：仅显示所选对象图层。\n"
            + "锁定全部图层：锁定全部图层。\n"
            + "解锁全部图层：解锁全部图层。\n"
            + "锁定对象图层：锁定对象所在图层。\n"
            + "解锁对象图层：解锁对象所在图层。\n"
            + "冻结全部图层：冻结全部图层。\n"
            + "解冻全部图层：解冻全部图层。\n"
            + "冻结对象图层：冻结对象所在图层。\n"
            + "解冻对象图层：解冻对象所在图层。\n\n"
            + "挡土墙工具\n"
            + "绘制挡土墙断面：绘制重力式或衡重式挡土墙断面。\n\n"
            + "PDF批量打印\n"
            + "批量打印：批量输出图纸。\n\n"
            + "帮助\n"
            + "快捷键设置：可为常用功能配置快捷命令，通常重启 AutoCAD 后生效。\n"
            + "关于/帮助：查看本功能说明。";

        /// <summary>
        /// Evaluated once, during type initialization, by passing the tab title to
        /// UserCommandCatalog.CreateUserHelpText.
        /// </summary>
        internal static readonly string AboutText =
            UserCommandCatalog.CreateUserHelpText(
                "筑衡云道路CAD整合插件 1.0");

        /// <summary>
        /// ribbonRow and toolTip are optional, so most layer and tool entries pass only three
        /// arguments. These entries land in row 0 and get the default tooltip, unless the catalog
        /// supplies one.
        /// </summary>
        private static PluginMenuItemDefinition Item(
            string ribbonText,
            string classicCaption,
            string command,
            int ribbonRow = 0,
            string toolTip = null)
        {
            // When the catalog knows the command, its DisplayName and Description replace the
            // passed ribbon text and tooltip. The classic caption, command and row always come
            // from the arguments. If the description is null or empty, the constructor's fallback
            // tooltip still applies, built from the display name.
            var definition = UserCommandCatalog.Find(command);
            return new PluginMenuItemDefinition(
                definition == null ? ribbonText : definition.DisplayName,
                classicCaption,
                command,
                ribbonRow,
                definition == null ? toolTip : definition.Description);
        }

        /// <summary>
        /// Builds a group whose items are in the same order as the commands given. Each item is
        /// looked up with FindItem rather than created anew, so classic entries share the text,
        /// tooltip and row of the matching Groups entry.
        /// </summary>
        private static PluginMenuGroupDefinition ClassicGroup(
            string title,
            string caption,
            params string[] commands)
        {
            // The array has exactly one slot per command, and every slot is filled, because
            // FindItem never returns null.
            PluginMenuItemDefinition[] items = new PluginMenuItemDefinition[commands.Length];
            for (int index = 0; index < commands.Length; index++)
            {
                items[index] = FindItem(commands[index]);
            }

            return new PluginMenuGroupDefinition(title, caption, items);
        }

        /// <summary>
        /// Searches every group in Groups in order, and returns the first item whose command
        /// matches. The match ignores case, so "rdwall" finds the RDWALL entry.
        /// </summary>
        private static PluginMenuItemDefinition FindItem(string command)
        {
            // Groups must already be assigned when this runs. If LegacySingleRootClassicGroups
            // were moved above Groups, Groups would still be null here and type initialization
            // would throw.
            for (int groupIndex = 0; groupIndex < Groups.Length; groupIndex++)
            {
                PluginMenuItemDefinition[] items = Groups[groupIndex].Items;
                for (int itemIndex = 0; itemIndex < items.Length; itemIndex++)
                {
                    PluginMenuItemDefinition item = items[itemIndex];
                    if (string.Equals(item.Command, command, StringComparison.OrdinalIgnoreCase))
                    {
                        return item;
                    }
                }
            }

            // A command that is not in Groups gets a new entry with the command name as ribbon
            // text and caption, in row 0. RDSHORTCUTAPPLY takes this path, though a catalog match
            // can still replace its display name and tooltip.
            return Item(command, command, command);
        }

        /// <summary>
        /// The main group list. Each group's items appear in the order they are shown. Only the
        /// layer group spreads its items over rows 0, 1 and 2, four per row. Every other entry
        /// stays in row 0, except the delete-vertex entry, whose row comes from UserCommandCatalog.
        /// </summary>
        internal static readonly PluginMenuGroupDefinition[] Groups =
            new PluginMenuGroupDefinition[]
            {
                new PluginMenuGroupDefinition(
                    "道路工具",
                    "道路工具(&R)",
                    new PluginMenuItemDefinition[]
                    {
                        Item(
                            "生成参考中线",
                            "生成参考中线(&C)",
                            "RDCENTERLINE",
                            0,
                            "保持第一条边方向，自动统一第二条边方向；"
                            + "由较长边和用户精度确定含端点的共同 N，"
                            + "两边各自按真实全链弧长等分并逐对取 XY 中点。"
                            + "不使用固定 600 点、RDP、fillet 或道路规范圆顺。"
                            + "输出轻量多段线。 (RDCENTERLINE)"),
                        Item(
                            "纬地宽度文件增加错车道",
                            "纬地宽度文件增加错车道(&W)",
                            "RDWEIDIPASSINGBAY",
                            0,
                            "直接修改所选纬地 WID 宽度文件；修改前自动创建同目录时间戳备份。 (RDWEIDIPASSINGBAY)"),
                        Item(
                            "直线/二维多段线合并",
                            "直线/二维多段线合并(&D)",
                            "RDMERGE2DPOLYLINE",
                            0,
                            "仅支持直线、二维多段线和轻量多段线；"
                            + "只有首尾顶点完全重合才合并，"
                            + "任一不重合整次拒绝；"
                            + "输出传统二维多段线（POLYLINE）。 "
                            + "(RDMERGE2DPOLYLINE)")
                    }),
                new PluginMenuGroupDefinition(
                    "常用工具",
                    "常用工具(&C)",
                    new PluginMenuItemDefinition[]
                    {
                        Item(
                            "单行文字居中",
                            "单行文字居中(&C)",
                            "RDTEXTCENTER",
                            0,
                            "选择一条 TEXT，将其定位点移动到用户两角定义的"
                            + "当前 UCS 矩形几何中心，并保留原对齐模式。"
                            + " (RDTEXTCENTER)"),
                        Item(
                            "单行文字转多行",
                            "单行文字转多行(&T)",
                            "RDTEXTTOMTEXT",
                            0,
                            "支持选择一条或多条 TEXT，"
                            + "按阅读顺序转为一个 MTEXT；"
                            + "成功后删除源 TEXT，失败时不做部分替换。"
                            + " (RDTEXTTOMTEXT)"),
                        Item(
                            "任意单元合并成多段线",
                            "任意单元合并成多段线(&M)",
                            "RDMERGECURVES",
                            0,
                            "支持直线、开口多段线、圆弧和真正的样条；"
                            + "直线/多段线保留原顶点与 bulge，圆弧精确转 bulge，"
                            + "只有真正的 Spline 才提示 0.01–5 CAD图纸单位离散精度。"
                            + "端点精确重合时去重；不重合且间距不超过 10 时增加直线连接，"
                            + "超过 10 整次拒绝。"
                            + "Circle、Ellipse、闭合对象和拟合/样条 Polyline2d 拒绝。"
                            + "输出轻量多段线。"
                            + " (RDMERGECURVES)"),
                        Item(
                            UserCommandCatalog.DeletePolylineVertexManagedProjection.RibbonText,
                            UserCommandCatalog.DeletePolylineVertexManagedProjection.ClassicMenuCaption,
                            UserCommandCatalog.DeletePolylineVertexManagedProjection.MenuCommand,
                            UserCommandCatalog.DeletePolylineVertexManagedProjection.RibbonRow),
                        Item("绘制坐标标注", "绘制坐标标注(&P)", "RDCOORDMARK"),
                        Item("文字数值合计", "文字数值合计(&N)", "RDCALCSUM"),
                        Item("查询区域面积", "查询区域面积(&A)", "RDAREA")
                    }),
                new PluginMenuGroupDefinition(
                    "图层工具",
                    "图层工具(&L)",
                    new PluginMenuItemDefinition[]
                    {
                        Item("打开全部图层", "打开全部图层(&O)", "RDLAYERALLON"),
                        Item("关闭全部图层", "关闭全部图层(&A)", "RDLAYEROFFALL"),
                        Item("关闭对象图层", "关闭对象图层(&F)", "RDLAYEROFFOBJECT"),
                        Item("仅显对象图层", "仅显对象图层(&I)", "RDLAYERISOLATE"),
                        Item("锁定全部图层", "锁定全部图层(&K)", "RDLAYERLOCKALL", 1),
                        Item("解锁全部图层", "解锁全部图层(&U)", "RDLAYERUNLOCKALL", 1),
                        Item("锁定对象图层", "锁定对象图层(&J)", "RDLAYERLOCKOBJECT", 1),
                        Item("解锁对象图层", "解锁对象图层(&N)", "RDLAYERUNLOCKOBJECT", 1),
                        Item("冻结全部图层", "冻结全部图层(&Z)", "RDLAYERFREEZEALL", 2),
                        Item("解冻全部图层", "解冻全部图层(&T)", "RDLAYERTHAWALL", 2),
                        Item("冻结对象图层", "冻结对象图层(&B)", "RDLAYERFREEZEOBJECT", 2),
                        Item("解冻对象图层", "解冻对象图层(&D)", "RDLAYERTHAWOBJECT", 2)
                    }),
                new PluginMenuGroupDefinition(
                    "挡土墙工具",
                    "挡土墙工具(&W)",
                    new PluginMenuItemDefinition[]
                    {
                        Item(
                            "挡土墙断面",
                            "绘制挡土墙断面(&W)",
                            "RDWALL")
                    }),
                new PluginMenuGroupDefinition(
                    "批量打印",
                    "批量打印(&B)",
                    new PluginMenuItemDefinition[]
                    {
                        Item(
                            "批量打印",
                            "打开批量打印(&B)",
                            "RDBATCHPLOT")
                    }),
                new PluginMenuGroupDefinition(
                    "帮助",
                    "帮助(&H)",
                    new PluginMenuItemDefinition[]
                    {
                        Item("快捷键设置", "快捷键设置(&K)", "RDSHORTCUT"),
                        Item("关于/帮助", "关于/帮助(&A)", "RDCABOUT")
                    })
            };

        /// <summary>
        /// A regrouping of the same commands into five groups for the classic menu. The group
        /// titles and membership differ from Groups, for example text and layer commands are merged
        /// into one group. It must stay declared after Groups because ClassicGroup reads Groups
        /// through FindItem.
        /// </summary>
        internal static readonly PluginMenuGroupDefinition[] LegacySingleRootClassicGroups =
            new PluginMenuGroupDefinition[]
            {
                ClassicGroup("批量打印", "批量打印(&B)", "RDBATCHPLOT"),
                ClassicGroup(
                    "道路与曲线",
                    "道路与曲线(&R)",
                    "RDCENTERLINE",
                    "RDWEIDIPASSINGBAY",
                    "RDMERGE2DPOLYLINE",
                    "RDMERGECURVES",
                    "RDDELETEVERTEX"),
                ClassicGroup(
                    "图层与文字",
                    "图层与文字(&L)",
                    "RDTEXTCENTER",
                    "RDTEXTTOMTEXT",
                    "RDCOORDMARK",
                    "RDCALCSUM",
                    "RDAREA",
                    "RDLAYERALLON",
                    "RDLAYEROFFALL",
                    "RDLAYEROFFOBJECT",
                    "RDLAYERLOCKALL",
                    "RDLAYERUNLOCKALL",
                    "RDLAYERLOCKOBJECT",
                    "RDLAYERUNLOCKOBJECT",
                    "RDLAYERFREEZEALL",
                    "RDLAYERTHAWALL",
                    "RDLAYERFREEZEOBJECT",
                    "RDLAYERTHAWOBJECT"),
                ClassicGroup("挡土墙", "挡土墙(&W)", "RDWALL"),
                ClassicGroup(
                    "设置与帮助",
                    "设置与帮助(&H)",
                    "RDSHORTCUT",
                    "RDSHORTCUTAPPLY",
                    "RDCABOUT")
            };

        /// <summary>
        /// Returns the highest RibbonRow in the group plus one, since rows are zero-based. Because
        /// the running maximum starts at 0, an empty group or one with negative rows still reports
        /// 1 row.
        /// </summary>
        internal static int GetRibbonRowCount(PluginMenuGroupDefinition group)
        {
            int rows = 0;
            for (int index = 0; index < group.Items.Length; index++)
            {
                PluginMenuItemDefinition item = group.Items[index];
                if (item.RibbonRow > rows)
                {
                    rows = item.RibbonRow;
                }
            }

            // For the layer group, the highest row is 2, so this returns 3.
            return rows + 1;
        }

        /// <summary>
        /// Takes the largest per-group row count across Groups. Since the layer group alone yields
        /// 3, the result for the shown data is at least 3.
        /// </summary>
        internal static int GetMaximumRibbonRowCount()
        {
            // Starting at 1 keeps the result at least one row, even if Groups were empty.
            int rows = 1;
            for (int index = 0; index < Groups.Length; index++)
            {
                int itemRows = GetRibbonRowCount(Groups[index]);
                if (itemRows > rows)
                {
                    rows = itemRows;
                }
            }

            return rows;
        }
    }
}
