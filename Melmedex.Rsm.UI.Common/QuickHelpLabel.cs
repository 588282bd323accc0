using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;
using Melmedex.Utilities;

namespace Melmedex.Rsm.UI.Common
{
	/// <summary>
	/// A Label with simple quick help functionality
	/// </summary>
	public class QuickHelpLabel : QuickHelpControl
	{
	    #region PublicInstanceMethods

		/// <summary>
		/// No-arg ctor
		/// </summary>
        public QuickHelpLabel()
			: this("")
		{
		}

        /// <summary>
        /// Ctor which takes only a string argument (text)
        /// </summary>
        public QuickHelpLabel(string labelText)
			: this( new Label(labelText) )
		{
		}

		/// <summary>
		/// Ctor which takes a Label as an argument.
		/// </summary>
		public QuickHelpLabel(Label label)
		{
			InitializeLabel(label);
		}

		/// <summary>
		/// The Label that is being helped
		/// </summary>
		public Label Label
		{
			get { return _label; }
		}

	    #endregion PublicInstanceMethods

	    #region PrivateInstanceMethods

        /// <summary>
        /// Method that initializes the Label according to the default initialization.
        /// (underlined, ForeColor blue, cursor = WhatsThis)
        /// </summary>
        private void InitializeLabel(Label label)
        {
            _label = label;
            _label.Alignment = Alignment.Left;
            _label.Font = new Font(_label.Font, FontStyle.Underline);
            _label.ForeColor = Palette.Blue;
            _label.Cursor = Cursors.WhatsThis;

            SetControl(_label);
        }

		private Label _label;
	    #endregion PrivateInstanceMethods
	}
}
