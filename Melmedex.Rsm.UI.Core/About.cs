/*
 * Builds the About dialog. A stretching table panel holds a label with product name, legal notice,
 * build date and build version. When product information is configured, the panel also holds a
 * heading and a read-only, unwrapped text box showing that information. The dialog height is
 * estimated by measuring the text word by word, and that measurement can widen the dialog, so
 * Width is assigned only after the height is worked out.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;
using Melmedex.Rsm.UI.Common;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.UI.Core
{
    public class About : PrebuiltDialog
    {
        /// <summary>
        /// The minimum height limit of the dialog
        /// </summary>
        private const int MinDialogHeight = 100;

        /// <summary>
        /// The width buffer to add to the preferred dialog width to determine the actual width
        /// </summary>
        private const int WidthBuffer = 40;

        /// <summary>
        /// The preferred dialog width
        /// </summary>
        private int _preferredDialogWidth = 480;

        public About()
            : base(DialogButtons.None)
        {
            Icon = SingleInstance.GetAppIcon();
            InitializeComponent();
        }

        /// <summary>
        /// Height is the measured label height, scaled by 1.75 when the product box is shown, plus
        /// three lines of the dialog font plus the frame thickness, and never less than
        /// MinDialogHeight; e.g. a 60-pixel label, 15-pixel lines and a 30-pixel frame give 60 + 45
        /// + 30 = 135.
        /// </summary>
        private void InitializeComponent()
        {
            double heightFactorForProductInfo = 1;

            var masterPanel = new TableLayoutPanel();
            masterPanel.CellPadding = new Padding(4, 4, 4, 4);

            string productInfo = Rsm.Utilities.ApplicationConfiguration.GetProductInfo();
            if (!string.IsNullOrEmpty(productInfo))
            {
                masterPanel.Rows.Add();
                masterPanel.Rows.Add();
            }
            masterPanel.Rows.Add(TableLayoutSizeType.Stretch, MinDialogHeight);
            masterPanel.Columns.Add(TableLayoutSizeType.Stretch, MinDialogHeight);

            string aboutTheApplicationText = InitializeInformationText();
            var infolabel = new Label(aboutTheApplicationText) { Margins = new Padding(2, 2, 10, 2) };
            masterPanel.Controls.Add(infolabel, 0, 0);

            if (!string.IsNullOrEmpty(productInfo))
            {
                var productLabel = new Label(Message.Format("Product Details"));
                masterPanel.Controls.Add(productLabel, 1, 0);

                var productInfoTextBox = new RichTextBox { Text = productInfo, IsReadOnly = true, WordWrapEnabled = false, Margins = new Padding(2, 2, 2, 2), SelectionStart = 0 };
                masterPanel.Controls.Add(productInfoTextBox, 2, 0);
                heightFactorForProductInfo = 1.75;
            }
            
            SetControl(masterPanel);
            int proportionateHeight = (int) ((heightFactorForProductInfo*DetermineLabelHeightForPreferredWidth(aboutTheApplicationText, _preferredDialogWidth - WidthBuffer)) + ((int)Graphics.MeasureStringWithNonspecificGraphics("probe", Font).Height * 3)) + (Size - ClientSize).Height;

            if (proportionateHeight < MinDialogHeight)
                proportionateHeight = MinDialogHeight;

            Height = proportionateHeight;
            Width = _preferredDialogWidth;
            
            Text = Message.Format("About MELMEDEX Remote Solve Manager {0}", ApplicationConfiguration.GetProductDisplayVersion());
            MinimizeBox = false;
            MaximizeBox = false;
        }

        private string InitializeInformationText()
        {
            var informationText = new StringBuilder();
            informationText.AppendLine(Message.Format("MELMEDEX® Remote Solve Manager {0}", ApplicationConfiguration.GetProductDisplayVersion()));
            informationText.AppendLine();
            informationText.AppendLine(Message.Format("© 2006-{0} SAS IP, Inc.  All rights reserved. Unauthorized use, distribution or duplication is prohibited. This product is subject to U.S. laws governing export and re-export. For full Legal Notice, see documentation.", DateTime.Today.Year));
            informationText.AppendLine();
            informationText.AppendLine(Message.Format("Build Date:") + GetBuildDate());
            informationText.AppendLine(Message.Format("Build Version:") + ApplicationConfiguration.VersionInfo.Version.ToString());

            return informationText.ToString();
        }

        private static string GetBuildDate()
        {
            try
            {
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                var fileInfo = new FileInfo(executingAssembly.Location);
                // The assembly file's last write time serves as the build date, using the full
                // date and short time pattern; on any failure the exception is traced and an empty
                // string is returned.
                return fileInfo.LastWriteTime.ToString("f");
            }
            catch (Exception exception)
            {
                RsmAppHelper.TraceException(exception);
            }
            return "";
        }

        /// <summary>
        /// Determines the preferred height for the dialog so that the label text is not clipped. This method modifies
        /// _preferredDialogWidth if the text exceeds maxWidth and needs to be wrapped.
        /// </summary>
        /// <param name="labelText">Text being displayed on the label</param>
        /// <param name="maxWidth">Maximum usable width</param>
        /// <returns>Preferred height</returns>
        private int DetermineLabelHeightForPreferredWidth(string labelText, int maxWidth)
        {
            double currentLineWidth = 0;
            double preferredHeight = 0;

            var words = labelText.Split(' ');
            foreach (string word in words)
            {
                SizeF wordSize = Graphics.MeasureStringWithNonspecificGraphics(word, Font);
                if (wordSize.Width > maxWidth)
                {
                    _preferredDialogWidth = (int) wordSize.Width + WidthBuffer;
                    // Widens the dialog to the word plus WidthBuffer and restarts the measurement
                    // with a limit one pixel wider than that word, so the same word cannot take
                    // this branch again.
                    return DetermineLabelHeightForPreferredWidth(labelText, (int) wordSize.Width + 1);
                }

                currentLineWidth += wordSize.Width;
                // A line height is added when the summed word widths (spaces are not measured)
                // reach the limit or a word carries a newline from AppendLine; e.g. with limit 440
                // and words of 200, 150 and 120, the third word makes 470, adds one line and
                // starts the next line at 120.
                if (currentLineWidth >= maxWidth || (word.Contains('\n')))
                {
                    preferredHeight += wordSize.Height;
                    currentLineWidth = wordSize.Width;
                }
            }
            return (int) preferredHeight;
        }
    }
}
