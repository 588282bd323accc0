/*
 * Wraps WinForms forms in toolkit windows, modal dialogs, button dialogs, message boxes and a
 * save-file prompt. Each Window owns one native form holding a filling content panel, with menu,
 * tool and status strips docked around it and created only when first requested. Closing goes from
 * the form's FormClosing event through BeforeClose, whose handlers can cancel it, and then to
 * OnClosed, which ends the thread's message loop once no other toolkit window remains. Toolkit
 * enums mirror the WinForms values one-to-one, so results and states convert by plain integer
 * casts.
 */
using System;
using System.Linq;
using SWF = System.Windows.Forms;
using Melmedex.UI.Toolkit.Drawing;
using Color = Melmedex.Utilities.Color;

namespace Melmedex.UI.Toolkit
{
    public enum WindowState { Normal, Minimized, Maximized }

    /// <summary>
    /// OK and Ok share 1 and the rest match WinForms DialogResult numbering, so a native result
    /// such as Yes (6) casts straight to Yes here.
    /// </summary>
    public enum DialogResult { None = 0, OK = 1, Ok = 1, Cancel = 2, Abort = 3, Retry = 4, Ignore = 5, Yes = 6, No = 7 }

    public class WindowCloseEventArgs : EventArgs
    {
        /// <summary>
        /// CloseApplication is fixed at construction; only InterruptClose is meant to be changed by
        /// handlers.
        /// </summary>
        public WindowCloseEventArgs(bool closeApplication) { CloseApplication = closeApplication; }
        /// <summary>True when the whole application is being closed (session end).</summary>
        public bool CloseApplication { get; private set; }
        /// <summary>Set to keep the window open.</summary>
        public bool InterruptClose { get; set; }
    }

    /// <summary>A top-level window: one content control, optional menu bar, tool bar and status bar.</summary>
    public class Window : Control
    {
        /// <summary>
        /// Every member below acts on this form; the same form is passed to the base control as its
        /// native control.
        /// </summary>
        internal readonly SWF.Form Form;
        /// <summary>
        /// Dock Fill panel that holds the single content control, so swapping content never
        /// disturbs the docked bars.
        /// </summary>
        private readonly SWF.Panel _content;
        private Icon _icon;
        private MenuBar _menuBar;
        private ToolBar _toolBar;
        private StatusBar _statusBar;
        /// <summary>
        /// While set, FormClosing returns at once, so BeforeClose handlers cannot interrupt the
        /// close.
        /// </summary>
        internal bool ClosingForQuit;

        public Window() : this(new SWF.Form { StartPosition = SWF.FormStartPosition.WindowsDefaultLocation }) { }

        internal Window(SWF.Form form) : base(form)
        {
            Form = form;
            _content = new SWF.Panel { Dock = SWF.DockStyle.Fill };
            Form.Controls.Add(_content);
            // KeyPreview lets the form see key events before the focused child control does.
            Form.KeyPreview = true;
            Form.FormClosing += Form_FormClosing;
            Form.FormClosed += (s, e) => OnClosed();
            Form.Shown += (s, e) => OnShown(EventArgs.Empty);
            Form.Resize += (s, e) =>
            {
                // A hidden form stays Minimized, which is why Show restores the Normal state
                // before activating.
                if (HideWhenMinimized && Form.WindowState == SWF.FormWindowState.Minimized) Form.Hide();
            };
        }

        private void Form_FormClosing(object sender, SWF.FormClosingEventArgs e)
        {
            if (ClosingForQuit) return;
            // Only a Windows shutdown or Task Manager close counts as closing the application; a
            // user close or Close() gives false.
            var args = new WindowCloseEventArgs(e.CloseReason == SWF.CloseReason.WindowsShutDown || e.CloseReason == SWF.CloseReason.TaskManagerClosing);
            OnBeforeClose(args);
            // Setting e.Cancel keeps the form open, and FormClosed and OnClosed are then not
            // raised.
            if (args.InterruptClose) e.Cancel = true;
        }

        internal virtual void OnClosed()
        {
            // The message loop ends with the last toolkit window that is still open (ending it closes the thread's windows,
            // a hidden one too).
            if (!SWF.Application.OpenForms.Cast<SWF.Form>().Any(f => f != Form && f.Tag is Window)
                && !(this is Dialog))
                SWF.Application.ExitThread();
        }

        /// <summary>Raised before the window closes; handlers may interrupt the close.</summary>
        public event EventHandler<WindowCloseEventArgs> BeforeClose;
        public event EventDelegate Shown;

        protected virtual void OnBeforeClose(WindowCloseEventArgs args) { var h = BeforeClose; if (h != null) h(this, args); }
        protected virtual void OnShown(EventArgs args) { var h = Shown; if (h != null) h(this, args); }

        /// <summary>
        /// Restoring a minimized form covers a window hidden to the tray by HideWhenMinimized;
        /// BringToFront and Activate then give it focus.
        /// </summary>
        public virtual void Show() { Form.Show(); if (Form.WindowState == SWF.FormWindowState.Minimized) Form.WindowState = SWF.FormWindowState.Normal; Form.BringToFront(); Form.Activate(); }
        public void Hide() { Form.Hide(); }
        public void Close() { Form.Close(); }

        public Icon Icon
        {
            get { return _icon; }
            // A null icon clears the form's icon and is stored as null.
            set { _icon = value; Form.Icon = value != null ? value.Native : null; }
        }

        public WindowState WindowState
        {
            // Normal, Minimized and Maximized are 0, 1 and 2 in both enums, so the casts keep
            // their meaning both ways.
            get { return (WindowState)(int)Form.WindowState; }
            set { Form.WindowState = (SWF.FormWindowState)(int)value; }
        }

        public bool TopMost { get { return Form.TopMost; } set { Form.TopMost = value; } }
        public bool MinimizeBox { get { return Form.MinimizeBox; } set { Form.MinimizeBox = value; } }
        public bool MaximizeBox { get { return Form.MaximizeBox; } set { Form.MaximizeBox = value; } }
        /// <summary>Hides the window (to the tray) when it is minimized.</summary>
        public bool HideWhenMinimized { get; set; }

        /// <summary>Sets the one control that fills the window.</summary>
        public void SetControl(Control control)
        {
            // Clearing first means a null control leaves the window empty rather than keeping the
            // old content.
            _content.Controls.Clear();
            if (control == null) return;
            control.Native.Dock = SWF.DockStyle.Fill;
            _content.Controls.Add(control.Native);
        }

        /// <summary>Adds a control to the window, filling it.</summary>
        public void Add(Control control) { SetControl(control); }

        public MenuBar CreateMenuBar()
        {
            // Calling again returns the same bar, so the strip is never added twice.
            if (_menuBar == null)
            {
                _menuBar = new MenuBar();
                Form.MainMenuStrip = _menuBar.Strip;
                Form.Controls.Add(_menuBar.Strip);
                // WinForms docks controls from the back of the z-order first, so sending the strip
                // to the back gives it the outermost edge, outside the fill panel.
                _menuBar.Strip.SendToBack();
            }
            return _menuBar;
        }

        public ToolBar CreateToolBar()
        {
            if (_toolBar == null)
            {
                _toolBar = new ToolBar();
                Form.Controls.Add(_toolBar.Strip);
                _toolBar.Strip.SendToBack();
                // The menu is sent back again after the tool bar so it stays above it; a menu
                // created later is sent back by CreateMenuBar itself.
                if (_menuBar != null) _menuBar.Strip.SendToBack();
            }
            return _toolBar;
        }

        public StatusBar StatusBar
        {
            get
            {
                // Created on first read, so reading this property alone adds a status bar to the
                // window.
                if (_statusBar == null)
                {
                    _statusBar = new StatusBar();
                    Form.Controls.Add(_statusBar.Strip);
                }
                return _statusBar;
            }
        }
    }

    public enum DialogButtons { None, Ok, OkCancel, YesNo }

    /// <summary>A modal window.</summary>
    public class Dialog : Window
    {
        public enum DialogStartLocation { CenterParent, WindowsDefaultLocation, CenterScreen, Manual }

        /// <summary>
        /// Dialogs stay out of the taskbar, have no minimize or maximize box and start centred on
        /// their owner.
        /// </summary>
        public Dialog() : base(new SWF.Form { ShowInTaskbar = false, MinimizeBox = false, MaximizeBox = false, StartPosition = SWF.FormStartPosition.CenterParent }) { }

        public DialogStartLocation StartLocation
        {
            get
            {
                // Any start position without a matching case, such as WindowsDefaultBounds, reads
                // as WindowsDefaultLocation.
                switch (Form.StartPosition)
                {
                    case SWF.FormStartPosition.CenterParent: return DialogStartLocation.CenterParent;
                    case SWF.FormStartPosition.CenterScreen: return DialogStartLocation.CenterScreen;
                    case SWF.FormStartPosition.Manual: return DialogStartLocation.Manual;
                    default: return DialogStartLocation.WindowsDefaultLocation;
                }
            }
            set
            {
                switch (value)
                {
                    case DialogStartLocation.CenterParent: Form.StartPosition = SWF.FormStartPosition.CenterParent; break;
                    case DialogStartLocation.CenterScreen: Form.StartPosition = SWF.FormStartPosition.CenterScreen; break;
                    case DialogStartLocation.Manual: Form.StartPosition = SWF.FormStartPosition.Manual; break;
                    default: Form.StartPosition = SWF.FormStartPosition.WindowsDefaultLocation; break;
                }
            }
        }

        public override Point Location
        {
            get { return base.Location; }
            // The start position is applied when the form is first shown, so it switches to Manual
            // here to keep CenterParent from overriding the chosen location.
            set { Form.StartPosition = SWF.FormStartPosition.Manual; base.Location = value; }
        }

        /// <summary>The result the dialog closes with; setting it closes a shown dialog.</summary>
        public DialogResult DialogResult
        {
            get { return (DialogResult)(int)Form.DialogResult; }
            set { Form.DialogResult = (SWF.DialogResult)(int)value; }
        }

        /// <summary>
        /// Blocks in its own modal loop until the form closes, for instance when a button with a
        /// DialogResult is clicked or DialogResult is set.
        /// </summary>
        public DialogResult ShowDialog() { return (DialogResult)(int)Form.ShowDialog(); }

        public DialogResult ShowDialog(Control owner)
        {
            // The owner is the form that contains the given control; a null owner, or one not yet
            // on a form, shows the dialog without an owner.
            var ownerForm = owner != null ? owner.Native.FindForm() : null;
            return (DialogResult)(int)(ownerForm != null ? Form.ShowDialog(ownerForm) : Form.ShowDialog());
        }
    }

    /// <summary>A dialog with a row of standard buttons below its control.</summary>
    public class PrebuiltDialog : Dialog
    {
        public PrebuiltDialog(DialogButtons buttons)
        {
            // With None the dialog gets no button row and no accept or cancel button.
            if (buttons == DialogButtons.None) return;
            // RightToLeft flow puts the first button added at the right edge; for OkCancel, Cancel
            // sits rightmost with OK to its left.
            var bar = new SWF.FlowLayoutPanel { Dock = SWF.DockStyle.Bottom, FlowDirection = SWF.FlowDirection.RightToLeft, AutoSize = true };
            Action<string, SWF.DialogResult> add = (text, result) =>
            {
                var b = new SWF.Button { Text = text, DialogResult = result };
                bar.Controls.Add(b);
                // Escape presses the Cancel or No button and Enter presses the other; a button's
                // DialogResult closes the modal form with that result.
                if (result == SWF.DialogResult.Cancel || result == SWF.DialogResult.No) Form.CancelButton = b; else Form.AcceptButton = b;
            };
            switch (buttons)
            {
                case DialogButtons.Ok: add("OK", SWF.DialogResult.OK); break;
                case DialogButtons.OkCancel: add("Cancel", SWF.DialogResult.Cancel); add("OK", SWF.DialogResult.OK); break;
                case DialogButtons.YesNo: add("No", SWF.DialogResult.No); add("Yes", SWF.DialogResult.Yes); break;
            }
            // Added after the content panel and docked Bottom, the row takes its strip of the form
            // before the panel fills what is left.
            Form.Controls.Add(bar);
        }
    }

    public enum MessageBoxType { Info, Warning, Error, Question, QuestionWarning, QuestionError, ExclamationCircle }
    /// <summary>
    /// Values match WinForms MessageBoxButtons, so YesNoCancel is 3 and YesNo is 4 and the numbers
    /// skip the unused 2.
    /// </summary>
    public enum MessageBoxButtons { OK = 0, Ok = 0, OKCancel = 1, YesNoCancel = 3, YesNo = 4 }

    public static class MessageBox
    {
        public static DialogResult Show(Control owner, string text, string caption, MessageBoxType type)
        {
            return Show(owner, text, caption, type, MessageBoxButtons.OK);
        }

        public static DialogResult Show(Control owner, string text, string caption, MessageBoxType type, MessageBoxButtons buttons)
        {
            SWF.MessageBoxIcon icon;
            switch (type)
            {
                // The question variants take the icon of their severity: QuestionError shows
                // Error, QuestionWarning shows Warning.
                case MessageBoxType.Error: case MessageBoxType.QuestionError: icon = SWF.MessageBoxIcon.Error; break;
                // ExclamationCircle has no icon of its own here and shows the Warning icon.
                case MessageBoxType.Warning: case MessageBoxType.QuestionWarning: case MessageBoxType.ExclamationCircle: icon = SWF.MessageBoxIcon.Warning; break;
                case MessageBoxType.Question: icon = SWF.MessageBoxIcon.Question; break;
                default: icon = SWF.MessageBoxIcon.Information; break;
            }
            var ownerForm = owner != null ? owner.Native.FindForm() : null;
            // Null text or caption is shown as an empty string; the native result then maps to the
            // toolkit DialogResult by value.
            var r = ownerForm != null
                ? SWF.MessageBox.Show(ownerForm, text ?? "", caption ?? "", (SWF.MessageBoxButtons)(int)buttons, icon)
                : SWF.MessageBox.Show(text ?? "", caption ?? "", (SWF.MessageBoxButtons)(int)buttons, icon);
            return (DialogResult)(int)r;
        }
    }

    public static class FileDialog
    {
        /// <summary>Asks for a file to save to; returns OK with the chosen path and filter index (0-based).</summary>
        public static DialogResult ShowSaveDialog(Control owner, string initialDirectory, string filter, int filterIndex,
            out string selectedPath, string title, string defaultFileName, bool overwritePrompt, out int selectedFilterIndex)
        {
            // The dialog is disposed when the using block ends, so its file name and filter index
            // are read before returning.
            using (var dlg = new SWF.SaveFileDialog
            {
                InitialDirectory = initialDirectory ?? "",
                Filter = filter ?? "",
                FilterIndex = filterIndex + 1,
                FileName = defaultFileName ?? "",
                OverwritePrompt = overwritePrompt,
            })
            {
                if (title != null) dlg.Title = title;
                var ownerForm = owner != null ? owner.Native.FindForm() : null;
                // Without an owner form the dialog is shown ownerless, as in ShowDialog(Control).
                var r = ownerForm != null ? dlg.ShowDialog(ownerForm) : dlg.ShowDialog();
                // Path and index are filled in even when the user cancels, so callers should check
                // for OK before using them.
                selectedPath = dlg.FileName;
                // Converted back to 0-based: choosing the second filter gives FilterIndex 2 and a
                // returned 1.
                selectedFilterIndex = dlg.FilterIndex - 1;
                return (DialogResult)(int)r;
            }
        }
    }
}
