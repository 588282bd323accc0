/*
 * Attaches click-to-show quick help to one control. SetControl subscribes to that control's
 * MouseDown, and each press while help is enabled shows the stored help text through
 * QuickHelp.Show. The help is placed at the press location or at an anchoring parent. SetEnabled
 * and SetTooltip drive the control's tooltip text, and subclasses override ProcessEnabledChanged
 * to react to enable changes.
 */
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;

namespace Melmedex.Rsm.UI.Common
{
	public class QuickHelpControl
	{
        #region PublicInstanceMethods

        public QuickHelpControl() : this(null)
		{
		}

        /// <summary>
        /// A null control leaves the helper unattached until SetControl supplies one, which is how
        /// QuickHelpIcon builds itself.
        /// </summary>
        public QuickHelpControl(Control control)
		{
			SetControl(control);
		}

        public bool HelpEnabled
        {
            get { return _enabled; }
        }

    	public Control Control
    	{
    		get { return _control; }
    	}

        public void SetControl(Control control)
        {
			HookupMouseDown(control);
        }

        public void SetTooltip(string tooltipWhenHelpEnabled, string tooltipWhenHelpDisabled)
        {
            _tooltipWhenHelpEnabled = tooltipWhenHelpEnabled;
            _tooltipWhenHelpDisabled = tooltipWhenHelpDisabled;
            UpdateTooltip();
        }

        public void SetQuickHelpText(string helpText)
        {
            // With allowHelpIdOnly false, a string with the "qh:" prefix becomes its section text
            // and the unknown section becomes the not-available message. Any other string,
            // including null, is kept as is.
            _quickHelpText = QuickHelp.GetHelpText(helpText, false);
        }

        public void SetAnchoringParent(Control anchoringParent)
        {
            _anchoringParent = anchoringParent;
        }

        public void SetLinkClickedHandler(WhatsThisLinkClickedEventDelegate linkClickedDelegate)
        {
            _linkClickedDelegate = linkClickedDelegate;
        }

        public void SetEnabled(bool enabled)
        {
            _enabled = enabled;
            ProcessEnabledChanged();
        }

        #endregion PublicInstanceMethods

        #region ProtectedAttributes

        protected void SwitchTooltip()
        {
            if (_tooltipWhenHelpEnabled != null && _tooltipWhenHelpDisabled != null)
            {
                UpdateTooltip();
            }
        }

        #endregion ProtectedAttributes

        #region PrivateInstanceMethods

        /// <summary>
        /// Only overwrites the tooltip when a text exists for the current state, so with only one
        /// of the two set the tooltip keeps whatever it last had.
        /// </summary>
        private void UpdateTooltip()
        {
            if (_control != null)
            {
                if (_enabled && _tooltipWhenHelpEnabled != null)
                {
                    _control.ToolTipText = _tooltipWhenHelpEnabled;
                }
                else if (!_enabled && _tooltipWhenHelpDisabled != null)
                {
                    _control.ToolTipText = _tooltipWhenHelpDisabled;
                }
            }
        }

		private void HookupMouseDown(Control control)
		{
			if (_control != null)
			{
				// Unsubscribing from the previous control first keeps a single control raising
				// help, so calling SetControl again moves the helper rather than adding a second
				// trigger.
				_control.MouseDown -= mouseDown;
			}
			_control = control;
			if (_control != null)
			{
				_control.MouseDown += mouseDown;
				UpdateTooltip();
			}
		}

		private void ProcessMouseDown(string quickHelpText)
        {
            if (_anchoringParent != null)
            {
                Point pt = Point.Empty;
                // Point.Empty starts at (0,0), so the help anchors at the middle of the parent's
                // top edge; a parent 201 wide gives (100,0) by integer division.
                pt = new Point(pt.X + _anchoringParent.Width / 2,pt.Y );
                QuickHelp.Show(quickHelpText, _anchoringParent,pt,_linkClickedDelegate);
            }
            else
            {
                QuickHelp.Show(quickHelpText, _control, _lastMouseDownLocation, _linkClickedDelegate);
            }
        }

        /// <summary>
        /// When enabled setting went from true->false or false->true
        /// </summary>
        protected virtual void ProcessEnabledChanged()
        {
            SwitchTooltip();
        }

        #endregion PrivateInstanceMethods

        #region EventHandling

        /// <summary>
        /// Presses while disabled are ignored. The location is saved before showing so
        /// ProcessMouseDown can place help at the click when no anchoring parent is set.
        /// </summary>
        private void mouseDown(object sender, MouseEventArgs args)
        {
            if (_enabled)
            {
                _lastMouseDownLocation = args.Location;
                ProcessMouseDown(_quickHelpText);
            }
        }

        private void whatsThisLinkClicked(object sender, WhatsThisLinkClickedEventArgs args)
        {
            string url = args.URL;
            if (QuickHelp.IsHelpId(url))
            {
                string helpText = QuickHelp.GetHelpText(url);
                ProcessMouseDown(helpText);
            }
        }
        #endregion EventHandling

        #region PrivateInstanceAttributes

        private string _quickHelpText;
		private Control _control;
        /// <summary>
        /// we'll anchor the tooltip to this instead of mouse click location
        /// </summary>
        private Control _anchoringParent;
        private WhatsThisLinkClickedEventDelegate _linkClickedDelegate;
        // points corresponding to where the last mouse down occured
		// we use this as the point where to locate QuickHelpToolTip
		private Point _lastMouseDownLocation = Point.Empty;

		private bool _enabled = true;

        private string _tooltipWhenHelpEnabled;
        private string _tooltipWhenHelpDisabled;
        #endregion PrivateInstanceAttributes
	}
}
