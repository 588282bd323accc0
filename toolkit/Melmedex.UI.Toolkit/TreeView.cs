/*
 * Wraps a WinForms TreeView so callers work with toolkit nodes. Each TreeNode owns a native node
 * whose Tag points back to it, and the node collections and tree events use that Tag to map native
 * nodes to wrappers. The tree keeps one image list, adding each distinct image once under a
 * generated key that nodes then refer to. Mouse handlers track double clicks, so double-click
 * expansion can be cancelled, and on a right click they select the node under the pointer and open
 * the context menu. At most one node is ever selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SWF = System.Windows.Forms;
using Melmedex.UI.Toolkit.Drawing;
using Color = Melmedex.Utilities.Color;

namespace Melmedex.UI.Toolkit
{
    public class TreeViewEventArgs : EventArgs
    {
        internal TreeViewEventArgs(TreeNode node) { Node = node; }
        public TreeNode Node { get; private set; }
    }

    public class TreeViewSelectionChangedEventArgs : EventArgs { }
    public class TreeViewContextMenuEventArgs : EventArgs
    {
        internal TreeViewContextMenuEventArgs(Point globalLocation) { GlobalLocation = globalLocation; }
        public Point GlobalLocation { get; private set; }
    }

    public class TreeNodeCollection : IEnumerable<TreeNode>
    {
        private readonly SWF.TreeNodeCollection _nodes;
        internal TreeNodeCollection(SWF.TreeNodeCollection nodes) { _nodes = nodes; }
        public int Count { get { return _nodes.Count; } }
        /// <summary>
        /// Relies on each native node having been added as a TreeNode, whose Tag is the wrapper.
        /// </summary>
        public TreeNode this[int index] { get { return (TreeNode)_nodes[index].Tag; } }
        public void Add(TreeNode node) { _nodes.Add(node.Native); }
        public void Remove(TreeNode node) { _nodes.Remove(node.Native); }
        public void Insert(int index, TreeNode node) { _nodes.Insert(index, node.Native); }
        public void Clear() { _nodes.Clear(); }
        /// <summary>
        /// The wrappers are copied into a list first, so the collection can change while callers
        /// iterate.
        /// </summary>
        public IEnumerator<TreeNode> GetEnumerator() { return _nodes.Cast<SWF.TreeNode>().Select(n => (TreeNode)n.Tag).ToList().GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class TreeNode
    {
        internal readonly SWF.TreeNode Native = new SWF.TreeNode();
        private readonly TreeView _tree;
        private Image _image;
        private object _tag;

        /// <summary>A node for the tree; add it to the tree's or another node's Nodes.</summary>
        public TreeNode(TreeView tree)
        {
            _tree = tree;
            // The native Tag holds this back-pointer, through which collections and tree events
            // find the wrapper; callers' own data goes in the separate Tag property.
            Native.Tag = this;
            Nodes = new TreeNodeCollection(Native.Nodes);
        }

        public TreeNodeCollection Nodes { get; private set; }
        public string Text { get { return Native.Text; } set { Native.Text = value ?? ""; } }
        public string Name { get { return Native.Name; } set { Native.Name = value ?? ""; } }
        /// <summary>
        /// Kept in a field because the native node's Tag holds the back-pointer.
        /// </summary>
        public object Tag { get { return _tag; } set { _tag = value; } }
        public Color ForeColor { get { return Color.From(Native.ForeColor); } set { Native.ForeColor = value.ToNative(); } }
        /// <summary>
        /// Null for a top-level node.
        /// </summary>
        public TreeNode Parent { get { return Native.Parent != null ? (TreeNode)Native.Parent.Tag : null; } }
        public bool IsExpanded { get { return Native.IsExpanded; } }
        public void Expand() { Native.Expand(); }
        public void Collapse() { Native.Collapse(); }
        public Image Image
        {
            get { return _image; }
            // A node made without a tree only remembers its image and does not show it.
            set { _image = value; if (_tree != null) _tree.SetImage(Native, value); }
        }
    }

    /// <summary>A tree of nodes with single or multiple selection.</summary>
    public class TreeView : Control
    {
        internal readonly SWF.TreeView Tree;
        /// <summary>
        /// 32-bit colour keeps alpha, and images are drawn at 16 by 16.
        /// </summary>
        private readonly SWF.ImageList _images = new SWF.ImageList { ColorDepth = SWF.ColorDepth.Depth32Bit, ImageSize = new System.Drawing.Size(16, 16) };
        /// <summary>
        /// Maps each image given to nodes to its key in the image list, so an image used by many
        /// nodes is added once.
        /// </summary>
        private readonly Dictionary<Image, string> _imageKeys = new Dictionary<Image, string>();
        /// <summary>
        /// How many BeginUpdate calls are still open.
        /// </summary>
        private int _updateDepth;

        /// <summary>
        /// With HideSelection off, the selected node stays highlighted when the tree loses focus.
        /// </summary>
        public TreeView() : base(new SWF.TreeView { HideSelection = false, ShowLines = true })
        {
            Tree = (SWF.TreeView)Native;
            Tree.ImageList = _images;
            Nodes = new TreeNodeCollection(Tree.Nodes);
            Tree.AfterSelect += (s, e) => { var h = SelectionChanged; if (h != null) h(this, new TreeViewSelectionChangedEventArgs()); };
            Tree.AfterExpand += (s, e) => { var h = AfterExpand; if (h != null) h(this, new TreeViewEventArgs((TreeNode)e.Node.Tag)); };
            Tree.AfterCollapse += (s, e) => { var h = AfterCollapse; if (h != null) h(this, new TreeViewEventArgs((TreeNode)e.Node.Tag)); };
            // Cancels a user-driven expand or collapse only while a double click is in progress
            // and double-click expansion is off.
            Tree.BeforeExpand += (s, e) => { if (!ExpandNodeOnDoubleClickEnabled && e.Action == SWF.TreeViewAction.Expand && _doubleClicking) e.Cancel = true; };
            Tree.BeforeCollapse += (s, e) => { if (!ExpandNodeOnDoubleClickEnabled && e.Action == SWF.TreeViewAction.Collapse && _doubleClicking) e.Cancel = true; };
            Tree.MouseDown += (s, e) =>
            {
                // The flag stays set from the press to the release, the window in which
                // BeforeExpand and BeforeCollapse check it; MouseUp clears it.
                _doubleClicking = e.Clicks > 1;
                // A right click selects the node under the mouse before the menu opens.
                if (e.Button == SWF.MouseButtons.Right)
                {
                    var n = Tree.GetNodeAt(e.X, e.Y);
                    if (n != null) Tree.SelectedNode = n;
                }
            };
            Tree.MouseUp += (s, e) =>
            {
                _doubleClicking = false;
                // The menu opens only when the option is on and a menu is set.
                // BeforeShowContextMenu handlers run first and get the same screen point the menu
                // opens at.
                if (e.Button == SWF.MouseButtons.Right && ContextMenuEventsEnabled && ContextMenu != null)
                {
                    var h = BeforeShowContextMenu;
                    var at = Point.From(Tree.PointToScreen(e.Location));
                    if (h != null) h(this, new TreeViewContextMenuEventArgs(at));
                    ContextMenu.Show(at);
                }
            };
        }

        private bool _doubleClicking;

        public TreeNodeCollection Nodes { get; private set; }
        public event EventHandler<TreeViewSelectionChangedEventArgs> SelectionChanged;
        public event EventHandler<TreeViewEventArgs> AfterExpand;
        public event EventHandler<TreeViewEventArgs> AfterCollapse;
        /// <summary>Raised before the context menu opens (right click), when ContextMenuEventsEnabled.</summary>
        public event EventHandler<TreeViewContextMenuEventArgs> BeforeShowContextMenu;

        public ContextMenu ContextMenu { get; set; }
        /// <summary>Whether more than one node can be selected (this tree keeps one).</summary>
        public bool IsMultiSelectable { get; set; }
        public bool ContextMenuEventsEnabled { get; set; }
        /// <summary>Whether a double click expands or collapses a node.</summary>
        public bool ExpandNodeOnDoubleClickEnabled { get; set; } = true;

        public IList<TreeNode> SelectedNodes
        {
            // A new list holding at most the one selected node.
            get { return Tree.SelectedNode != null ? new List<TreeNode> { (TreeNode)Tree.SelectedNode.Tag } : new List<TreeNode>(); }
        }

        /// <summary>Selects the nodes (this tree selects one: the first given).</summary>
        public void SelectNodes(IEnumerable<TreeNode> nodes)
        {
            // Selects the first non-null node; null, empty or all-null input clears the selection.
            var first = nodes != null ? nodes.FirstOrDefault(n => n != null) : null;
            Tree.SelectedNode = first != null ? first.Native : null;
        }

        /// <summary>
        /// Nested calls are counted so only the outermost pair reaches the native tree: Begin,
        /// Begin, End, End redraws once, at the last End.
        /// </summary>
        public void BeginUpdate() { if (_updateDepth++ == 0) Tree.BeginUpdate(); }
        /// <summary>
        /// An EndUpdate at depth 0 does nothing.
        /// </summary>
        public void EndUpdate() { if (_updateDepth > 0 && --_updateDepth == 0) Tree.EndUpdate(); }

        internal void SetImage(SWF.TreeNode node, Image image)
        {
            // Null clears both keys. The selected key always matches the normal one, so the icon
            // does not change on selection.
            if (image == null) { node.ImageKey = node.SelectedImageKey = ""; return; }
            string key;
            if (!_imageKeys.TryGetValue(image, out key))
            {
                // Keys are "img" plus the number of images registered so far: the first is img0,
                // the next img1.
                key = "img" + _imageKeys.Count;
                _imageKeys[image] = key;
                _images.Images.Add(key, image.Native);
            }
            node.ImageKey = node.SelectedImageKey = key;
        }
    }
}
