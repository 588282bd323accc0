/*
 * Hosts an advanced queue test panel in a dialog. The panel reports completion through a callback
 * that closes the dialog as OK or Cancel, and it reports errors through a modal error box. The
 * caller then reads the chosen test type and client directory settings back through the
 * pass-through properties.
 */
using Melmedex.Rsm.UI.Common;
using Melmedex.Rsm.UI.Core.Panels;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;

namespace Melmedex.Rsm.UI.Core
{
    public class AdvancedTestDialog : RsmDialog
    {
        private const int MinDialogWidth = 420;
        private const int MaxDialogWidth = 1200;
        private readonly AdvancedTestPanel _testPanel;
        
        public AdvancedTestDialog(string cofiguredQueueName)
        {
            Text = Message.Format("Advanced Test of Queue '{0}'", cofiguredQueueName);
            MinimizeBox = false;

            _testPanel = new AdvancedTestPanel(TestDefinitionComplete, ShowErrorMessage);
            SetControlAndSize();
        }

        public AdvancedTestType TestType
        {
            get { return _testPanel.TestType; }
        }

        public string ClientDirectory
        {
            get { return _testPanel.ClientDirectory; }
        }

        public bool CleanClientDirectory
        {
            get { return _testPanel.CleanClientDirectory; }
        }

        private void SetControlAndSize()
        {
            SetControl(_testPanel);

            Size preferredSize = _testPanel.PreferredPanelSize;

            int width = preferredSize.Width;
            // Width is the panel's preferred width clamped to 420–1200, e.g. 300 becomes 420 and
            // 1500 becomes 1200; the height adds the frame thickness so the client area gets the
            // panel's full preferred height.
            if (width < MinDialogWidth)
                width = MinDialogWidth;
            if (width > MaxDialogWidth)
                width = MaxDialogWidth;

            Width = width;

            Size decoration = (Size - ClientSize);
            Height = preferredSize.Height + decoration.Height;
        }

        private void TestDefinitionComplete(bool doSubmit)
        {
            DialogResult = doSubmit ? DialogResult.OK : DialogResult.Cancel;
        }

        private void ShowErrorMessage(string msg)
        {
            MessageBox.Show(this, msg, Message.Format("Error!"), MessageBoxType.Error, MessageBoxButtons.OK);
        }
    }
}
