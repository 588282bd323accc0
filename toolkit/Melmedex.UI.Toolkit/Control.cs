using System;
using SWF = System.Windows.Forms;
using Melmedex.UI.Toolkit.Drawing;
using Color = Melmedex.Utilities.Color;

namespace Melmedex.UI.Toolkit
{
    /// <summary>
    /// Secondary is the same value as Right, so a right click compares equal to both names.
    /// </summary>
    public enum MouseButton { None, Left, Right, Middle, Secondary = Right }

    [Flags]
    public enum KeyModifiers { None = 0, Shift = 1, Control = 2, Alt = 4 }

    /// <summary>Key codes (the same values as the window system's).</summary>
    public enum Keys
    {
        /// <summary>
        /// KeyEventArgs.KeyCode casts the window system's key code straight to this enum, so these
        /// values must match that system's numbering. Enter and Return are one value. Control is
        /// the modifier bit that ModifierState.FromKeys reads.
        /// </summary>
        None = 0, Enter = 13, Return = 13, End = 35, Home = 36, Delete = 46, A = 65, C = 67,
        F8 = 119, F9 = 120, Control = 0x20000,
    }

    public enum BorderStyle
    {
        /// <summary>
        /// The many names share two values, so any alias compares equal to FixedSingle or
        /// ThreeDSunken. Label maps every style except None and ThreeDSunken to a single line.
        /// </summary>
        None, FixedSingle, Fixed = FixedSingle, Solid = FixedSingle, OneWayBoth = FixedSingle, DoubleLine = FixedSingle,
        ThreeDSunken, Fixed3D = ThreeDSunken, RaisedLine = ThreeDSunken, RaisedOuter = ThreeDSunken,
    }

    /// <summary>The modifier keys held; compares with KeyModifiers and with the modifier Keys.</summary>
    public struct ModifierState
    {
        private readonly KeyModifiers _value;
        internal ModifierState(KeyModifiers value) { _value = value; }
        /// <summary>
        /// Only the modifier bits (0x10000, 0x20000, 0x40000) are read; the key code part is
        /// ignored. Keys.Control gives Control, and Keys.A gives None.
        /// </summary>
        private static KeyModifiers FromKeys(Keys k)
        {
            var m = KeyModifiers.None;
            if (((int)k & 0x10000) != 0) m |= KeyModifiers.Shift;
            if (((int)k & 0x20000) != 0) m |= KeyModifiers.Control;
            if (((int)k & 0x40000) != 0) m |= KeyModifiers.Alt;
            return m;
        }
        public static implicit operator KeyModifiers(ModifierState s) { return s._value; }
        public static bool operator ==(ModifierState a, KeyModifiers b) { return a._value == b; }
        public static bool operator !=(ModifierState a, KeyModifiers b) { return a._value != b; }
        public static bool operator ==(ModifierState a, Keys b) { return a._value == FromKeys(b); }
        public static bool operator !=(ModifierState a, Keys b) { return a._value != FromKeys(b); }
        /// <summary>
        /// Equals is true only for another ModifierState with the same value, unlike ==, which also
        /// compares with KeyModifiers and Keys.
        /// </summary>
        public override bool Equals(object obj) { return obj is ModifierState && ((ModifierState)obj)._value == _value; }
        public override int GetHashCode() { return (int)_value; }
    }

    public class MouseEventArgs : EventArgs
    {
        public MouseEventArgs(MouseButton button, Point location, Point globalLocation)
        {
            Button = button; Location = location; GlobalLocation = globalLocation;
        }
        internal MouseEventArgs(SWF.Control control, SWF.MouseEventArgs e)
            : this(ToButton(e.Button), new Point(e.X, e.Y), Point.From(control.PointToScreen(new System.Drawing.Point(e.X, e.Y)))) { }
        internal static MouseButton ToButton(SWF.MouseButtons b)
        {
            // When several buttons are down, Left wins over Right, and Right over Middle.
            if ((b & SWF.MouseButtons.Left) != 0) return MouseButton.Left;
            if ((b & SWF.MouseButtons.Right) != 0) return MouseButton.Right;
            if ((b & SWF.MouseButtons.Middle) != 0) return MouseButton.Middle;
            return MouseButton.None;
        }
        public MouseButton Button { get; private set; }
        /// <summary>The modifier keys held.</summary>
        public ModifierState Modifiers
        {
            // This reads the keyboard state at the moment the property is read, not when the mouse
            // event happened.
            get
            {
                var k = SWF.Control.ModifierKeys;
                var m = KeyModifiers.None;
                if ((k & SWF.Keys.Shift) != 0) m |= KeyModifiers.Shift;
                if ((k & SWF.Keys.Control) != 0) m |= KeyModifiers.Control;
                if ((k & SWF.Keys.Alt) != 0) m |= KeyModifiers.Alt;
                return new ModifierState(m);
            }
        }
        /// <summary>Position in the control.</summary>
        public Point Location { get; private set; }
        /// <summary>Position on the screen.</summary>
        public Point GlobalLocation { get; private set; }
    }

    public class KeyEventArgs : EventArgs
    {
        internal readonly SWF.KeyEventArgs Native;
        internal KeyEventArgs(SWF.KeyEventArgs native) { Native = native; }
        /// <summary>
        /// Values with no named member still pass through as unnamed Keys values.
        /// </summary>
        public Keys KeyCode { get { return (Keys)(int)Native.KeyCode; } }
        public ModifierState Modifiers
        {
            get
            {
                var m = KeyModifiers.None;
                if (Native.Shift) m |= KeyModifiers.Shift;
                if (Native.Control) m |= KeyModifiers.Control;
                if (Native.Alt) m |= KeyModifiers.Alt;
                return new ModifierState(m);
            }
        }
        /// <summary>
        /// This writes through to the native arguments, so a handler setting it suppresses the key
        /// press in the native control.
        /// </summary>
        public bool SuppressKeyPress { get { return Native.SuppressKeyPress; } set { Native.SuppressKeyPress = value; } }
    }

    public class SizeChangedEventArgs : EventArgs { }
    public class LocationChangedEventArgs : EventArgs { }

    /// <summary>
    /// Base of every toolkit control; each wraps one Windows Forms control (Native).
    /// </summary>
    public class Control : IDisposable
    {
        internal readonly SWF.Control Native;
        private Font _font;
        private Cursor _cursor;

        internal Control(SWF.Control native)
        {
            Native = native;
            // FromNative and Parent find the wrapper through the native Tag. The public Tag
            // property is a separate field, so user data never overwrites this link.
            Native.Tag = this;
            // A grid view's native grid calls these itself, around its own handling (GridView.NativeGrid).
            if (!(native is GridView.NativeGrid))
            {
                Native.MouseDown += (s, e) => OnMouseDown(new MouseEventArgs(Native, e));
                Native.MouseUp += (s, e) => OnMouseUp(new MouseEventArgs(Native, e));
                Native.KeyDown += (s, e) => OnKeyDown(new KeyEventArgs(e));
            }
            // The handler is copied before the null check, so an unsubscribe between check and
            // call cannot cause a null call.
            Native.SizeChanged += (s, e) => { var h = SizeChanged; if (h != null) h(this, new SizeChangedEventArgs()); };
            Native.LocationChanged += (s, e) => { var h = LocationChanged; if (h != null) h(this, new LocationChangedEventArgs()); };
            Native.EnabledChanged += (s, e) => ProcessEnabledChanged();
            Native.GotFocus += (s, e) => { var h = GotFocus; if (h != null) h(this, EventArgs.Empty); };
            Native.LostFocus += (s, e) => { var h = LostFocus; if (h != null) h(this, EventArgs.Empty); };
        }

        /// <summary>An empty control, a plain area.</summary>
        public Control() : this(new SWF.Panel()) { }

        public event EventHandler<MouseEventArgs> MouseDown;
        public event EventHandler<MouseEventArgs> MouseUp;
        public event EventHandler<KeyEventArgs> KeyDown;
        public event EventHandler<SizeChangedEventArgs> SizeChanged;
        public event EventHandler<LocationChangedEventArgs> LocationChanged;
        public event EventDelegate GotFocus;
        public event EventDelegate LostFocus;

        protected virtual void OnMouseDown(MouseEventArgs e) { var h = MouseDown; if (h != null) h(this, e); }
        protected virtual void OnMouseUp(MouseEventArgs e) { var h = MouseUp; if (h != null) h(this, e); }
        protected virtual void OnKeyDown(KeyEventArgs e) { var h = KeyDown; if (h != null) h(this, e); }
        protected virtual void ProcessEnabledChanged() { }

        /// <summary>
        /// Gives null for a null control and for a native control no wrapper was built for.
        /// </summary>
        internal static Control FromNative(SWF.Control native) { return native == null ? null : native.Tag as Control; }

        public virtual string Text { get { return Native.Text; } set { Native.Text = value ?? ""; } }
        public virtual bool Visible { get { return Native.Visible; } set { Native.Visible = value; } }
        public virtual bool Enabled { get { return Native.Enabled; } set { Native.Enabled = value; } }
        public object Tag { get; set; }
        public string Name { get { return Native.Name; } set { Native.Name = value; } }
        public string ToolTipText
        {
            get { return _toolTipText; }
            // The ToolTip is created on the first set and reused; each set replaces the text
            // shown.
            set { _toolTipText = value; if (_toolTip == null) _toolTip = new SWF.ToolTip(); _toolTip.SetToolTip(Native, value); }
        }
        private string _toolTipText;
        private SWF.ToolTip _toolTip;

        public Font Font
        {
            // The native font is wrapped once and cached. A later change made directly to
            // Native.Font is not seen here.
            get { return _font ?? (_font = new Font(Native.Font)); }
            set { _font = value; Native.Font = value != null ? value.Native : null; }
        }
        public Color ForeColor { get { return Color.From(Native.ForeColor); } set { Native.ForeColor = value.ToNative(); } }
        public Color BackColor { get { return Color.From(Native.BackColor); } set { Native.BackColor = value.ToNative(); } }
        public Cursor Cursor
        {
            // If no cursor was set, each read returns a new wrapper.
            get { return _cursor ?? new Cursor(Native.Cursor); }
            // Null restores the default cursor rather than clearing it.
            set { _cursor = value; Native.Cursor = value != null ? value.Native : SWF.Cursors.Default; }
        }
        public Padding Margins
        {
            get { var m = Native.Margin; return new Padding(m.Left, m.Top, m.Right, m.Bottom); }
            set { Native.Margin = value.ToNative(); }
        }

        public virtual Size Size { get { return Size.From(Native.Size); } set { Native.Size = value.ToNative(); } }
        public Size ClientSize { get { return Size.From(Native.ClientSize); } set { Native.ClientSize = value.ToNative(); } }
        public int Width { get { return Native.Width; } set { Native.Width = value; } }
        public int Height { get { return Native.Height; } set { Native.Height = value; } }
        public virtual Point Location { get { return Point.From(Native.Location); } set { Native.Location = value.ToNative(); } }
        /// <summary>Position and size in the parent.</summary>
        public Rectangle Bounds { get { var b = Native.Bounds; return new Rectangle(b.X, b.Y, b.Width, b.Height); } }
        /// <summary>The size the control would like to have.</summary>
        public Size PreferredSize { get { return Size.From(Native.PreferredSize); } }
        /// <summary>
        /// Also true when a child control holds the focus.
        /// </summary>
        public bool Focused { get { return Native.Focused || Native.ContainsFocus; } }
        public IntPtr Handle { get { return Native.Handle; } }
        /// <summary>
        /// False before the handle exists, so callers then run the work directly.
        /// </summary>
        public bool InvokeRequired { get { return Native.IsHandleCreated && Native.InvokeRequired; } }
        public bool AllowDrop { get { return Native.AllowDrop; } set { Native.AllowDrop = value; } }

        /// <summary>The toolkit control that contains this one.</summary>
        public Control Parent
        {
            get
            {
                // Skips native containers that have no wrapper and returns the nearest ancestor
                // that has one.
                for (var p = Native.Parent; p != null; p = p.Parent)
                {
                    var c = p.Tag as Control;
                    if (c != null) return c;
                }
                return null;
            }
        }

        /// <summary>Converts a point in this control to screen coordinates.</summary>
        public Point MapToGlobal(Point p) { return Point.From(Native.PointToScreen(p.ToNative())); }

        public void SuspendLayout() { Native.SuspendLayout(); }
        public void ResumeLayout() { Native.ResumeLayout(true); }
        public virtual void Refresh() { Native.Refresh(); }
        public void Focus() { Native.Focus(); }

        /// <summary>Runs the action on the control's thread, without waiting.</summary>
        public void BeginInvoke(Action action)
        {
            // Before the handle exists, the action runs at once on the caller's thread, and the
            // call waits for it.
            if (Native.IsHandleCreated) Native.BeginInvoke(action);
            else action();
        }

        public void BeginInvoke(Delegate method, params object[] args)
        {
            // Without a handle, the method runs at once; DynamicInvoke wraps any exception it
            // throws in a TargetInvocationException.
            if (Native.IsHandleCreated) Native.BeginInvoke(method, args);
            else method.DynamicInvoke(args);
        }

        public void Invoke(Action action)
        {
            if (Native.IsHandleCreated && Native.InvokeRequired) Native.Invoke(action);
            else action();
        }

        public virtual void Dispose()
        {
            Native.Dispose();
        }
    }

    /// <summary>A control meant to be filled by the application; a plain area.</summary>
    public class UserControl : Control
    {
        public UserControl() : base(new SWF.UserControl()) { }
    }
}
