/*
 * Wraps Windows Forms tool strip items in toolkit types for menus, menu bars, context menus, tool
 * bars, status bars, a notification-area icon and a timer. Each MenuElement owns one native
 * ToolStripItem and stores itself in that item's Tag, and MenuElementCollection reads that Tag
 * back to turn native items into wrappers when indexing or enumerating. Menus and bars expose a
 * MenuElementCollection over their native item list, so adding a wrapper adds its native item.
 * Native events are re-raised as toolkit events with the wrapper as sender, after copying the
 * handler to a local so a concurrent unsubscribe cannot leave a null to invoke.
 */
using System;
using System.Collections.Generic;
using SWF = System.Windows.Forms;
using Melmedex.UI.Toolkit.Drawing;
using Color = Melmedex.Utilities.Color;

namespace Melmedex.UI.Toolkit
{
    public class MenuItemClickEventArgs : EventArgs
    {
        /// <summary>
        /// Leaves Item null.
        /// </summary>
        public MenuItemClickEventArgs() { }
        public MenuItemClickEventArgs(MenuItem item) { Item = item; }
        public MenuItem Item { get; private set; }
    }

    public delegate void MenuItemClickEventDelegate(object sender, MenuItemClickEventArgs args);

    /// <summary>Anything placed in a menu, menu bar, tool bar or status bar.</summary>
    public abstract class MenuElement
    {
        /// <summary>
        /// The native item's Tag holds this wrapper for the collection lookups, so that Tag must
        /// not be reused; the public Tag property below is a separate value.
        /// </summary>
        internal readonly SWF.ToolStripItem NativeItem;
        private Image _image;
        internal MenuElement(SWF.ToolStripItem item) { NativeItem = item; item.Tag = this; }
        /// <summary>
        /// A null is stored as an empty string, so the getter never returns null for text set
        /// through this property.
        /// </summary>
        public string Text { get { return NativeItem.Text; } set { NativeItem.Text = value ?? ""; } }
        public bool Enabled { get { return NativeItem.Enabled; } set { NativeItem.Enabled = value; } }
        /// <summary>
        /// Maps to Available rather than the native Visible, which reads false whenever the owning
        /// strip is hidden; Available reads back the value that was set.
        /// </summary>
        public bool Visible { get { return NativeItem.Available; } set { NativeItem.Available = value; } }
        public string ToolTipText { get { return NativeItem.ToolTipText; } set { NativeItem.ToolTipText = value; } }
        public object Tag { get; set; }
        public int Width { get { return NativeItem.Width; } set { NativeItem.Width = value; } }
        public Image Image
        {
            get { return _image; }
            // The wrapper image is kept so the getter returns the same object; only its Native
            // handle goes to the native item, and null clears it.
            set { _image = value; NativeItem.Image = value != null ? value.Native : null; }
        }
    }

    /// <summary>The elements of a menu or bar, in order.</summary>
    public class MenuElementCollection : IEnumerable<MenuElement>
    {
        private readonly SWF.ToolStripItemCollection _items;
        internal MenuElementCollection(SWF.ToolStripItemCollection items) { _items = items; }
        public void Add(MenuElement element) { _items.Add(element.NativeItem); }
        public void Remove(MenuElement element) { _items.Remove(element.NativeItem); }
        public void Clear() { _items.Clear(); }
        public int Count { get { return _items.Count; } }
        /// <summary>
        /// Works only for native items added through a wrapper, since the wrapper constructor put
        /// itself in Tag; a native item with a null Tag yields null, and one with any other Tag
        /// makes the cast throw.
        /// </summary>
        public MenuElement this[int index] { get { return (MenuElement)_items[index].Tag; } }
        public IEnumerator<MenuElement> GetEnumerator()
        {
            foreach (SWF.ToolStripItem i in _items) yield return (MenuElement)i.Tag;
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class MenuItem : MenuElement
    {
        internal readonly SWF.ToolStripMenuItem NativeMenuItem;
        public MenuItem() : this("") { }
        public MenuItem(string text) : base(new SWF.ToolStripMenuItem(text))
        {
            NativeMenuItem = (SWF.ToolStripMenuItem)NativeItem;
            // For a checkable item the check state flips before Clicked is raised, so handlers see
            // the new state: an unchecked item reads IsChecked true inside its own handler.
            NativeMenuItem.Click += (s, e) =>
            {
                if (IsCheckable) NativeMenuItem.Checked = !NativeMenuItem.Checked;
                var h = Clicked; if (h != null) h(this, new MenuItemClickEventArgs(this));
            };
        }
        public event MenuItemClickEventDelegate Clicked;
        /// <summary>
        /// A plain flag read by the Click handler above, not the native CheckOnClick; setting it
        /// does not change the current check state.
        /// </summary>
        public bool IsCheckable { get; set; }
        public bool IsChecked { get { return NativeMenuItem.Checked; } set { NativeMenuItem.Checked = value; } }
        /// <summary>Sets the key combination that chooses the item.</summary>
        public void SetShortcut(Keys key) { SetShortcut(KeyModifiers.None, key); }

        public void SetShortcut(KeyModifiers modifiers, Keys key)
        {
            // Converts by integer value, so each toolkit Keys value must equal the matching
            // Windows Forms key code; modifiers are then OR'd in as flags, e.g. Control and Shift
            // with S gives S | Control | Shift.
            var k = (SWF.Keys)(int)key;
            if ((modifiers & KeyModifiers.Control) != 0) k |= SWF.Keys.Control;
            if ((modifiers & KeyModifiers.Shift) != 0) k |= SWF.Keys.Shift;
            if ((modifiers & KeyModifiers.Alt) != 0) k |= SWF.Keys.Alt;
            NativeMenuItem.ShortcutKeys = k;
        }
    }

    /// <summary>A menu holding items (a drop-down of a menu bar or a submenu).</summary>
    public class Menu : MenuElement
    {
        public Menu(string text) : base(new SWF.ToolStripMenuItem(text))
        {
            // Items wraps the drop-down list, so elements added here appear in this menu's
            // drop-down or submenu rather than beside it.
            Items = new MenuElementCollection(((SWF.ToolStripMenuItem)NativeItem).DropDownItems);
        }
        public MenuElementCollection Items { get; private set; }
    }

    public class MenuSeparator : MenuElement
    {
        public MenuSeparator() : base(new SWF.ToolStripSeparator()) { }
    }

    public class MenuBar
    {
        internal readonly SWF.MenuStrip Strip = new SWF.MenuStrip();
        internal MenuBar() { Items = new MenuElementCollection(Strip.Items); }
        public MenuElementCollection Items { get; private set; }
    }

    public class ContextMenu
    {
        internal readonly SWF.ContextMenuStrip Strip = new SWF.ContextMenuStrip();
        public ContextMenu() { Items = new MenuElementCollection(Strip.Items); }
        public MenuElementCollection Items { get; private set; }
        /// <summary>Opens the menu at a screen position.</summary>
        public void Show(Point globalLocation) { Strip.Show(globalLocation.ToNative()); }
    }

    public enum ToolBarButtonStyle { TextOnly, ImageOnly, ImageAndText }

    public class ToolBarButtonClickEventArgs : EventArgs { }

    public class ToolBarButton : MenuElement
    {
        internal readonly SWF.ToolStripButton NativeButton;
        public ToolBarButton(string text) : base(new SWF.ToolStripButton(text))
        {
            NativeButton = (SWF.ToolStripButton)NativeItem;
            // New buttons show both image and text until ButtonStyle is changed.
            NativeButton.DisplayStyle = SWF.ToolStripItemDisplayStyle.ImageAndText;
            NativeButton.Click += (s, e) => { var h = ToolBarButtonClick; if (h != null) h(this, new ToolBarButtonClickEventArgs()); };
        }
        public event EventHandler<ToolBarButtonClickEventArgs> ToolBarButtonClick;
        /// <summary>
        /// Unlike MenuItem, this uses the native CheckOnClick, so Windows Forms does the toggling.
        /// </summary>
        public bool IsCheckable { get { return NativeButton.CheckOnClick; } set { NativeButton.CheckOnClick = value; } }
        public bool IsChecked { get { return NativeButton.Checked; } set { NativeButton.Checked = value; } }
        public ToolBarButtonStyle ButtonStyle
        {
            get
            {
                var d = NativeButton.DisplayStyle;
                // Any native style other than Image or Text, including None, reads back as
                // ImageAndText.
                return d == SWF.ToolStripItemDisplayStyle.Image ? ToolBarButtonStyle.ImageOnly
                    : d == SWF.ToolStripItemDisplayStyle.Text ? ToolBarButtonStyle.TextOnly : ToolBarButtonStyle.ImageAndText;
            }
            set
            {
                NativeButton.DisplayStyle = value == ToolBarButtonStyle.ImageOnly ? SWF.ToolStripItemDisplayStyle.Image
                    : value == ToolBarButtonStyle.TextOnly ? SWF.ToolStripItemDisplayStyle.Text : SWF.ToolStripItemDisplayStyle.ImageAndText;
            }
        }
    }

    public class ToolBarSeparator : MenuElement
    {
        public ToolBarSeparator() : base(new SWF.ToolStripSeparator()) { }
    }

    public class ToolBarComboBox : MenuElement
    {
        internal readonly SWF.ToolStripComboBox NativeCombo;
        /// <summary>
        /// DropDownList limits the user to the listed entries; there is no free typing.
        /// </summary>
        public ToolBarComboBox() : base(new SWF.ToolStripComboBox { DropDownStyle = SWF.ComboBoxStyle.DropDownList })
        {
            NativeCombo = (SWF.ToolStripComboBox)NativeItem;
            // The index is read at the time of the change and is -1 when nothing is selected.
            NativeCombo.SelectedIndexChanged += (s, e) => { var h = SelectionChanged; if (h != null) h(this, new ComboBoxSelectionChangedEventArgs(NativeCombo.SelectedIndex)); };
        }
        public event EventHandler<ComboBoxSelectionChangedEventArgs> SelectionChanged;
        public void AddItem(string text) { NativeCombo.Items.Add(text); }
        public void Clear() { NativeCombo.Items.Clear(); }
        public int Count { get { return NativeCombo.Items.Count; } }
        public int SelectedIndex { get { return NativeCombo.SelectedIndex; } set { NativeCombo.SelectedIndex = value; } }
        /// <summary>
        /// Falls back to the combo's Text when the selected item is not a string, including when
        /// nothing is selected and SelectedItem is null.
        /// </summary>
        public string SelectedText { get { return NativeCombo.SelectedItem as string ?? NativeCombo.Text; } }
    }

    public class ToolBar
    {
        internal readonly SWF.ToolStrip Strip = new SWF.ToolStrip();
        internal ToolBar() { Items = new MenuElementCollection(Strip.Items); }
        public MenuElementCollection Items { get; private set; }
    }

    public class StatusBarLabel : MenuElement
    {
        /// <summary>
        /// Text and image are both aligned to the middle left, so a sprung label keeps its content
        /// at the left edge.
        /// </summary>
        public StatusBarLabel() : base(new SWF.ToolStripStatusLabel { TextAlign = System.Drawing.ContentAlignment.MiddleLeft, ImageAlign = System.Drawing.ContentAlignment.MiddleLeft }) { }
        /// <summary>Takes the room left in the status bar.</summary>
        public bool Spring { get { return ((SWF.ToolStripStatusLabel)NativeItem).Spring; } set { ((SWF.ToolStripStatusLabel)NativeItem).Spring = value; } }
    }

    public class StatusBar
    {
        internal readonly SWF.StatusStrip Strip = new SWF.StatusStrip();
        internal StatusBar() { Items = new MenuElementCollection(Strip.Items); }
        public MenuElementCollection Items { get; private set; }
        public void Refresh() { Strip.Refresh(); }
        /// <summary>
        /// Controls the native sizing grip in the bar's corner.
        /// </summary>
        public bool ShowGrip { get { return Strip.SizingGrip; } set { Strip.SizingGrip = value; } }
    }

    /// <summary>An icon in the notification area, with a context menu.</summary>
    public class SystemTrayIcon : IDisposable
    {
        private readonly SWF.NotifyIcon _icon = new SWF.NotifyIcon();
        private ContextMenu _menu;
        private Icon _image;
        public SystemTrayIcon()
        {
            _icon.MouseDoubleClick += (s, e) =>
            {
                var h = DoubleClick;
                // The first point is the position the native event reports; the second is the
                // cursor's screen position read when the handler runs.
                if (h != null) h(this, new MouseEventArgs(MouseEventArgs.ToButton(e.Button), new Point(e.X, e.Y), Point.From(SWF.Control.MousePosition)));
            };
        }
        public event EventHandler<MouseEventArgs> DoubleClick;
        /// <summary>
        /// The wrapper is kept for the getter, while the native icon gets its Strip; null removes
        /// the menu.
        /// </summary>
        public ContextMenu ContextMenu { get { return _menu; } set { _menu = value; _icon.ContextMenuStrip = value != null ? value.Strip : null; } }
        public Icon Icon { get { return _image; } set { _image = value; _icon.Icon = value != null ? value.Native : null; } }
        /// <summary>
        /// Null becomes empty, and text longer than 63 characters is cut to its first 63, e.g. a
        /// 70-character string keeps characters 0 to 62.
        /// </summary>
        public string Text { get { return _icon.Text; } set { var t = value ?? ""; _icon.Text = t.Length > 63 ? t.Substring(0, 63) : t; } }
        public bool Visible { get { return _icon.Visible; } set { _icon.Visible = value; } }
        /// <summary>
        /// Disposes only the native icon; the assigned ContextMenu and Icon are left to their
        /// owners.
        /// </summary>
        public void Dispose() { _icon.Dispose(); }
    }

    /// <summary>Raises Tick every Interval milliseconds on the UI thread while started.</summary>
    public class Timer : IDisposable
    {
        /// <summary>
        /// Starts stopped with a default interval of 1000 milliseconds.
        /// </summary>
        private readonly SWF.Timer _timer = new SWF.Timer { Interval = 1000 };
        public Timer() { _timer.Tick += (s, e) => { var h = Tick; if (h != null) h(this, EventArgs.Empty); }; }
        public event EventDelegate Tick;
        /// <summary>
        /// Values below 1 are raised to 1, so 0 or -5 becomes a 1 millisecond interval.
        /// </summary>
        public int Interval { get { return _timer.Interval; } set { _timer.Interval = Math.Max(1, value); } }
        /// <summary>
        /// Reflects the native Enabled flag, which Start sets and Stop clears.
        /// </summary>
        public bool IsRunning { get { return _timer.Enabled; } }
        public void Start() { _timer.Start(); }
        public void Stop() { _timer.Stop(); }
        public void Dispose() { _timer.Dispose(); }
    }
}
