/*
 * Keeps a list of quick help controls and switches all of them on or off together.
 */
using System.Collections.Generic;

namespace Melmedex.Rsm.UI.Common
{
	public class QuickHelpManager
	{
		#region PublicInstanceMethods

        public QuickHelpManager()
		{
		}

        public void Add(QuickHelpControl quickHelpControl)
        {
            _quickHelpControls.Add(quickHelpControl);
        }

        public void SetEnabled(bool enabled)
        {
            // Repeated calls with the same value do nothing. Add does not push the current state,
            // so a control added after disabling stays enabled until the next change.
            if (_quickHelpEnabled == enabled)
            {
                return;
            }
            _quickHelpEnabled = enabled;
            foreach (QuickHelpControl control in _quickHelpControls)
            {
                control.SetEnabled(enabled);
            }
        }

        #endregion PublicInstanceMethods

        #region PrivateInstanceAttributes

        private List<QuickHelpControl> _quickHelpControls = new List<QuickHelpControl>();
        private bool _quickHelpEnabled = true;
        #endregion PrivateInstanceAttributes
    }
}
