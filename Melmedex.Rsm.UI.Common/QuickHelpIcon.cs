/*
 * Provides a quick help trigger drawn as a clickable help icon label that is hidden while help is
 * disabled.
 */
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;

namespace Melmedex.Rsm.UI.Common
{
	/// <summary>
	/// A help icon label that shows quick help when clicked
	/// </summary>
	public class QuickHelpIcon : QuickHelpControl
    {
        #region PublicInstanceMethods

        public QuickHelpIcon()
            : this(null)
        {
        }

        /// <summary>
        /// Construct a quick help control with the quick help string set
        /// </summary>
        public QuickHelpIcon(string quickHelpIdOrText)
        {
            InitializeComponent();
            SetQuickHelpText(quickHelpIdOrText);
        }

        public int GetSide()
        {
            Size size = _iconLabel.Image.Size;
            // The side is the larger image dimension plus 4; for example, a 16x16 icon gives 20.
            return (size.Width > size.Height ? size.Width : size.Height) + 4;
        }
        #endregion PublicInstanceMethods

        #region ProtectedInstanceMethods
        protected override void ProcessEnabledChanged()
        {
            // Hiding the icon removes the click target while help is disabled, and the base call
            // still updates the tooltip.
            _iconLabel.Visible = HelpEnabled;
            base.ProcessEnabledChanged();
        }

        #endregion ProtectedInstanceMethods

        #region PrivateInstanceMethods

        private void InitializeComponent()
        {
            _iconLabel = new Label
            {
                Alignment = Alignment.Middle,
                Image = SingleInstance.GetImage("RSM-Help-16x16"),
                Cursor = Cursors.PointingHand
            };
            _iconLabel.ForeColor = _iconLabel.BackColor;

            SetControl(_iconLabel);
        }

        private Label _iconLabel;
        #endregion
	}
}
