/*
 * Adds an optional strip of drawing tabs, hosted in an AutoCAD palette, and the extension entry
 * point that starts the plugin's menus, ribbon and monitors. The RDCTABS command calls
 * DocumentTabsExtension.Toggle. Toggle does nothing when the running release has native file tabs;
 * otherwise it creates a DocumentTabsController on first use and switches its palette on or off.
 * The controller listens to document-collection events and folds each burst into a single
 * Application.Idle refresh. That refresh rebuilds every button in DrawingAreaDocumentTabsBar.
 * Clicks on those buttons call back into the controller, which sets the active document or queues
 * CLOSE or QNEW, then hands focus back to the drawing. DrawingAreaDocumentTabsPaletteHost keeps
 * the palette docked at the top or bottom, DocumentPreviewPopup shows a saved drawing's thumbnail
 * on hover, and DocumentTabsDiagnostics appends events to a log file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

[assembly: ExtensionApplication(typeof(CadRoadReferenceCenterline.Plugin.DocumentTabsExtension))]

namespace CadRoadReferenceCenterline.Plugin
{
    /// <summary>
    /// Command class whose only command, RDCTABS, shows or hides the tab strip through the
    /// extension's shared controller.
    /// </summary>
    public sealed class DocumentTabsCommand
    {
        [CommandMethod("RDCTABS")]
        public void ToggleDrawingTabs()
        {
            DocumentTabsExtension.Toggle();
        }
    }

    /// <summary>
    /// AutoCAD document tabs shown in a host-owned Windows Forms strip; every
    /// action is delegated to AutoCAD APIs or core document commands.
    /// </summary>
    internal sealed class DocumentTabsController : IDisposable
    {
        private readonly DocumentCollection _documents;
        private readonly DrawingAreaDocumentTabsBar _bar;
        /// <summary>
        /// Null until CreateUi runs, and set back to null by Dispose; every method that uses the
        /// palette checks for null first.
        /// </summary>
        private DrawingAreaDocumentTabsPaletteHost _host;
        /// <summary>
        /// True while OnDocumentRefreshIdle is attached to Application.Idle, so several document
        /// events before the next idle cause only one rebuild.
        /// </summary>
        private bool _documentRefreshScheduled;
        private bool _disposed;

        public DocumentTabsController(DocumentCollection documents)
        {
            _documents = documents;
            // The bar gets only delegates. It never sees the document collection, and every action
            // it starts goes through the static helpers below.
            _bar = new DrawingAreaDocumentTabsBar(doc => ActivateDocument(doc),
                doc => CloseDocument(doc),
                CreateNewDocument);
            // All three events only schedule a refresh. The rebuild then reads the collection on
            // Idle, after the event has finished, rather than inside the handler.
            _documents.DocumentCreated += OnDocumentChanged;
            _documents.DocumentActivated += OnDocumentChanged;
            _documents.DocumentToBeDestroyed += OnDocumentChanged;
        }

        /// <summary>
        /// Fills the bar before the palette first shows, so its first frame already lists the open
        /// drawings. A second call, or a call after Dispose, does nothing.
        /// </summary>
        public void CreateUi()
        {
            if (_disposed || _host != null) return;
            RefreshDocuments();
            _host = new DrawingAreaDocumentTabsPaletteHost(_bar);
            _host.Show();
            DocumentTabsDiagnostics.Log("PALETTE_SHOWN", "Documents=" + _documents.Count);
            ReturnFocusToCad(_documents.MdiActiveDocument);
        }

        /// <summary>
        /// The first call builds and shows the palette. Later calls flip its visibility, and focus
        /// is returned to the drawing only when the palette becomes visible.
        /// </summary>
        public void ToggleVisibility()
        {
            if (_host == null)
            {
                CreateUi();
                return;
            }
            _host.Visible = !_host.Visible;
            if (_host.Visible)
            {
                ReturnFocusToCad(_documents.MdiActiveDocument);
            }
        }

        /// <summary>
        /// Re-applies the top/bottom dock rule and returns focus to the active drawing. Does
        /// nothing until CreateUi has built the host.
        /// </summary>
        public void RecalculateTopDockPosition()
        {
            if (_host != null)
            {
                _host.EnsureAllowedDock();
                ReturnFocusToCad(_documents.MdiActiveDocument);
            }
        }

        private void OnDocumentChanged(object sender, DocumentCollectionEventArgs args)
        {
            ScheduleDocumentRefresh();
        }

        /// <summary>
        /// The flag check keeps the Idle handler from being attached twice; OnDocumentRefreshIdle
        /// clears the flag again.
        /// </summary>
        private void ScheduleDocumentRefresh()
        {
            if (_disposed || _documentRefreshScheduled) return;
            _documentRefreshScheduled = true;
            Application.Idle += OnDocumentRefreshIdle;
        }

        private void OnDocumentRefreshIdle(object sender, EventArgs args)
        {
            // Detaching first makes the handler run once per scheduling, and clearing the flag
            // lets the next document event schedule a new refresh.
            Application.Idle -= OnDocumentRefreshIdle;
            _documentRefreshScheduled = false;
            RefreshDocuments();
        }

        /// <summary>
        /// Lists tabs in the order the collection enumerates documents, and passes the active
        /// document so the bar can mark it.
        /// </summary>
        private void RefreshDocuments()
        {
            if (_disposed || _bar.IsDisposed) return;
            List<DrawingAreaDocumentTabsBar.TabEntry> entries =
                new List<DrawingAreaDocumentTabsBar.TabEntry>();
            foreach (Document document in _documents)
            {
                entries.Add(new DrawingAreaDocumentTabsBar.TabEntry(document, document.Name));
            }
            _bar.SetDocuments(entries, _documents.MdiActiveDocument);
            // ShouldShowBar is true for any count of zero or more, so whenever the host exists
            // each refresh re-checks the dock, even with no drawings open.
            if (_host != null && DocumentTabsBehaviorPolicy.ShouldShowBar(entries.Count))
            {
                _host.EnsureAllowedDock();
            }
        }

        private static void ActivateDocument(Document document)
        {
            Application.DocumentManager.MdiActiveDocument = document;
            ReturnFocusToCad(document);
        }

        /// <summary>
        /// The target is made active first, and only then is the close command queued to it. "_."
        /// asks for the global, built-in CLOSE, and the trailing space submits it.
        /// </summary>
        private static void CloseDocument(Document document)
        {
            if (document == null) return;
            Application.DocumentManager.MdiActiveDocument = document;
            document.SendStringToExecute("_.CLOSE ", true, false, false);
            ReturnFocusToCad(document);
        }

        /// <summary>
        /// QNEW is queued on the active drawing. With no active document, nothing is sent and focus
        /// is left as it is.
        /// </summary>
        private static void CreateNewDocument()
        {
            Document active = Application.DocumentManager.MdiActiveDocument;
            if (active != null)
            {
                active.SendStringToExecute("_.QNEW ", true, false, false);
                ReturnFocusToCad(active);
            }
        }

        /// <summary>
        /// Brings the main AutoCAD window forward, then puts keyboard focus on the drawing's own
        /// window. It logs the intended and actual focus handles so mismatches show up in the log.
        /// Failures are logged and never thrown, so a tab click cannot fail because of focus.
        /// </summary>
        private static void ReturnFocusToCad(Document document)
        {
            try
            {
                NativeWindowMethods.SetForegroundWindow(Application.MainWindow.Handle);
                // The AutoCAD 2012 document window is still the native drawing HWND,
                // even though its visible document tabs are drawn by this preview.
                if (document != null && document.Window != null && document.Window.Handle != IntPtr.Zero)
                {
                    IntPtr target = document.Window.Handle;
                    NativeWindowMethods.SetFocus(target);
                    IntPtr actual = NativeWindowMethods.GetFocus();
                    DocumentTabsDiagnostics.Log("FOCUS_RESTORED", "Target=" + target.ToInt64() +
                        "; Actual=" + actual.ToInt64() + "; Match=" + (target == actual));
                }
            }
            catch (Exception exception)
            {
                DocumentTabsDiagnostics.Log("FOCUS_RESTORE_FAILED", exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Safe to call more than once. It detaches a pending Idle refresh and the collection
        /// handlers before tearing down the UI, so no late event can touch the disposed bar. The
        /// palette host is closed before the bar it contains is disposed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (_documentRefreshScheduled)
            {
                Application.Idle -= OnDocumentRefreshIdle;
                _documentRefreshScheduled = false;
            }
            _documents.DocumentCreated -= OnDocumentChanged;
            _documents.DocumentActivated -= OnDocumentChanged;
            _documents.DocumentToBeDestroyed -= OnDocumentChanged;
            if (_host != null)
            {
                _host.Dispose();
                _host = null;
            }
            _bar.Dispose();
        }
    }

    /// <summary>
    /// A dark, fixed-height strip with one panel per drawing, each holding a name button and a
    /// close button, followed by a "+" button. The owner supplies all actions as delegates.
    /// </summary>
    internal sealed class DrawingAreaDocumentTabsBar : UserControl
    {
        /// <summary>
        /// Pairs a document with its full name. The name is shortened for the button text and shown
        /// in full as the tooltip.
        /// </summary>
        internal sealed class TabEntry
        {
            public TabEntry(Document document, string name)
            {
                Document = document;
                Name = name;
            }

            public Document Document { get; private set; }
            public string Name { get; private set; }
        }

        private readonly Action<Document> _activate;
        private readonly Action<Document> _close;
        private readonly Action _newDocument;
        private readonly FlowLayoutPanel _tabHost;
        private readonly ToolTip _toolTip;
        private readonly DocumentPreviewPopup _preview;
        /// <summary>
        /// Font of the "+" button. A new one is made on each rebuild, and the old one is disposed
        /// only after the button using it is gone.
        /// </summary>
        private Font _newButtonFont;

        public DrawingAreaDocumentTabsBar(Action<Document> activate, Action<Document> close,
            Action newDocument)
        {
            _activate = activate;
            _close = close;
            _newDocument = newDocument;
            // The 32-pixel height matches the palette host's BarHeight.
            Height = 32;
            TabStop = false;
            MinimumSize = new Size(1, 32);
            BackColor = Color.FromArgb(43, 43, 43);
            Padding = new Padding(3, 3, 3, 3);
            _toolTip = new ToolTip();
            _preview = new DocumentPreviewPopup();
            _tabHost = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = false,
                TabStop = false,
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight,
                BackColor = BackColor,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
            };
            // Scrolling is re-evaluated whenever the panel's width changes, not only after a
            // rebuild.
            _tabHost.Resize += delegate { UpdateScrollState(); };
            Controls.Add(_tabHost);
        }

        /// <summary>
        /// Rebuilds every control from scratch on each call. The old controls are copied to an
        /// array and removed before being disposed, so the panel's collection is not changed while
        /// it is being walked.
        /// </summary>
        public void SetDocuments(IList<TabEntry> entries, Document activeDocument)
        {
            if (IsDisposed) return;
            _tabHost.SuspendLayout();
            _toolTip.RemoveAll();
            Control[] oldControls = new Control[_tabHost.Controls.Count];
            _tabHost.Controls.CopyTo(oldControls, 0);
            _tabHost.Controls.Clear();
            foreach (Control oldControl in oldControls) oldControl.Dispose();
            // The previous font can be disposed here because the "+" button that used it was
            // disposed with the other old controls above.
            if (_newButtonFont != null) _newButtonFont.Dispose();
            _newButtonFont = new Font(Font.FontFamily, 12F);
            foreach (TabEntry entry in entries)
            {
                // The active tab is matched by reference and drawn with a blue background; all
                // other tabs are grey.
                bool active = ReferenceEquals(entry.Document, activeDocument);
                Panel tabPanel = new Panel
                {
                    Width = 145,
                    Height = 24,
                    BackColor = active ? Color.FromArgb(0, 122, 204) : Color.FromArgb(62, 62, 64),
                    Margin = new Padding(0, 0, 2, 0),
                    Padding = new Padding(1),
                };
                Button close = new Button
                {
                    Text = "×",
                    Tag = entry.Document,
                    Dock = DockStyle.Right,
                    Width = 21,
                    FlatStyle = FlatStyle.Flat,
                    FlatAppearance = { BorderSize = 0 },
                    BackColor = tabPanel.BackColor,
                    ForeColor = Color.Gainsboro,
                    TextAlign = ContentAlignment.MiddleCenter,
                    TabStop = false,
                    UseVisualStyleBackColor = false,
                };
                Button tab = new Button
                {
                    Text = DocumentTabsBehaviorPolicy.ShortLabel(entry.Name),
                    Tag = entry.Document,
                    Dock = DockStyle.Fill,
                    FlatStyle = FlatStyle.Flat,
                    FlatAppearance = { BorderSize = 0 },
                    BackColor = tabPanel.BackColor,
                    ForeColor = Color.WhiteSmoke,
                    Padding = new Padding(7, 0, 3, 0),
                    TextAlign = ContentAlignment.MiddleLeft,
                    TabStop = false,
                    UseVisualStyleBackColor = false,
                };
                _toolTip.SetToolTip(tab, entry.Name);
                _toolTip.SetToolTip(close, "关闭图形");
                // The popup is hidden before closing, so it does not stay over a tab that the next
                // rebuild removes. The document comes from the button's Tag.
                close.Click += delegate
                {
                    _preview.Hide();
                    _close((Document)close.Tag);
                };
                tab.Click += delegate { _activate((Document)tab.Tag); };
                // A middle click on a tab closes it, the same as the close button.
                tab.MouseUp += delegate(object sender, MouseEventArgs args)
                {
                    if (args.Button == MouseButtons.Middle)
                    {
                        _preview.Hide();
                        _close((Document)tab.Tag);
                    }
                };
                // Hovering shows a preview below the tab, and leaving the tab hides it.
                tab.MouseEnter += delegate { _preview.ShowDocument((Document)tab.Tag, tab); };
                tab.MouseLeave += delegate { _preview.Hide(); };
                tabPanel.Controls.Add(tab);
                tabPanel.Controls.Add(close);
                _tabHost.Controls.Add(tabPanel);
            }
            Button newButton = new Button
            {
                Text = "+",
                Width = 26,
                Height = 24,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                BackColor = BackColor,
                ForeColor = Color.Gainsboro,
                Font = _newButtonFont,
                TabStop = false,
                UseVisualStyleBackColor = false,
            };
            _toolTip.SetToolTip(newButton, "新建图形");
            newButton.Click += delegate { _newDocument(); };
            _tabHost.Controls.Add(newButton);
            _tabHost.ResumeLayout();
            // Called after ResumeLayout so the sizes of the new controls are final.
            UpdateScrollState();
        }

        /// <summary>
        /// The tooltip and the popup are not child controls, so they are disposed here. The font is
        /// disposed only after base disposal has removed the "+" button that uses it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _toolTip.Dispose();
                _preview.Dispose();
            }
            base.Dispose(disposing);
            if (disposing && _newButtonFont != null)
            {
                _newButtonFont.Dispose();
                _newButtonFont = null;
            }
        }

        /// <summary>
        /// Sums each child's width plus its horizontal margin. Tab panels count 145+2=147 and the
        /// "+" button counts 26 plus its default 3+3 margin, 32. Three drawings therefore need
        /// 3×147+32=473 pixels, so a 460-pixel panel turns scrolling on.
        /// </summary>
        private void UpdateScrollState()
        {
            // Skipped while the panel has no width yet, for example before the palette is first
            // shown.
            if (_tabHost.IsDisposed || _tabHost.ClientSize.Width <= 0) return;
            int requiredWidth = _tabHost.Padding.Horizontal;
            foreach (Control child in _tabHost.Controls)
            {
                requiredWidth += child.Width + child.Margin.Horizontal;
            }
            _tabHost.AutoScroll = requiredWidth > _tabHost.ClientSize.Width;
        }
    }

    /// <summary>
    /// A topmost, fixed-size popup that shows a drawing's name and thumbnail below a tab. It never
    /// takes focus.
    /// </summary>
    internal sealed class DocumentPreviewPopup : Form
    {
        private readonly PictureBox _image;
        private readonly Label _title;
        private readonly Label _placeholder;
        /// <summary>
        /// A copy of the database thumbnail made by this form, so the popup controls that bitmap's
        /// lifetime and disposes it in ReleaseImage.
        /// </summary>
        private Image _ownedImage;

        public DocumentPreviewPopup()
        {
            FormBorderStyle = FormBorderStyle.FixedSingle;
            ControlBox = false;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(260, 190);
            BackColor = Color.FromArgb(45, 45, 48);
            _title = new Label
            {
                Dock = DockStyle.Top,
                Height = 28,
                Padding = new Padding(7, 5, 7, 3),
                ForeColor = Color.WhiteSmoke,
                BackColor = Color.FromArgb(37, 37, 38),
                AutoEllipsis = true,
            };
            _image = new PictureBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(30, 30, 30),
                SizeMode = PictureBoxSizeMode.Zoom,
            };
            _placeholder = new Label
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(30, 30, 30),
                ForeColor = Color.Gainsboro,
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(16),
                UseMnemonic = false,
            };
            _image.Controls.Add(_placeholder);
            Controls.Add(_image);
            Controls.Add(_title);
        }

        /// <summary>
        /// Clears the previous preview, then tries a thumbnail only when the document's name is an
        /// existing file. It keeps that thumbnail only if IsUsablePreview accepts it; otherwise it
        /// shows a placeholder with the title.
        /// </summary>
        public void ShowDocument(Document document, Control anchor)
        {
            Hide();
            ReleaseImage();
            _title.Text = DrawingAreaDocumentTabsBarName(document == null ? null : document.Name);
            try
            {
                // Do not activate, open, switch or modify the target drawing.
                // Only an existing saved-file preview is displayed; unsaved
                // drawings use an explicit placeholder rather than borrowed UI.
                Bitmap preview = document != null && !string.IsNullOrEmpty(document.Name) &&
                    File.Exists(document.Name) ? document.Database.ThumbnailBitmap : null;
                if (preview != null)
                {
                    // new Bitmap makes a separate copy, so disposing it later does not affect the
                    // bitmap from the database.
                    Bitmap ownedClone = new Bitmap(preview);
                    if (IsUsablePreview(ownedClone))
                    {
                        _ownedImage = ownedClone;
                        _image.Image = _ownedImage;
                        _placeholder.Visible = false;
                    }
                    else
                    {
                        ownedClone.Dispose();
                    }
                }
            }
            catch (Exception)
            {
                // A malformed or transient preview must not affect the drawing bar.
            }
            // Image is still null here when the drawing is unsaved, has no thumbnail, the
            // thumbnail looked blank, or reading it threw.
            if (_image.Image == null)
            {
                _image.BackColor = Color.FromArgb(30, 30, 30);
                _placeholder.Text = "暂无可用图纸预览\r\n" + _title.Text;
                _placeholder.Visible = true;
                _placeholder.BringToFront();
            }
            // Places the popup 4 pixels below the anchor and clamps it into the working area. For
            // an anchor at X 1800 on a screen whose right edge is 1920, X becomes min(1800, 1920 −
            // Width), so the popup never runs off the right edge.
            Point location = anchor.PointToScreen(new Point(0, anchor.Height + 4));
            Rectangle screen = Screen.FromControl(anchor).WorkingArea;
            Location = new Point(Math.Max(screen.Left, Math.Min(location.X, screen.Right - Width)),
                Math.Max(screen.Top, Math.Min(location.Y, screen.Bottom - Height)));
            base.Show();
        }

        /// <summary>
        /// Showing the popup does not activate it, so keyboard focus stays with AutoCAD while the
        /// mouse hovers tabs.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override void Dispose(bool disposing)
        {
            if (disposing) ReleaseImage();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The PictureBox lets go of the image before it is disposed, so it never holds a disposed
        /// bitmap.
        /// </summary>
        private void ReleaseImage()
        {
            _image.Image = null;
            _placeholder.Visible = false;
            if (_ownedImage != null)
            {
                _ownedImage.Dispose();
                _ownedImage = null;
            }
        }

        /// <summary>
        /// Returns the text after the last "\" or "/", or the unsaved-drawing label when the name
        /// is null or empty.
        /// </summary>
        private static string DrawingAreaDocumentTabsBarName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "未保存图形";
            int index = Math.Max(name.LastIndexOf('\\'), name.LastIndexOf('/'));
            return index < 0 ? name : name.Substring(index + 1);
        }

        /// <summary>
        /// Checks a grid of about 32×24 pixels and counts a pixel as non-white when any channel is
        /// below 245. A 256×192 bitmap uses steps of 8, which gives 32×24=768 samples, and needs at
        /// least max(2, 768/200)=3 non-white samples. Bitmaps smaller than 2×2 are rejected
        /// outright.
        /// </summary>
        private static bool IsUsablePreview(Bitmap bitmap)
        {
            if (bitmap == null || bitmap.Width < 2 || bitmap.Height < 2) return false;
            // Sample the bitmap and reject near-blank results.
            int stepX = Math.Max(1, bitmap.Width / 32);
            int stepY = Math.Max(1, bitmap.Height / 24);
            int sampled = 0;
            int nonWhite = 0;
            for (int y = 0; y < bitmap.Height; y += stepY)
            {
                for (int x = 0; x < bitmap.Width; x += stepX)
                {
                    Color color = bitmap.GetPixel(x, y);
                    sampled++;
                    if (color.R < 245 || color.G < 245 || color.B < 245) nonWhite++;
                }
            }
            return nonWhite >= Math.Max(2, sampled / 200);
        }
    }

    /// <summary>
    /// Wraps the AutoCAD PaletteSet that holds the tab bar. The fixed GUID identifies this palette
    /// set across sessions.
    /// </summary>
    internal sealed class DrawingAreaDocumentTabsPaletteHost : IDisposable
    {
        private static readonly Guid PaletteToolId = new Guid("A637D0BE-4285-45B7-B6F6-6D7D888FF07F");
        private const int BarHeight = 32;
        private readonly PaletteSet _palette;
        private bool _disposed;

        public DrawingAreaDocumentTabsPaletteHost(Control content)
        {
            content.Dock = DockStyle.Fill;
            _palette = new PaletteSet("CAD整合插件图纸标签", PaletteToolId);
            // Single-row docking with a close button, and docking allowed only at the top or
            // bottom, suit a one-line strip. KeepFocus false lets focus leave the palette.
            _palette.Style = PaletteSetStyles.SingleRowDock | PaletteSetStyles.ShowCloseButton;
            _palette.DockEnabled = DockSides.Top | DockSides.Bottom;
            _palette.MinimumSize = new Size(160, BarHeight);
            _palette.Size = new Size(800, BarHeight);
            _palette.KeepFocus = false;
            _palette.Add("图纸", content);
        }

        /// <summary>
        /// Reads as false after Dispose. Setting it to true also re-applies the dock rule.
        /// </summary>
        public bool Visible
        {
            get { return !_disposed && _palette.Visible; }
            set
            {
                if (!_disposed)
                {
                    _palette.Visible = value;
                    if (value) EnsureAllowedDock();
                }
            }
        }

        public void Show()
        {
            if (_disposed) return;
            _palette.Visible = true;
            EnsureAllowedDock();
        }

        /// <summary>
        /// Runs only while the palette is visible. Normalize keeps the top and bottom values and
        /// maps every other dock value to the Top constant, which is written back only if it
        /// differs.
        /// </summary>
        public void EnsureAllowedDock()
        {
            if (_disposed || !_palette.Visible) return;
            DockSides current = _palette.Dock;
            int normalized = DocumentTabsDockPolicy.Normalize((int)current);
            if (normalized != (int)current) _palette.Dock = (DockSides)normalized;
        }

        /// <summary>
        /// Hides and closes the palette once. Any error is ignored so the rest of teardown
        /// continues.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { _palette.Visible = false; _palette.Close(); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Appends lines of the form "UTC ISO-8601 time, code; detail" to DocumentTabs.log, in a plugin
    /// folder under the roaming application-data directory. The lock orders writes within this
    /// process. The file is written as UTF-8 without a byte-order mark, and any failure is ignored.
    /// </summary>
    internal static class DocumentTabsDiagnostics
    {
        private static readonly object Gate = new object();

        internal static void Log(string code, string detail)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "CadRoadReferenceCenterline");
                Directory.CreateDirectory(dir);
                string line = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) +
                    " " + code + "; " + (detail ?? string.Empty) + Environment.NewLine;
                lock (Gate)
                {
                    File.AppendAllText(Path.Combine(dir, "DocumentTabs.log"), line,
                        new UTF8Encoding(false));
                }
            }
            catch (Exception)
            {
            }
        }
    }
    /// <summary>
    /// Integer dock values used by the palette host, which casts DockSides to and from int around
    /// Normalize.
    /// </summary>
    internal static class DocumentTabsDockPolicy
    {
        internal const int None = 0;
        internal const int Left = 4096;
        internal const int Top = 8192;
        internal const int Right = 16384;
        internal const int Bottom = 32768;

        /// <summary>
        /// Bottom (32768) stays 32768, while Left (4096), Right (16384) or None (0) all become Top
        /// (8192).
        /// </summary>
        internal static int Normalize(int current)
        {
            if (current == Top || current == Bottom) return current;
            // The tab bar is a single document-tab strip, not a vertical side rail.
            return Top;
        }
    }

    /// <summary>
    /// Small state rules kept separate from UI controls.
    /// </summary>
    internal static class DocumentTabsBehaviorPolicy
    {
        internal const string UnsavedDrawingLabel = "未保存图形";

        /// <summary>
        /// True for any count of zero or more, so the bar is never hidden just because no drawings
        /// are open.
        /// </summary>
        internal static bool ShouldShowBar(int documentCount)
        {
            return documentCount >= 0;
        }

        /// <summary>
        /// Turns a full path into the file name without its extension, so "C:\plans\road.dwg"
        /// becomes "road" and "a.b.dwg" becomes "a.b". A name ending in a separator gives the
        /// unsaved label. A name made only of an extension, such as ".dwg", is kept whole because
        /// the extension is not shorter than the name.
        /// </summary>
        internal static string ShortLabel(string documentName)
        {
            if (string.IsNullOrEmpty(documentName)) return UnsavedDrawingLabel;
            int index = Math.Max(documentName.LastIndexOf('\\'), documentName.LastIndexOf('/'));
            string name = index >= 0 ? documentName.Substring(index + 1) : documentName;
            if (name.Length == 0) return UnsavedDrawingLabel;
            string extension = Path.GetExtension(name);
            if (!string.IsNullOrEmpty(extension) && extension.Length < name.Length)
            {
                name = name.Substring(0, name.Length - extension.Length);
            }
            return name;
        }
    }

    /// <summary>
    /// Optional document tab layer. It starts hidden and is shown on demand
    /// by the tab command.
    /// </summary>
    public sealed class DocumentTabsExtension : IExtensionApplication
    {
        /// <summary>
        /// Shared by the command and the extension. Toggle creates it and Terminate disposes it and
        /// sets it back to null.
        /// </summary>
        private static DocumentTabsController _controller;

        public void Initialize()
        {
            CadRoadReferenceCenterline.Commands.AutoCad2012InternalPackageState packageState =
                CadRoadReferenceCenterline.Commands.PavementInternalValidationPaths.InspectStartupPackage(
                    typeof(DocumentTabsExtension).Assembly.Location);
            // The startup package state and the host version decide whether the classic menu and
            // the ribbon are activated at startup.
            StartupSurfaceOwnershipPolicy ownership =
                StartupSurfaceOwnershipPolicy.For(Application.Version, packageState);
            RoadReferenceCenterlineMenu.Initialize();
            PartialCuiMenuLifecycle.Initialize(ownership.ShowClassicMenuAtStartup);
            ClassicCommandDispatchMonitor.Initialize();
            ImeAutoSwitchHostLifecycle.Initialize();
            RoadReferenceCenterlineRibbon.Initialize(ownership.ActivateRibbonAtStartup);
            // If a controller already exists, the native-file-tab startup steps below are skipped.
            if (_controller != null) return;
            NativeFileTabCompatibility.ScheduleAtStartup();
            CadRoadReferenceCenterline.Compatibility.AutoCadReleaseCompatibility.SupportsNativeFileTab(
                Application.Version.Major, Application.Version.Minor);
        }

        /// <summary>
        /// Stops the services that Initialize started, then disposes the tab controller and clears
        /// it, so a later Toggle would build a new one.
        /// </summary>
        public void Terminate()
        {
            ImeAutoSwitchHostLifecycle.Terminate();
            RoadReferenceCenterlineRibbon.Terminate();
            ClassicCommandDispatchMonitor.Terminate();
            PartialCuiMenuLifecycle.Terminate();
            RoadReferenceCenterlineMenu.Terminate();
            if (_controller != null) _controller.Dispose();
            _controller = null;
        }

        /// <summary>
        /// Does nothing on releases that SupportsNativeFileTab reports as having their own file
        /// tabs. Otherwise it builds the controller on first use and toggles the palette.
        /// </summary>
        internal static void Toggle()
        {
            if (CadRoadReferenceCenterline.Compatibility.AutoCadReleaseCompatibility.SupportsNativeFileTab(
                Application.Version.Major, Application.Version.Minor))
            {
                return;
            }
            if (_controller == null)
            {
                _controller = new DocumentTabsController(Application.DocumentManager);
            }
            _controller.ToggleVisibility();
        }
    }
}
