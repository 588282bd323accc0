/*
 * Wraps WinForms controls in the toolkit's own types: an image library read from a folder, list
 * boxes, a checked list box, split containers, tab pages, a help popup and clipboard text. The
 * wrappers keep their native control and forward its events as toolkit events. Before the null
 * check they copy the handler to a local, and they raise it with the wrapper as sender. To map
 * natives back to wrappers, tab pages keep the wrapper in the native Tag, and list items are
 * stored in the native list as wrapper objects. The help popup passes simple HTML through HtmlText
 * to get plain text and link pairs before it sizes and fills its label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SD = System.Drawing;
using SWF = System.Windows.Forms;
using Melmedex.UI.Toolkit.Drawing;

namespace Melmedex.UI.Toolkit
{
    /// <summary>Named images loaded from a folder (file name without extension is the name).</summary>
    public class ImageLibrary
    {
        /// <summary>
        /// Keys ignore case, so "Save" and "save" name the same image. Of two files with the same
        /// name, such as icon.png and icon.ico, whichever is read last replaces the other.
        /// </summary>
        private readonly Dictionary<string, Image> _images = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        private static readonly string[] Extensions = { ".png", ".bmp", ".gif", ".jpg", ".ico" };

        public void AddImagesFromDirectory(string directory)
        {
            // A missing folder adds nothing and raises nothing.
            if (!Directory.Exists(directory)) return;
            foreach (var file in Directory.GetFiles(directory))
            {
                // The extension is lowercased before the check, so "Logo.PNG" is accepted; files
                // with other extensions are skipped.
                if (!Extensions.Contains(Path.GetExtension(file).ToLowerInvariant())) continue;
                _images[Path.GetFileNameWithoutExtension(file)] = Image.Load(file);
            }
        }

        /// <summary>The named image; a blank placeholder if the library has none of that name.</summary>
        public Image this[string name]
        {
            get
            {
                Image img;
                // A null name skips the lookup and falls through to the placeholder.
                if (name != null && _images.TryGetValue(name, out img)) return img;
                var size = 16;
                // A trailing size suffix sets the placeholder's side from its first number:
                // "save24x24" gives a 24 by 24 blank image, and "save" or null gives 16 by 16.
                var m = System.Text.RegularExpressions.Regex.Match(name ?? "", @"(\d+)x(\d+)$");
                if (m.Success) size = int.Parse(m.Groups[1].Value);
                return new Image(size, size);
            }
        }
    }

    /// <summary>
    /// The native list stores items as these objects, which lets the collection cast them back;
    /// ToString supplies the text the native list draws.
    /// </summary>
    public class ListBoxItem
    {
        internal ListBoxItem(string text) { Text = text; }
        public string Text { get; private set; }
        public override string ToString() { return Text; }
    }

    /// <summary>
    /// A live view over the native list's items with nothing copied, so changes show in the control
    /// at once.
    /// </summary>
    public class ListBoxItemCollection : IEnumerable<ListBoxItem>
    {
        private readonly SWF.ListBox.ObjectCollection _items;
        internal ListBoxItemCollection(SWF.ListBox.ObjectCollection items) { _items = items; }
        public int Count { get { return _items.Count; } }
        public ListBoxItem this[int index] { get { return (ListBoxItem)_items[index]; } }
        public void Add(string text) { _items.Add(new ListBoxItem(text)); }
        public void RemoveAt(int index) { _items.RemoveAt(index); }
        public void Clear() { _items.Clear(); }
        /// <summary>Index of the first item with the text, or -1.</summary>
        public int IndexOf(string text)
        {
            // Compares with string equality, which is ordinal and case-sensitive: "Apple" does not
            // match "apple".
            for (int i = 0; i < _items.Count; i++) if (((ListBoxItem)_items[i]).Text == text) return i;
            return -1;
        }
        /// <summary>
        /// The cast assumes every native item is a ListBoxItem, which holds while items come only
        /// through Add.
        /// </summary>
        public IEnumerator<ListBoxItem> GetEnumerator() { return _items.Cast<ListBoxItem>().GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ListBoxSelectionChangedEventArgs : EventArgs { }

    public class ListBox : Control
    {
        internal readonly SWF.ListBox NativeList;
        /// <summary>
        /// With IntegralHeight off, the list takes exactly the height it is given instead of
        /// shrinking to whole rows.
        /// </summary>
        public ListBox() : this(new SWF.ListBox { IntegralHeight = false }) { }
        /// <summary>
        /// CheckedListBox passes its own native list here, so both share this wiring.
        /// </summary>
        internal ListBox(SWF.ListBox native) : base(native)
        {
            NativeList = native;
            Items = new ListBoxItemCollection(native.Items);
            native.SelectedIndexChanged += (s, e) => { var h = SelectionChanged; if (h != null) h(this, new ListBoxSelectionChangedEventArgs()); };
        }
        public event EventHandler<ListBoxSelectionChangedEventArgs> SelectionChanged;
        public ListBoxItemCollection Items { get; private set; }
        public bool IsMultiSelectable
        {
            get { return NativeList.SelectionMode == SWF.SelectionMode.MultiExtended; }
            set { NativeList.SelectionMode = value ? SWF.SelectionMode.MultiExtended : SWF.SelectionMode.One; }
        }
        public BorderStyle BorderStyle
        {
            // Any native style other than None and Fixed3D reads as FixedSingle.
            get { return NativeList.BorderStyle == SWF.BorderStyle.None ? BorderStyle.None : NativeList.BorderStyle == SWF.BorderStyle.Fixed3D ? BorderStyle.ThreeDSunken : BorderStyle.FixedSingle; }
            set { NativeList.BorderStyle = value == BorderStyle.None ? SWF.BorderStyle.None : value == BorderStyle.ThreeDSunken ? SWF.BorderStyle.Fixed3D : SWF.BorderStyle.FixedSingle; }
        }
        /// <summary>A dotted frame marks the focused item.</summary>
        public bool DrawFocusBorderOnFocusedItem { get; set; }
        /// <summary>
        /// Both return new lists: snapshots that do not follow later selection changes.
        /// </summary>
        public IList<int> SelectedIndices { get { return NativeList.SelectedIndices.Cast<int>().ToList(); } }
        public IList<ListBoxItem> SelectedItems { get { return NativeList.SelectedItems.Cast<ListBoxItem>().ToList(); } }
        /// <summary>Selects exactly the given items.</summary>
        public void SelectIndices(IEnumerable<int> indices)
        {
            // Clearing first makes the result exactly the given set. Indices outside 0 to Count-1
            // are skipped silently, so {1, 7} on a five-item list selects only item 1. In single
            // selection each SetSelected moves the selection, so the last valid index wins.
            NativeList.ClearSelected();
            foreach (var i in indices)
                if (i >= 0 && i < NativeList.Items.Count) NativeList.SetSelected(i, true);
        }
        public void ClearSelectedItems() { NativeList.ClearSelected(); }
        /// <summary>The item under a point of the list, or -1.</summary>
        public int GetIndexFromPoint(Point p)
        {
            int i = NativeList.IndexFromPoint(p.ToNative());
            // Maps the native no-match value to -1.
            return i == SWF.ListBox.NoMatches ? -1 : i;
        }
    }

    public class CheckedListBoxItemCheckedEventArgs : EventArgs
    {
        internal CheckedListBoxItemCheckedEventArgs(int index, CheckState currentValue) { Index = index; CurrentValue = currentValue; }
        public int Index { get; private set; }
        /// <summary>The item's check state now.</summary>
        public CheckState CurrentValue { get; private set; }
    }

    public class CheckedListBox : ListBox
    {
        internal readonly SWF.CheckedListBox NativeChecked;
        /// <summary>
        /// CheckOnClick makes one click toggle the box instead of first selecting the item.
        /// </summary>
        public CheckedListBox() : base(new SWF.CheckedListBox { IntegralHeight = false, CheckOnClick = true })
        {
            NativeChecked = (SWF.CheckedListBox)NativeList;
            // ItemCheck comes before the state changes; the event is raised once it has changed.
            NativeChecked.ItemCheck += (s, e) =>
            {
                // The index is copied out of the event args for use in the deferred call.
                int index = e.Index;
                // Posting with BeginInvoke lets the native control finish changing the state, so
                // GetItemCheckedState reads the new value. Without a window handle there is no
                // queue to post to, and the handler runs at once.
                NativeChecked.BeginInvokeIfCreated(() => { var h = ItemChecked; if (h != null) h(this, new CheckedListBoxItemCheckedEventArgs(index, GetItemCheckedState(index))); });
            };
        }
        public event EventHandler<CheckedListBoxItemCheckedEventArgs> ItemChecked;
        /// <summary>
        /// Converts through int, so the toolkit's CheckState values must keep the WinForms numbers:
        /// Unchecked 0, Checked 1, Indeterminate 2.
        /// </summary>
        public CheckState GetItemCheckedState(int index) { return (CheckState)(int)NativeChecked.GetItemCheckState(index); }
        public void SetItemCheckState(int index, CheckState state) { NativeChecked.SetItemCheckState(index, (SWF.CheckState)(int)state); }
    }

    internal static class NativeExt
    {
        /// <summary>
        /// With a handle, the action runs after the messages already pending; otherwise it runs
        /// synchronously on the calling thread.
        /// </summary>
        internal static void BeginInvokeIfCreated(this SWF.Control c, Action a)
        {
            if (c.IsHandleCreated) c.BeginInvoke(a); else a();
        }
    }

    /// <summary>Two panes side by side with a movable splitter.</summary>
    public class VSplitContainer : Control
    {
        internal readonly SWF.SplitContainer Split;
        public VSplitContainer() : this(SWF.Orientation.Vertical) { }
        /// <summary>
        /// Vertical orientation puts the panes side by side and Horizontal puts one above the
        /// other; HSplitContainer passes the latter.
        /// </summary>
        internal VSplitContainer(SWF.Orientation orientation) : base(new SWF.SplitContainer { Orientation = orientation })
        {
            Split = (SWF.SplitContainer)Native;
            // Before the handle exists the container may not have its final size, so the wanted
            // fraction is applied again once it is created.
            Split.HandleCreated += (s, e) => ApplySplit();
        }
        /// <summary>Puts the control in the first pane; resizable says whether the pane grows with the container.</summary>
        public void SetPanel1(Control control, bool resizable) { SetPanel(Split.Panel1, control); if (!resizable) Split.FixedPanel = SWF.FixedPanel.None; }
        public void SetPanel2(Control control, bool resizable) { SetPanel(Split.Panel2, control); }
        /// <summary>
        /// Clearing first keeps at most one control in the pane, and a null control leaves it
        /// empty; the control is docked to fill the pane.
        /// </summary>
        private static void SetPanel(SWF.SplitterPanel panel, Control control)
        {
            panel.Controls.Clear();
            if (control == null) return;
            control.Native.Dock = SWF.DockStyle.Fill;
            panel.Controls.Add(control.Native);
        }
        public bool Panel1Collapsed { get { return Split.Panel1Collapsed; } set { Split.Panel1Collapsed = value; } }
        public bool Panel2Collapsed { get { return Split.Panel2Collapsed; } set { Split.Panel2Collapsed = value; } }
        /// <summary>
        /// The fraction last asked for, kept so it can be applied once the container has a size.
        /// </summary>
        private float _splitFraction = 0.5f;
        /// <summary>The first pane's share of the container, from 0 to 1.</summary>
        public float SplitPercent
        {
            get
            {
                int total = Split.Orientation == SWF.Orientation.Vertical ? Split.Width : Split.Height;
                // With a real size the getter reports the actual splitter position, so distance
                // 120 of width 400 gives 0.3; with no size yet it returns the stored fraction.
                return total <= 0 ? _splitFraction : (float)Split.SplitterDistance / total;
            }
            set
            {
                // Clamped to 0 to 1: 1.4 becomes 1 and -0.2 becomes 0.
                _splitFraction = Math.Max(0f, Math.Min(1f, value));
                ApplySplit();
            }
        }
        private void ApplySplit()
        {
            // Measures along the axis the splitter moves on: width for side-by-side panes, height
            // for stacked ones.
            int total = Split.Orientation == SWF.Orientation.Vertical ? Split.Width : Split.Height;
            int d = (int)(total * _splitFraction);
            // The distance is set only when it lies strictly inside both panes' minimum sizes;
            // otherwise the splitter stays put. With width 300 and minimums of 25, fraction 0.5
            // gives 150 and is applied, while 0.05 gives 15 and is not. An
            // InvalidOperationException from the assignment is ignored.
            try { if (d > Split.Panel1MinSize && d < total - Split.Panel2MinSize) Split.SplitterDistance = d; } catch (InvalidOperationException) { }
        }
    }

    /// <summary>Two panes one above the other.</summary>
    public class HSplitContainer : VSplitContainer
    {
        public HSplitContainer() : base(SWF.Orientation.Horizontal) { }
    }

    public class SelectedTabChangedEventArgs : EventArgs { }

    public class Tab2
    {
        internal readonly SWF.TabPage Page;
        private Control _control;
        /// <summary>
        /// The page's Tag points back to this wrapper, which TabCollection and SelectedTab use to
        /// find it; a null header becomes empty.
        /// </summary>
        public Tab2(string header) { Page = new SWF.TabPage(header ?? ""); Page.Tag = this; }
        public string Header { get { return Page.Text; } set { Page.Text = value ?? ""; } }
        public Control Control
        {
            get { return _control; }
            set
            {
                // Clearing first keeps one control per page; a null value leaves the page empty.
                Page.Controls.Clear();
                _control = value;
                if (value == null) return;
                value.Native.Dock = SWF.DockStyle.Fill;
                Page.Controls.Add(value.Native);
            }
        }
        /// <summary>
        /// -1 while the page is not in a tab control.
        /// </summary>
        public int Index { get { return Page.Parent is SWF.TabControl ? ((SWF.TabControl)Page.Parent).TabPages.IndexOf(Page) : -1; } }
    }

    public class TabCollection
    {
        private readonly SWF.TabControl _tabs;
        internal TabCollection(SWF.TabControl tabs) { _tabs = tabs; }
        public void Add(Tab2 tab) { _tabs.TabPages.Add(tab.Page); }
        public int Count { get { return _tabs.TabPages.Count; } }
        /// <summary>
        /// Relies on each page having been added as a Tab2, whose Tag holds the wrapper.
        /// </summary>
        public Tab2 this[int index] { get { return (Tab2)_tabs.TabPages[index].Tag; } }
    }

    public class TabControl2 : Control
    {
        internal readonly SWF.TabControl NativeTabs;
        public TabControl2() : base(new SWF.TabControl())
        {
            NativeTabs = (SWF.TabControl)Native;
            Tabs = new TabCollection(NativeTabs);
            NativeTabs.SelectedIndexChanged += (s, e) => { var h = SelectedTabChanged; if (h != null) h(this, new SelectedTabChangedEventArgs()); };
        }
        public event EventHandler<SelectedTabChangedEventArgs> SelectedTabChanged;
        public TabCollection Tabs { get; private set; }
        /// <summary>
        /// Out-of-range values are ignored rather than passed to the native control.
        /// </summary>
        public int SelectedIndex { get { return NativeTabs.SelectedIndex; } set { if (value >= 0 && value < NativeTabs.TabCount) NativeTabs.SelectedIndex = value; } }
        /// <summary>
        /// Null when no tab is selected.
        /// </summary>
        public Tab2 SelectedTab { get { return NativeTabs.SelectedTab != null ? (Tab2)NativeTabs.SelectedTab.Tag : null; } }
    }

    public class WhatsThisLinkClickedEventArgs : EventArgs
    {
        internal WhatsThisLinkClickedEventArgs(string url) { URL = url; }
        public string URL { get; private set; }
    }

    public delegate void WhatsThisLinkClickedEventDelegate(object sender, WhatsThisLinkClickedEventArgs args);

    /// <summary>A help popup shown beside a control; links in the (HTML) text can be clicked.</summary>
    public class WhatsThis
    {
        public event WhatsThisLinkClickedEventDelegate LinkClicked;

        /// <summary>Shows the text at a point of the anchor control until the user clicks elsewhere.</summary>
        public void Show(string html, Control anchorControl, Point pt)
        {
            // ToPlain fills this with (href, link text) pairs.
            var links = new List<KeyValuePair<string, string>>();
            var text = HtmlText.ToPlain(html ?? "", links);
            var popup = new SWF.Form
            {
                FormBorderStyle = SWF.FormBorderStyle.None, ShowInTaskbar = false, StartPosition = SWF.FormStartPosition.Manual,
                ControlBox = false, Text = "", BackColor = SD.SystemColors.Info,
            };
            // Mono grows neither an auto-sized label to its wrapped text nor a tool window to its client size (its caption
            // takes client rows), and a link label's padding clips its text: the text is measured at 400 pixels' width.
            var label = new SWF.LinkLabel { Text = text, Location = new SD.Point(6, 6) };
            // The label is sized to the text wrapped at 388 pixels, which is 400 less a 6-pixel
            // margin on each side. The client area adds those margins back, so text measuring 200
            // by 30 gives a 212 by 42 popup.
            label.Size = SWF.TextRenderer.MeasureText(text, label.Font, new SD.Size(400 - 12, int.MaxValue), SWF.TextFormatFlags.WordBreak);
            popup.ClientSize = new SD.Size(label.Width + 12, label.Height + 12);
            // A new LinkLabel starts with one link over all its text; clearing it leaves only the
            // ranges added below.
            label.Links.Clear();
            foreach (var link in links)
            {
                // Each link goes on the first occurrence of its text. If that text appears earlier
                // outside the link, the range lands there; text that is not found gets no link.
                int at = text.IndexOf(link.Value, StringComparison.Ordinal);
                if (at >= 0) label.Links.Add(at, link.Value.Length, link.Key);
            }
            label.LinkClicked += (s, e) =>
            {
                var h = LinkClicked;
                // The handler receives the href, and the popup closes after any link click.
                if (h != null) h(this, new WhatsThisLinkClickedEventArgs(e.Link.LinkData as string));
                popup.Close();
            };
            popup.Controls.Add(label);
            // Losing activation, as when the user clicks elsewhere, closes the popup.
            popup.Deactivate += (s, e) => popup.Close();
            // pt is relative to the anchor control; with no anchor it is taken as screen
            // coordinates.
            var at0 = anchorControl != null ? anchorControl.Native.PointToScreen(pt.ToNative()) : pt.ToNative();
            popup.Location = at0;
            var owner = anchorControl != null ? anchorControl.Native.FindForm() : null;
            // Owning the popup by the anchor's form keeps it above that window; either way it is
            // shown without blocking.
            if (owner != null) popup.Show(owner); else popup.Show();
        }
    }

    internal static class HtmlText
    {
        /// <summary>Plain text of simple HTML; collects (href, link text) pairs.</summary>
        internal static string ToPlain(string html, List<KeyValuePair<string, string>> links)
        {
            // Matches anchors whose href is in single or double quotes, capturing the href and the
            // inner markup. Singleline lets the inner part span lines, and the lazy match stops at
            // the first closing tag.
            var rx = new System.Text.RegularExpressions.Regex("<a\\s+[^>]*href\\s*=\\s*[\"']([^\"']*)[\"'][^>]*>(.*?)</a>",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
            // Links are read from the raw HTML: tags inside their text are stripped, but entities
            // are not decoded.
            if (links != null)
                foreach (System.Text.RegularExpressions.Match m in rx.Matches(html))
                    links.Add(new KeyValuePair<string, string>(m.Groups[1].Value, Strip(m.Groups[2].Value)));
            // Line-ending tags become newlines before all other tags are dropped, then entities
            // are decoded and outer whitespace trimmed. For example, "See <a href="x">the
            // <b>docs</b></a><br/>Bye" gives "See the docs\nBye" and the pair ("x", "the docs").
            var s = System.Text.RegularExpressions.Regex.Replace(html, "<br\\s*/?>|</p>|</div>|</li>|</h\\d>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return System.Net.WebUtility.HtmlDecode(Strip(s)).Trim();
        }
        private static string Strip(string s) { return System.Text.RegularExpressions.Regex.Replace(s, "<[^>]*>", ""); }
    }

    public class DataObject
    {
        internal readonly SWF.DataObject Native = new SWF.DataObject();
        /// <summary>
        /// Null is stored as empty text.
        /// </summary>
        public void SetText(string text) { Native.SetText(text ?? ""); }
    }

    public static class Clipboard
    {
        /// <summary>
        /// The true argument keeps the data on the clipboard after the application exits.
        /// </summary>
        public static void SetDataObject(DataObject data) { SWF.Clipboard.SetDataObject(data.Native, true); }
    }
}
