/*
 * Builds the plugin's command catalog: a fixed array of command definitions, most written inline,
 * plus one delete-polyline-vertex entry whose name, command, category, summary and assignability
 * are read from generated feature catalogs. During type initialization the generated managed, help
 * and shortcut item arrays are searched and checked against fixed expectations, and any mismatch
 * throws InvalidOperationException, which the runtime surfaces as a TypeInitializationException.
 * Lookup methods filter the array by command name or category. The help builders turn the array
 * into titled sections and one text block. ShortcutBindingRules checks user shortcut bindings
 * against the same array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadRoad.FeatureCatalog.Generated;

namespace CadRoadReferenceCenterline.CoreSettings
{
    /// <summary>
    /// One command as shown to users; the properties are set only in the constructor. Category must
    /// equal one of UserCommandCatalog.Categories exactly, or GetByCategory and the help sections
    /// will not pick the command up.
    /// </summary>
    public sealed class UserCommandDefinition
    {
        public UserCommandDefinition(
            string displayName,
            string commandName,
            string category,
            string description,
            bool userAssignableShortcut)
        {
            DisplayName = displayName;
            CommandName = commandName;
            Category = category;
            Description = description;
            UserAssignableShortcut = userAssignableShortcut;
        }

        public string DisplayName { get; private set; }
        public string CommandName { get; private set; }
        public string Category { get; private set; }
        public string Description { get; private set; }
        public bool UserAssignableShortcut { get; private set; }
    }

    /// <summary>
    /// A title and a multi-line body, produced by CreateUserHelpSections and joined by
    /// CreateUserHelpText.
    /// </summary>
    public sealed class UserHelpSection
    {
        public UserHelpSection(string title, string body)
        {
            Title = title;
            Body = body;
        }

        public string Title { get; private set; }
        public string Body { get; private set; }
    }

    /// <summary>
    /// Bundles the three generated catalog items for the delete-polyline-vertex feature, once
    /// ResolveDeletePolylineVertexProjection has checked them together.
    /// </summary>
    internal sealed class DeletePolylineVertexCatalogProjection
    {
        internal DeletePolylineVertexCatalogProjection(
            ManagedFeatureCatalogItem managed,
            HelpCatalogItem help,
            ShortcutCatalogItem shortcut)
        {
            Managed = managed;
            Help = help;
            Shortcut = shortcut;
        }

        internal ManagedFeatureCatalogItem Managed { get; private set; }
        internal HelpCatalogItem Help { get; private set; }
        internal ShortcutCatalogItem Shortcut { get; private set; }
    }

    /// <summary>
    /// Same three-item bundle for a pavement feature, produced only by ResolvePavementProjection.
    /// </summary>
    internal sealed class PavementCatalogProjection
    {
        internal PavementCatalogProjection(
            ManagedFeatureCatalogItem managed,
            HelpCatalogItem help,
            ShortcutCatalogItem shortcut)
        {
            Managed = managed;
            Help = help;
            Shortcut = shortcut;
        }

        internal ManagedFeatureCatalogItem Managed { get; private set; }
        internal HelpCatalogItem Help { get; private set; }
        internal ShortcutCatalogItem Shortcut { get; private set; }
    }

    public static class UserCommandCatalog
    {
        /// <summary>
        /// A generated item counts as this feature only when both this ID and the command below
        /// match it. The command constant is also a case label in CreateHelpDetail.
        /// </summary>
        private const string DeletePolylineVertexFeatureId = "common.delete-polyline-vertex";
        private const string DeletePolylineVertexCommand = "RDDELETEVERTEX";

        /// <summary>
        /// Must stay declared above Commands. Static field initializers run in textual order, and
        /// Commands calls CreateDeletePolylineVertexDefinition, which reads this field. Placed
        /// after Commands, the field would still be null at that point and the initializer would
        /// throw NullReferenceException.
        /// </summary>
        private static readonly DeletePolylineVertexCatalogProjection
            DeletePolylineVertexProjectionCache =
                ResolveDeletePolylineVertexProjection(
                    ManagedFeatureCatalog.Items,
                    HelpCatalog.Items,
                    ShortcutCatalog.Items);

        /// <summary>
        /// Array order sets the order of commands inside each help section. Find returns the first
        /// match, so a duplicated command name would hide the later entry. D defaults the
        /// assignable flag to true, so every inline entry is assignable. The catalog entry takes
        /// its flag from the shortcut item, which the resolver requires to be Assignable.
        /// </summary>
        public static readonly UserCommandDefinition[] Commands = new[]
        {
            D("生成参考中线", "RDCENTERLINE", "道路工具", "根据两侧边线生成参考中线"),
            D("纬地宽度文件增加错车道", "RDWEIDIPASSINGBAY", "道路工具", "修改纬地宽度文件"),
            D("直线/二维多段线合并", "RDMERGE2DPOLYLINE", "道路工具", "合并相连线段"),

            D("单行文字居中", "RDTEXTCENTER", "常用工具", "将单行文字居中"),
            D("单行文字转多行", "RDTEXTTOMTEXT", "常用工具", "转换文字对象"),
            D("任意单元合并成多段线", "RDMERGECURVES", "常用工具", "合并可连接曲线"),
            CreateDeletePolylineVertexDefinition(),
            D("绘制坐标标注", "RDCOORDMARK", "常用工具", "绘制坐标标注"),
            D("文字数值合计", "RDCALCSUM", "常用工具", "统计文字数值"),
            D("查询区域面积", "RDAREA", "常用工具", "查询封闭区域面积"),

            D("打开全部图层", "RDLAYERALLON", "图层工具", "打开全部图层"),
            D("关闭全部图层", "RDLAYEROFFALL", "图层工具", "关闭全部图层"),
            D("关闭对象图层", "RDLAYEROFFOBJECT", "图层工具", "关闭对象所在图层"),
            D("仅显对象图层", "RDLAYERISOLATE", "图层工具", "仅显示所选对象图层"),
            D("锁定全部图层", "RDLAYERLOCKALL", "图层工具", "锁定全部图层"),
            D("解锁全部图层", "RDLAYERUNLOCKALL", "图层工具", "解锁全部图层"),
            D("锁定对象图层", "RDLAYERLOCKOBJECT", "图层工具", "锁定对象所在图层"),
            D("解锁对象图层", "RDLAYERUNLOCKOBJECT", "图层工具", "解锁对象所在图层"),
            D("冻结全部图层", "RDLAYERFREEZEALL", "图层工具", "冻结全部图层"),
            D("解冻全部图层", "RDLAYERTHAWALL", "图层工具", "解冻全部图层"),
            D("冻结对象图层", "RDLAYERFREEZEOBJECT", "图层工具", "冻结对象所在图层"),
            D("解冻对象图层", "RDLAYERTHAWOBJECT", "图层工具", "解冻对象所在图层"),

            D("绘制挡土墙断面", "RDWALL", "挡土墙工具", "绘制重力式或衡重式挡土墙断面"),
            D("绘制挡土墙立面", "RDWALLELEVATION", "挡土墙工具", "根据控制断面数据绘制挡土墙立面和对应断面"),

            D("批量打印", "RDBATCHPLOT", "PDF批量打印", "批量输出 PDF"),

            D("快捷键设置", "RDSHORTCUT", "帮助", "设置插件快捷命令"),
            D("关于/帮助", "RDCABOUT", "帮助", "查看功能帮助")
        };

        /// <summary>
        /// The order here is the order of the help sections. "全部命令" is the category of no command,
        /// so GetByCategory returns nothing for it, and CreateUserHelpSections skips it by name.
        /// </summary>
        public static readonly string[] Categories = new[]
        {
            "全部命令",
            "道路工具",
            "常用工具",
            "图层工具",
            "挡土墙工具",
            "PDF批量打印",
            "帮助"
        };

        /// <summary>
        /// Re-filters Commands on each enumeration rather than caching a list.
        /// </summary>
        public static IEnumerable<UserCommandDefinition> Assignable => Commands.Where(x => x.UserAssignableShortcut);

        /// <summary>
        /// The input is normalized with PluginSettings.NormalizeCommand and compared
        /// case-insensitively, so differently cased input finds the same entry. The normalization
        /// sits inside the lambda, so it runs once per compared element. Returns null when no
        /// command matches.
        /// </summary>
        public static UserCommandDefinition Find(string command)
        {
            return Commands.FirstOrDefault(x => string.Equals(x.CommandName, PluginSettings.NormalizeCommand(command), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Uses an exact, case-sensitive ordinal match against Category. An unknown category gives
        /// an empty sequence rather than an error.
        /// </summary>
        public static IEnumerable<UserCommandDefinition> GetByCategory(string category)
        {
            return Commands.Where(x => string.Equals(x.Category, category, StringComparison.Ordinal));
        }

        /// <summary>
        /// Produces the product title, a blank line, and then for each section its title, its body
        /// and a blank line. Parts are joined with Environment.NewLine.
        /// </summary>
        public static string CreateUserHelpText(string productTitle)
        {
            var lines = new List<string> { productTitle, string.Empty };
            foreach (var section in CreateUserHelpSections())
            {
                lines.Add(section.Title);
                lines.Add(section.Body);
                lines.Add(string.Empty);
            }
            // TrimEnd drops the line break and empty line left after the last section, so the text
            // ends on the last body line.
            return string.Join(Environment.NewLine, lines.ToArray()).TrimEnd(); 
        }

        /// <summary>
        /// Builds one section per category in Categories order, with the category name as its
        /// title, and then appends two fixed sections. Call CreateUserHelpText instead when one
        /// string is wanted.
        /// </summary>
        public static IEnumerable<UserHelpSection> CreateUserHelpSections()
        {
            var sections = new List<UserHelpSection>();
            foreach (var category in Categories.Where(x => x != "全部命令"))
            {
                var items = GetByCategory(category).ToArray();
                // A category with no commands gets no section, so no heading appears without
                // entries under it.
                if (items.Length == 0) continue;
                var body = new List<string>();
                foreach (var item in items)
                {
                    body.Add(item.DisplayName);
                    // Each command contributes its display name, its three-line detail text and a
                    // blank separator line.
                    body.Add(CreateHelpDetail(item.CommandName, item.Description));
                    body.Add(string.Empty);
                }
                // TrimEnd removes the blank separator after the last command in the category.
                sections.Add(new UserHelpSection(category, string.Join(Environment.NewLine, body.ToArray()).TrimEnd()));
            }

            // These two sections are always added after the category sections, whatever the
            // catalog holds.
            sections.Add(new UserHelpSection(
                "多标签（CAD2014以下）",
                "用途：在较早版本中为同时打开的图纸提供清晰的切换标签。" + Environment.NewLine +
                "基本操作：在帮助菜单中选择增加多标签功能；需要关闭时选择取消多标签功能。" + Environment.NewLine +
                "结果：打开的图纸显示为标签，点击标签即可切换图纸。CAD2014及以上版本请使用 AutoCAD 自带文件标签。"));

            sections.Add(new UserHelpSection(
                "获取更新与反馈",
                "微信公众号：路桥示例工坊（在微信内搜索）" + Environment.NewLine +
                "网站：www.roadtools.example"));
            return sections;
        }

        /// <summary>
        /// Maps a command name to a three-line text covering purpose, basic steps and result, using
        /// an exact, case-sensitive switch. The delete-vertex case takes its text from the
        /// generated help item. Names without a case get generic text built from
        /// fallbackDescription.
        /// </summary>
        private static string CreateHelpDetail(string commandName, string fallbackDescription)
        {
            switch (commandName)
            {
                case "RDCENTERLINE":
                    return "用途：根据道路两侧已有线形生成参考中线。\n" +
                           "基本操作：按命令行提示依次选择道路两侧线形并确认参数。\n" +
                           "结果：在图中生成一条对应的参考中线。";
                case "RDWEIDIPASSINGBAY":
                    return "用途：在纬地宽度文件中增加错车道数据。\n" +
                           "基本操作：选择需要处理的宽度文件，并按提示填写位置和宽度。\n" +
                           "结果：文件写入错车道数据，原文件会保留备份。";
                case "RDMERGE2DPOLYLINE":
                    return "用途：将首尾相接的直线或二维多段线合并。\n" +
                           "基本操作：选择需要连接的线段或多段线。\n" +
                           "结果：符合连接条件的对象合成为一条多段线。";
                case "RDTEXTCENTER":
                    return "用途：把单行文字准确放到指定区域中心。\n" +
                           "基本操作：选择单行文字，再指定矩形的两个对角点。\n" +
                           "结果：文字移动到矩形中心位置。";
                case "RDTEXTTOMTEXT":
                    return "用途：把单行文字整理为多行文字。\n" +
                           "基本操作：选择一条或多条需要转换的单行文字。\n" +
                           "结果：生成便于统一编辑的多行文字。";
                case "RDMERGECURVES":
                    return "用途：将可连接的线、圆弧和曲线合并为多段线。\n" +
                           "基本操作：按顺序选择需要合并的对象，并按提示确认。\n" +
                           "结果：连接条件满足时生成一条连续多段线。";
                // Returns the help item's Description, which is a different field from the Summary
                // used as that command's short description in
                // CreateDeletePolylineVertexDefinition.
                case DeletePolylineVertexCommand:
                    return DeletePolylineVertexHelpProjection.Description;
                case "RDCOORDMARK":
                    return "用途：在图中绘制坐标标注。\n" +
                           "基本操作：按提示选择标注位置、方向和需要标注的点。\n" +
                           "结果：在指定位置生成坐标文字和引线。";
                case "RDCALCSUM":
                    return "用途：汇总所选文字中的数值。\n" +
                           "基本操作：选择包含数值的文字，再指定结果文字放置区域。\n" +
                           "结果：在指定区域中心生成合计结果。";
                case "RDAREA":
                    return "用途：查询封闭边界的面积。\n" +
                           "基本操作：选择需要查询的闭合边界。\n" +
                           "结果：命令行显示该区域的面积信息。";
                case "RDLAYERALLON":
                    return "用途：恢复全部图层的可见状态。\n" +
                           "基本操作：直接执行功能。\n" +
                           "结果：图纸中的图层全部打开。";
                case "RDLAYEROFFALL":
                    return "用途：统一关闭图纸中的图层。\n" +
                           "基本操作：直接执行功能。\n" +
                           "结果：全部图层按关闭状态处理。";
                case "RDLAYEROFFOBJECT":
                    return "用途：关闭所选对象所在图层。\n" +
                           "基本操作：选择一个或多个对象。\n" +
                           "结果：这些对象所在图层被关闭。";
                case "RDLAYERISOLATE":
                    return "用途：只显示所选对象所在图层。\n" +
                           "基本操作：选择需要保留显示的对象。\n" +
                           "结果：其他图层隐藏，便于集中查看对象图层。";
                case "RDLAYERLOCKALL":
                    return "用途：锁定全部图层，防止误编辑。\n" +
                           "基本操作：直接执行功能。\n" +
                           "结果：图层对象仍可查看，但不能被修改。";
                case "RDLAYERUNLOCKALL":
                    return "用途：解除全部图层的锁定。\n" +
                           "基本操作：直接执行功能。\n" +
                           "结果：已锁定图层恢复可编辑状态。";
                case "RDLAYERLOCKOBJECT":
                    return "用途：锁定所选对象所在图层。\n" +
                           "基本操作：选择一个或多个对象。\n" +
                           "结果：这些对象所在图层被锁定。";
                case "RDLAYERUNLOCKOBJECT":
                    return "用途：解锁所选对象所在图层。\n" +
                           "基本操作：选择一个或多个对象。\n" +
                           "结果：这些对象所在图层恢复可编辑状态。";
                case "RDLAYERFREEZEALL":
                    return "用途：冻结全部图层以隐藏其内容。\n" +
                           "基本操作：直接执行功能。\n" +
                           "结果：图层全部进入冻结状态；当前图层会按安全方式切换后处理。";
                case "RDLAYERTHAWALL":
                    return "用途：解冻全部图层并恢复显示。\n" +
                           "基本操作：直接执行功能。\n" +
                           "结果：被冻结的图层恢复可见。";
                case "RDLAYERFREEZEOBJECT":
                    return "用途：冻结所选对象所在图层。\n" +
                           "基本操作：选择一个或多个对象。\n" +
                           "结果：这些对象所在图层被隐藏并停止参与显示。";
                case "RDLAYERTHAWOBJECT":
                    return "用途：解冻所选对象所在图层。\n" +
                           "基本操作：选择一个或多个对象。\n" +
                           "结果：这些对象所在图层恢复显示。";
                case "RDWALL":
                    return "用途：绘制重力式或衡重式挡土墙断面。\n" +
                           "基本操作：在窗口中选择墙型和墙高等参数后确认。\n" +
                           "结果：在图中生成对应的挡土墙断面。";
                case "RDWALLELEVATION":
                    return "用途：根据控制断面数据绘制挡土墙立面和对应断面。\n" +
                           "基本操作：按提示输入控制断面、绘图比例和泄水孔布置参数。\n" +
                           "结果：在图中生成挡土墙立面及各控制点对应的断面。";
                case "RDBATCHPLOT":
                    return "用途：一次输出多张图纸为 PDF。\n" +
                           "基本操作：在批量打印窗口中选择图框和打印设置后开始打印。\n" +
                           "结果：符合条件的图纸按设置输出为 PDF 文件。";
                case "RDSHORTCUT":
                    return "用途：设置常用功能的快捷命令。\n" +
                           "基本操作：在设置窗口中填写快捷命令并确认保存。\n" +
                           "结果：快捷命令写入设置；通常重新启动 AutoCAD 后生效。";
                case "RDCABOUT":
                    return "用途：查看本插件的功能说明。\n" +
                           "基本操作：打开本帮助窗口并滚动阅读各分类说明。\n" +
                           "结果：了解每项功能的适用场景和基本使用方式。";
                // Every entry now in Commands has its own case, so this branch only serves names
                // that have none. The fallback description is inserted between the purpose label
                // and a full stop.
                default:
                    return "用途：" + fallbackDescription + "。\n" +
                           "基本操作：按命令行提示选择需要处理的对象。\n" +
                           "结果：完成对应处理。";
            }
        }
        /// <summary>
        /// This getter and the two below only read the cache built at type initialization. They
        /// never re-run validation.
        /// </summary>
        internal static ManagedFeatureCatalogItem DeletePolylineVertexManagedProjection
        {
            get
            {
                return DeletePolylineVertexProjectionCache.Managed;
            }
        }

        internal static HelpCatalogItem DeletePolylineVertexHelpProjection
        {
            get
            {
                return DeletePolylineVertexProjectionCache.Help;
            }
        }

        internal static ShortcutCatalogItem DeletePolylineVertexShortcutProjection
        {
            get
            {
                return DeletePolylineVertexProjectionCache.Shortcut;
            }
        }

        /// <summary>
        /// Walks each generated array once, and throws InvalidOperationException if any array or
        /// element is null. A managed or shortcut item is a candidate when either its feature ID or
        /// its command equals the constants. It must then match on both, and be the only candidate,
        /// or the method throws. Returns only when all three items also pass their fixed property
        /// checks.
        /// </summary>
        internal static DeletePolylineVertexCatalogProjection ResolveDeletePolylineVertexProjection(
            ManagedFeatureCatalogItem[] managedItems,
            HelpCatalogItem[] helpItems,
            ShortcutCatalogItem[] shortcutItems)
        {
            if (managedItems == null || helpItems == null || shortcutItems == null)
            {
                throw new InvalidOperationException(
                    "The generated Feature Catalog projections must not be null.");
            }

            ManagedFeatureCatalogItem managedItem = null;
            for (int index = 0; index < managedItems.Length; index++)
            {
                ManagedFeatureCatalogItem candidate = managedItems[index];
                if (candidate == null)
                {
                    throw new InvalidOperationException(
                        "The generated Managed Feature Catalog contains a null item.");
                }

                bool idMatches = string.Equals(
                    candidate.FeatureId,
                    DeletePolylineVertexFeatureId,
                    StringComparison.Ordinal);
                bool commandMatches = string.Equals(
                    candidate.MenuCommand,
                    DeletePolylineVertexCommand,
                    StringComparison.Ordinal);

                if (idMatches || commandMatches)
                {
                    // Worked case: item A matches on both ID and command and is kept. Item B
                    // matches only on command, so idMatches is false and the method throws instead
                    // of skipping B. A second item matching on both also throws, because
                    // managedItem is already set.
                    if (!idMatches || !commandMatches || managedItem != null)
                    {
                        throw new InvalidOperationException(
                            "The generated Managed Pilot projection must contain exactly one matching ID and command.");
                    }

                    managedItem = candidate;
                }
            }

            // A missing match throws here too. The item must be visible in both the ribbon and the
            // classic menu, sit at ribbon row 0, hold order 7 in both the ribbon and the classic
            // menu, and have no separator before it in either.
            if (managedItem == null
                || !managedItem.RibbonVisible
                || !managedItem.ClassicMenuVisible
                || managedItem.RibbonRow != 0
                || managedItem.RibbonOrder != 7
                || managedItem.RibbonSeparatorBefore
                || managedItem.ClassicMenuOrder != 7
                || managedItem.ClassicMenuSeparatorBefore)
            {
                throw new InvalidOperationException(
                    "The generated Managed Pilot projection does not satisfy the frozen slot contract.");
            }

            HelpCatalogItem helpItem = null;
            for (int index = 0; index < helpItems.Length; index++)
            {
                HelpCatalogItem candidate = helpItems[index];
                if (candidate == null)
                {
                    throw new InvalidOperationException(
                        "The generated Help Feature Catalog contains a null item.");
                }

                // Help items are matched on feature ID alone; no command field is compared for
                // them.
                if (string.Equals(
                    candidate.FeatureId,
                    DeletePolylineVertexFeatureId,
                    StringComparison.Ordinal))
                {
                    if (helpItem != null)
                    {
                        throw new InvalidOperationException(
                            "The generated Help Pilot projection must contain exactly one item.");
                    }

                    helpItem = candidate;
                }
            }

            // A missing or hidden help item fails the same way, so the Description read in
            // CreateHelpDetail always comes from a visible item.
            if (helpItem == null || !helpItem.Visible)
            {
                throw new InvalidOperationException(
                    "The generated Help Pilot projection must contain exactly one visible item.");
            }

            ShortcutCatalogItem shortcutItem = null;
            for (int index = 0; index < shortcutItems.Length; index++)
            {
                ShortcutCatalogItem candidate = shortcutItems[index];
                if (candidate == null)
                {
                    throw new InvalidOperationException(
                        "The generated Shortcut Feature Catalog contains a null item.");
                }

                bool idMatches = string.Equals(
                    candidate.FeatureId,
                    DeletePolylineVertexFeatureId,
                    StringComparison.Ordinal);
                bool commandMatches = string.Equals(
                    candidate.Command,
                    DeletePolylineVertexCommand,
                    StringComparison.Ordinal);

                // Same two-key rule as the managed items: matching on only ID or only command, or
                // a second match, throws.
                if (idMatches || commandMatches)
                {
                    if (!idMatches || !commandMatches || shortcutItem != null)
                    {
                        throw new InvalidOperationException(
                            "The generated Shortcut Pilot projection must contain exactly one matching ID and command.");
                    }

                    shortcutItem = candidate;
                }
            }

            // Role must be exactly "primary" under an ordinal comparison. The item must be visible
            // and assignable, and DefaultAlias must be null; an empty string is not null and
            // fails.
            if (shortcutItem == null
                || !string.Equals(shortcutItem.Role, "primary", StringComparison.Ordinal)
                || !shortcutItem.Visible
                || !shortcutItem.Assignable
                || shortcutItem.DefaultAlias != null)
            {
                throw new InvalidOperationException(
                    "The generated Shortcut Pilot projection does not satisfy the frozen contract.");
            }

            return new DeletePolylineVertexCatalogProjection(
                managedItem,
                helpItem,
                shortcutItem);
        }

        /// <summary>
        /// A parameterized form of the delete-vertex resolver that applies the same null,
        /// uniqueness and two-key matching rules. It adds checks that place the item in the road
        /// category and group, both at order 0. For example, featureOrder 3 requires FeatureOrder,
        /// RibbonOrder and ClassicMenuOrder all to equal 3.
        /// </summary>
        internal static PavementCatalogProjection ResolvePavementProjection(
            ManagedFeatureCatalogItem[] managedItems,
            HelpCatalogItem[] helpItems,
            ShortcutCatalogItem[] shortcutItems,
            string featureId,
            string command,
            int featureOrder)
        {
            if (managedItems == null || helpItems == null || shortcutItems == null)
            {
                throw new InvalidOperationException(
                    "The generated Feature Catalog projections must not be null.");
            }

            ManagedFeatureCatalogItem managedItem = null;
            for (int index = 0; index < managedItems.Length; index++)
            {
                ManagedFeatureCatalogItem candidate = managedItems[index];
                if (candidate == null)
                {
                    throw new InvalidOperationException(
                        "The generated Managed Feature Catalog contains a null item.");
                }

                bool idMatches = string.Equals(
                    candidate.FeatureId,
                    featureId,
                    StringComparison.Ordinal);
                bool commandMatches = string.Equals(
                    candidate.MenuCommand,
                    command,
                    StringComparison.Ordinal);

                if (idMatches || commandMatches)
                {
                    if (!idMatches || !commandMatches || managedItem != null)
                    {
                        throw new InvalidOperationException(
                            "The generated pavement Managed projection must contain exactly one matching ID and command.");
                    }

                    managedItem = candidate;
                }
            }

            // CategoryDisplayName must equal the "道路工具" category used in Categories, so a
            // definition built from this item falls into that help section. The string operators
            // here compare ordinally and case-sensitively.
            if (managedItem == null
                || !managedItem.RibbonVisible
                || !managedItem.ClassicMenuVisible
                || managedItem.CategoryId != "road"
                || managedItem.CategoryDisplayName != "道路工具"
                || managedItem.CategoryOrder != 0
                || managedItem.GroupId != "road.main"
                || managedItem.GroupOrder != 0
                || managedItem.FeatureOrder != featureOrder
                || managedItem.RibbonRow != 0
                || managedItem.RibbonOrder != featureOrder
                || managedItem.RibbonSeparatorBefore
                || managedItem.ClassicMenuOrder != featureOrder
                || managedItem.ClassicMenuSeparatorBefore)
            {
                throw new InvalidOperationException(
                    "The generated pavement Managed projection does not satisfy the frozen Road Tools slot contract.");
            }

            HelpCatalogItem helpItem = null;
            for (int index = 0; index < helpItems.Length; index++)
            {
                HelpCatalogItem candidate = helpItems[index];
                if (candidate == null)
                {
                    throw new InvalidOperationException(
                        "The generated Help Feature Catalog contains a null item.");
                }

                // As with the delete-vertex help item, only the feature ID is compared.
                if (string.Equals(candidate.FeatureId, featureId, StringComparison.Ordinal))
                {
                    if (helpItem != null)
                    {
                        throw new InvalidOperationException(
                            "The generated pavement Help projection must contain exactly one item.");
                    }

                    helpItem = candidate;
                }
            }

            if (helpItem == null || !helpItem.Visible)
            {
                throw new InvalidOperationException(
                    "The generated pavement Help projection must be visible.");
            }

            ShortcutCatalogItem shortcutItem = null;
            for (int index = 0; index < shortcutItems.Length; index++)
            {
                ShortcutCatalogItem candidate = shortcutItems[index];
                if (candidate == null)
                {
                    throw new InvalidOperationException(
                        "The generated Shortcut Feature Catalog contains a null item.");
                }

                bool idMatches = string.Equals(
                    candidate.FeatureId,
                    featureId,
                    StringComparison.Ordinal);
                bool commandMatches = string.Equals(
                    candidate.Command,
                    command,
                    StringComparison.Ordinal);

                // A shortcut item that shares only the feature ID or only the command with the
                // requested feature throws rather than being ignored.
                if (idMatches || commandMatches)
                {
                    if (!idMatches || !commandMatches || shortcutItem != null)
                    {
                        throw new InvalidOperationException(
                            "The generated pavement Shortcut projection must contain exactly one matching ID and command.");
                    }

                    shortcutItem = candidate;
                }
            }

            // Same shortcut requirements as for the delete-vertex feature: primary role, visible,
            // assignable, and no default alias.
            if (shortcutItem == null
                || !string.Equals(shortcutItem.Role, "primary", StringComparison.Ordinal)
                || !shortcutItem.Visible
                || !shortcutItem.Assignable
                || shortcutItem.DefaultAlias != null)
            {
                throw new InvalidOperationException(
                    "The generated pavement Shortcut projection does not satisfy the frozen contract.");
            }

            return new PavementCatalogProjection(managedItem, helpItem, shortcutItem);
        }

        /// <summary>
        /// Maps the validated cache onto a definition. The command name is MenuCommand, which the
        /// resolver guaranteed equals RDDELETEVERTEX. CategoryDisplayName is not checked by that
        /// resolver, so the entry appears in GetByCategory and the help text only if the name
        /// equals one of Categories.
        /// </summary>
        private static UserCommandDefinition CreateDeletePolylineVertexDefinition()
        {
            ManagedFeatureCatalogItem managedItem =
                DeletePolylineVertexProjectionCache.Managed;
            HelpCatalogItem helpItem =
                DeletePolylineVertexProjectionCache.Help;
            ShortcutCatalogItem shortcutItem =
                DeletePolylineVertexProjectionCache.Shortcut;

            return new UserCommandDefinition(
                managedItem.DisplayName,
                managedItem.MenuCommand,
                managedItem.CategoryDisplayName,
                helpItem.Summary,
                shortcutItem.Assignable);
        }

        /// <summary>
        /// Same field mapping as the delete-vertex definition, taken from an already resolved
        /// pavement projection.
        /// </summary>
        private static UserCommandDefinition CreatePavementDefinition(
            PavementCatalogProjection projection)
        {
            ManagedFeatureCatalogItem managedItem = projection.Managed;
            HelpCatalogItem helpItem = projection.Help;
            ShortcutCatalogItem shortcutItem = projection.Shortcut;

            return new UserCommandDefinition(
                managedItem.DisplayName,
                managedItem.MenuCommand,
                managedItem.CategoryDisplayName,
                helpItem.Summary,
                shortcutItem.Assignable);
        }

        /// <summary>
        /// Positional shorthand for the inline entries; a omitted means the command may receive a
        /// user shortcut.
        /// </summary>
        private static UserCommandDefinition D(string n, string c, string g, string d, bool a = true)
        {
            return new UserCommandDefinition(n, c, g, d, a);
        }
    }

    public static class ShortcutBindingRules
    {
        /// <summary>
        /// Normalizes the value first, then accepts the empty string, which means no shortcut.
        /// Otherwise the value must start with a non-digit and use only A to Z, 0 to 9 and
        /// underscore. For example, "L1" and "L_1" pass, while "1L" and "L-1" fail.
        /// </summary>
        public static bool IsValidShortcut(string value)
        {
            value = PluginSettings.NormalizeShortcut(value);
            if (value.Length == 0) return true;
            // A separate check is needed because the character test below accepts digits in any
            // position.
            if (value[0] >= '0' && value[0] <= '9') return false;
            return value.All(c => (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_');
        }

        /// <summary>
        /// Collects every problem instead of stopping at the first, so one binding can add several
        /// messages. A null sequence is treated as empty and yields no errors.
        /// </summary>
        public static IList<string> Validate(IEnumerable<ShortcutBinding> bindings)
        {
            var errors = new List<string>();
            // The set ignores case, so "AB" on one binding and "ab" on another count as a
            // duplicate.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var binding in bindings ?? Enumerable.Empty<ShortcutBinding>())
            {
                var command = PluginSettings.NormalizeCommand(binding.CommandName);
                var shortcut = PluginSettings.NormalizeShortcut(binding.Shortcut);
                var definition = UserCommandCatalog.Find(command);
                // An unknown or non-assignable command is reported, and the format, duplicate and
                // clash checks still run for that binding.
                if (definition == null || !definition.UserAssignableShortcut)
                    errors.Add("不可配置的功能：" + command);
                if (!IsValidShortcut(shortcut))
                    errors.Add("快捷命令格式不正确：" + shortcut);
                // Empty shortcuts skip the duplicate and clash checks, so any number of commands
                // can be left without a shortcut. A shortcut with an invalid format is still
                // recorded in seen and can be reported again as a duplicate.
                if (shortcut.Length > 0 && !seen.Add(shortcut))
                    errors.Add("快捷命令重复：" + shortcut);
                // The shortcut is compared with every command name in Commands, assignable or not.
                // For example, using "RDAREA" as a shortcut for any command is rejected.
                if (shortcut.Length > 0 && UserCommandCatalog.Commands.Any(x => string.Equals(x.CommandName, shortcut, StringComparison.OrdinalIgnoreCase)))
                    errors.Add("快捷命令不能与正式命令同名：" + shortcut);
            }
            // An empty list means every binding passed.
            return errors;
        }
    }
}
