// Stand-in for AutoCAD's ribbon (Autodesk.Windows, AdWindows): the ribbon's tabs, panels and buttons as plain
// objects, without WPF; the host lists them and clicks a button through its command handler. Not AutoCAD.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;

namespace Autodesk.Windows
{
    public enum RibbonItemSize { Standard = 0, Large = 1 }

    public static partial class ComponentManager
    {
        /// <summary>
        /// The ribbon object always exists in this stub, whereas in AutoCAD ComponentManager.Ribbon
        /// is null until the ribbon has been created.
        /// </summary>
        public static RibbonControl Ribbon { get; } = new RibbonControl();
    }

    public sealed partial class RibbonControl : INotifyPropertyChanged
    {
        private RibbonTab _activeTab;
        public RibbonControl() { Tabs = new RibbonTabCollection(this); }
        public RibbonTabCollection Tabs { get; }
        public double PanelBarMinHeight { get; set; } = 66;
        public bool LockRibbonHeight { get; set; }
        public RibbonTab ActiveTab
        {
            get => _activeTab;
            set
            {
                if (_activeTab == value) return;
                if (_activeTab != null) _activeTab.SetActive(false);
                _activeTab = value;
                if (value != null) value.SetActive(true);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveTab)));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// InvalidateMeasure and UpdateLayout do nothing here, since nothing is laid out, whereas
        /// in AdWindows the ribbon is a WPF control and these are its layout calls.
        /// </summary>
        public void InvalidateMeasure() { }
        public void UpdateLayout() { }
    }

    public sealed partial class RibbonTabCollection : Collection<RibbonTab>
    {
        private readonly RibbonControl _owner;
        internal RibbonTabCollection(RibbonControl owner) { _owner = owner; }
        protected override void InsertItem(int index, RibbonTab item) { item.Owner = _owner; base.InsertItem(index, item); }
    }

    public sealed partial class RibbonTab
    {
        private bool _isActive;
        internal RibbonControl Owner;
        public string Id { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public bool IsVisible { get; set; } = true;
        public Collection<RibbonPanel> Panels { get; } = new Collection<RibbonPanel>();
        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (value && Owner != null) Owner.ActiveTab = this;
                else if (!value && Owner != null && Owner.ActiveTab == this) Owner.ActiveTab = null;
                else _isActive = value;
            }
        }
        internal void SetActive(bool value) => _isActive = value;
    }

    public partial class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsVisible { get; set; } = true;
    }

    public partial class RibbonPanelSource
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public Collection<RibbonItem> Items { get; } = new Collection<RibbonItem>();
    }

    public partial class RibbonItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
        public bool ShowText { get; set; } = true;
        public bool ShowImage { get; set; } = true;
        public bool IsEnabled { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public double Height { get; set; } = double.NaN;
        public double MaxHeight { get; set; } = double.PositiveInfinity;
        public RibbonItemSize Size { get; set; }
        public object ToolTip { get; set; }
    }

    public partial class RibbonRowPanel : RibbonItem
    {
        public Collection<RibbonItem> Items { get; } = new Collection<RibbonItem>();
    }

    public partial class RibbonRowBreak : RibbonItem { }

    public partial class RibbonCommandItem : RibbonItem
    {
        public object CommandParameter { get; set; }
        public ICommand CommandHandler { get; set; }
    }

    public partial class RibbonButton : RibbonCommandItem { }
}
