/*
 * Carries wizard page event data: a page's name and index, the active index, a help id and a
 * settable Cancel flag; indices default to -1 and strings to null.
 */
using Melmedex.UI.Toolkit;

namespace Melmedex.Rsm.UI.Core.Panels
{
    public class WizardPageEventArgs : EventArgs
    {
        public string PageName { get; set; }

        public int PageIndex { get; set; }

        public bool Cancel { get; set; }

        public string HelpId { get; set; }

        public int ActiveIndex { get; set; }

        public WizardPageEventArgs()
        {
            HelpId = null;
            Cancel = false;
            PageIndex = -1;
            PageName = null;
            ActiveIndex = -1;
        }
    }
}
