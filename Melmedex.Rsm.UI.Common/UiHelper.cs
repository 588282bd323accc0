using System;
using System.Runtime.InteropServices;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;
using Melmedex.Utilities;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.UI.Common
{
    internal static class UiHelper
    {
        public static Color GridViewCellDefaultColor { get; set; }
        public static Color GridViewCellHighlightColor { get; set; }
        public static Color GridViewCellReadOnlyColor { get; set; }
        public static Color GridViewCellHighlightReadOnlyColor { get; set; }
        public static Color GridViewCellDividerColor { get; set; }


        static UiHelper()
        {
            // The highlight choice is made once per process; the two highlight colours below
            // depend on it.
            UseFocusedGridViewHighlight = !RsmAppHelper.ShouldUseSelectedQueuesDedicatedHighlight();
            GridViewCellDefaultColor = Palette.White;
            GridViewCellHighlightColor = UseFocusedGridViewHighlight ? new Color(196, 205, 232) : new Color(113, 223, 255);
            GridViewCellReadOnlyColor = new Color(202, 202, 202);
            GridViewCellHighlightReadOnlyColor = new Color(202, 222, 242);
            // The divider shares the read-only grey, so changing one setter later does not change
            // the other.
            GridViewCellDividerColor = GridViewCellReadOnlyColor;
        }

        #region Constant definitions

        public static bool UseFocusedGridViewHighlight { get; private set; }
        /// <summary>
        /// Read once at type load, so changing the variable later has no effect in a running
        /// process.
        /// </summary>
        private static readonly bool IsDebuggingLocalization =
            !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("MELMEDEX_FRAMEWORK_DEVELOPMENT"));
        #endregion

        /// <summary>
        /// Returns the given localized string after fixing it. This is required under certain circumstances
        /// when special localization development mode is turned on.
        /// </summary>
        /// <param name="localizedString">Localized string to return.</param>
        /// <returns>The given localized string or the fixed given localized string.</returns>
        internal static string FixLocalizedString(string localizedString)
        {
            const char start = '[';
            const char end = ']';
            // Brackets are stripped only in development mode and only when both ends match, so
            // "[Queues]" becomes "Queues" and "[Queues" stays as it is.
            return !IsDebuggingLocalization || String.IsNullOrEmpty(localizedString)
                || localizedString[0] != start || localizedString[localizedString.Length - 1] != end
                       ? localizedString
                       : localizedString.Substring(1, localizedString.Length - 2);
        }

        #region Miscellaneous helper methods

        /// <summary>
        /// Copies the given string to the clipboard
        /// </summary>
        internal static void CopyToClipboard(string copyString)
        {
            // Null or empty text leaves the clipboard unchanged.
            if (String.IsNullOrEmpty(copyString))
            {
                return;
            }
            try
            {
                var dataObject = new DataObject();
                dataObject.SetText(copyString);
                Clipboard.SetDataObject(dataObject);
            }
            catch (ExternalException)
            {
                // required for some remote desktop situations
                return;
            }
        }

        /// <summary>
        /// Shows a messagebox.
        /// </summary>
        /// <param name="wnd">Window the messagebox is associated with.</param>
        /// <param name="msg">The message text.</param>
        /// <param name="caption">Messagebox caption.</param>
        /// <param name="msgType">Messagebox type (Information, Error, Warning, etc.).</param>
        /// <param name="buttons">Messagebox buttons.</param>
        internal static void ShowMessageBox(
            Window wnd, string msg, string caption, MessageBoxType msgType, MessageBoxButtons buttons = MessageBoxButtons.OK)
        {
            // Falls back to the application window, and shows nothing when that is missing too.
            if (wnd == null)
            {
                wnd = ApplicationWindow.AppWindow;

                // Unlikely but we don't want to cause a crash...
                if (wnd == null)
                {
                    return;
                }
            }

            if (wnd.InvokeRequired)
            {
                // Execute asynchronously, as "execute" may cause a hang with modal
                // messagebox and the GUI freezes, waiting for the execution to end.                
                wnd.BeginInvoke((ShowDelegate)MessageBoxShow, wnd, msg, caption, msgType, buttons);
            }
            else
            {
                // Already on the UI thread, so the box is shown modally and this call blocks until
                // it closes.
                MessageBoxShow(wnd, msg, caption, msgType, buttons);
            }
        }

        /// <summary>
        /// Shows a messagebox.
        /// </summary>
        /// <param name="dlg">Dialog box the messagebox is associated with.</param>
        /// <param name="msg">The message text.</param>
        /// <param name="caption">Messagebox caption.</param>
        /// <param name="msgType">Messagebox type (Information, Error, Warning, etc.).</param>
        /// <param name="buttons">Messagebox buttons.</param>
        internal static void ShowMessageBox(
            Dialog dlg, string msg, string caption, MessageBoxType msgType, MessageBoxButtons buttons = MessageBoxButtons.OK)
        {
            // A null dialog sends the call through the window overload, which handles the
            // app-window fallback.
            if (dlg == null)
            {
                ShowMessageBox(ApplicationWindow.AppWindow, msg, caption, msgType, buttons);
                return;
            }

            if (dlg.InvokeRequired)
            {
                // Execute asynchronously, as "execute" may cause a hang with modal
                // messagebox and the GUI freezes, waiting for the execution to end.
                dlg.BeginInvoke((ShowDlgDelegate)MessageBoxShowDlg, dlg, msg, caption, msgType, buttons);
            }
            else
            {
                MessageBoxShowDlg(dlg, msg, caption, msgType, buttons);
            }
        }

        /// <summary>
        /// Determines the appropriate size of an (e.g., new) button.
        /// </summary>
        /// <param name="buttonText">The button text.</param>
        /// <param name="buttonFont">The font to use for the button text.</param>
        /// <returns>Required button size.</returns>
        public static Size ButtonSize(string buttonText, Font buttonFont)
        {
            // For example, text measuring 60x15 gives a button of 60+8+16 by 15+8+8, that is
            // 84x31.
            return TextSize(buttonText, buttonFont, 16, 8);
        }

        /// <summary>
        /// Determine the needed size for the given text with regard to the standard font 
        /// for the application.
        /// </summary>
        /// <param name="text">The text to measure.</param>
        /// <param name="font">The font to use for the text.</param>
        /// <returns>the computed text size</returns>
        public static Size DetermineTextSize(string text, Font font)
        {
            return TextSize(text, font, 0, 0);
        }

        /// <summary>
        /// Determine the needed size for the given text with regard to the standard font 
        /// for the application.
        /// </summary>
        /// <param name="text">The text to measure.</param>
        /// <param name="font">The font to use for the text.</param>
        /// <param name="adjuster">Amount by which to expand (or contract if negative) the height.</param>
        /// <returns>the computed text size</returns>
        public static Size TextSize(string text, Font font, int adjuster = 4)
        {
            // The width grows by twice the adjuster and the height shrinks by it; with the default
            // 4, text measuring 60x15 gives 76x19.
            return TextSize(text, font, 2 * adjuster, -adjuster);
        }

        /// <summary>
        /// Determine the needed size for the given text with regard to the standard font 
        /// for the application.
        /// </summary>
        /// <param name="text">The text to measure.</param>
        /// <param name="font">The font to use for the text.</param>
        /// <param name="extraW">Amount by which to expand (or contract if negative) the width.</param>
        /// <param name="extraH">Amount by which to expand (or contract if negative) the height.</param>
        /// <returns>the computed text size</returns>
        private static Size TextSize(string text, Font font, int extraW, int extraH)
        {
            // Text must not be null, since its length is read below.
            SizeF textSize = Graphics.MeasureStringWithNonspecificGraphics(text, font);

            // Height first. 
            int height = (int)textSize.Height + 8 + extraH;

            // Width next
            int width = (int)textSize.Width;
            // Text longer than 100 characters gets 8 more pixels of width.
            int increase = text.Length > 100 ? 8 : 0;
            width = width + increase + 8 + extraW;

            return new Size(width, height);
        }

        public static int DrawnControlHeight(Control drawnControl)
        {
            // The height is at least 12 before the 4 pixels of padding, so the result is never
            // below 16.
            int height = 12;
            Size drawnSize = drawnControl.PreferredSize;
            if (height < drawnSize.Height)
            {
                height = drawnSize.Height;
            }
            return height + 4;   // add 4 for padding
        }

        public static int SymbolHeight(Control symbolControl)
        {
            if (PlatformHelper.IsOnWindows)
            {
                // symbols on Windows is fixed now, but may want on other platforms...
                return 17;
            }
            // The fixed value of 17 applies only on Windows.
            return DrawnControlHeight(symbolControl);
        }

        public static Label CreateImageLabel(string imageName, out int imageLength, int minLength = 28)
        {
            return CreateImageLabel(SingleInstance.GetImage(imageName), out imageLength, minLength);
        }

        public static Label CreateImageLabel(Image image, out int imageLength, int minLength = 28)
        {
            var imageLabel = new Label
                {
                    Image = image,
                    Alignment = Alignment.MiddleCenter
                };
            // The length is the largest of minLength and the image width and height, plus 4; a
            // 32x16 image with the default minimum gives 36.
            imageLength = minLength;
            if (imageLabel.Image != null)
            {
                Size imgSize = imageLabel.Image.Size;
                if (imageLength < imgSize.Width)
                {
                    imageLength = imgSize.Width;
                }
                if (imageLength < imgSize.Height)
                {
                    imageLength = imgSize.Height;
                }
            }
            imageLength = imageLength + 4;
            return imageLabel;
        }

        public static GridViewButtonCell CreateGridViewCenteredButtonCell(string imageName, int cellWidth, bool highlight = false)
        {
            var cell = new GridViewButtonCell();
            if (highlight)
            {
                cell.BackColor = GridViewCellHighlightColor;
            }
            // This assumes a new cell already holds one button and that the named image exists; a
            // null image throws on Size.
            cell.Buttons[0].Image = SingleInstance.GetImage(imageName);
            cell.Buttons[0].FlatStyle = true; // make it look like a label (with possible image)
            // The button takes the cell colour here, so highlight must be applied first.
            cell.Buttons[0].Color = cell.BackColor;
            Size imgSize = cell.Buttons[0].Image.Size;
            // For example, a 100-pixel cell with a 16-pixel image gives (100-16-22)/2 = 31 pixels
            // of padding; narrow cells get no pad button.
            int padLength = (cellWidth - imgSize.Width - 22) / 2;
            if (padLength > 0)
            {
                var padding = new GridViewButton
                    {
                        Image = new Image(padLength, imgSize.Height),
                        Color = cell.BackColor,
                        FlatStyle = true,  // make it look like a label (with possible image)
                        Visible = true,
                        Enabled = false    // rely on disabled button image to appear not enabled
                    };
                cell.Buttons.Add(padding);
            }
            return cell;
        }

        /// <summary>
        /// Apply the cell's color to the buttons in the button cell.
        /// </summary>
        /// <param name="buttonParentCell">a possible button parent cell.</param>
        public static void ResetButtonBackColor(GridViewCell buttonParentCell)
        {
            var buttonCell = buttonParentCell as GridViewButtonCell;
            if (buttonCell == null)
            {
                return;
            }

            foreach (GridViewButton button in buttonCell.Buttons)
            {
                button.Color = buttonCell.BackColor;
            }
        }

        /// <summary>
        /// Determine the width of a grid view column, at least its minimum width.
        /// </summary>
        /// <param name="gridView">the grid view holding the column.</param>
        /// <param name="columnIndex">index of the column.</param>
        /// <returns>the column width.</returns>
        public static int DetermineGridViewColumnWidth(GridView gridView, int columnIndex)
        {
            // The preferred width is raised to the column minimum when it is smaller.
            float width = gridView.Columns[columnIndex].GetPreferredWidth();
            if (width < gridView.Columns[columnIndex].MinimumWidth)
            {
                width = gridView.Columns[columnIndex].MinimumWidth;
            }
            return (int)width;
        }

        /// <summary>
        /// Set a button's color depending on whether in read-only mode or not. Leave enabled unchanged.
        /// </summary>
        /// <param name="button">the button in which to set the color.</param>
        /// <param name="baseColor">the button's usual color.</param>
        /// <param name="readOnly">indication whether in read-only mode.</param>
        public static void SetGridViewButton(GridViewButton button, Color baseColor, bool readOnly)
        {
            // Read-only buttons are dimmed by 5% and active ones brightened by 10%; alpha is
            // scaled as well.
            float colorScale = readOnly ? 0.95f : 1.1f;
            button.Enabled = !readOnly;
            button.FlatStyle = readOnly;
            button.Color = new Color(baseColor.RedF * colorScale, baseColor.GreenF * colorScale,
                                     baseColor.BlueF * colorScale, baseColor.AlphaF * colorScale);
        }

        /// <summary>
        /// Set a button's color depending on whether in read-only mode or not. Leave enabled unchanged.
        /// </summary>
        /// <param name="button">the button in which to set the color.</param>
        /// <param name="baseColor">the button's usual color.</param>
        /// <param name="readOnlyColor">alternate read-only button color.</param>
        /// <param name="readOnly">indication whether in read-only mode.</param>
        public static void SetGridViewButton(GridViewButton button, Color baseColor, Color readOnlyColor, bool readOnly)
        {
            button.Enabled = !readOnly;
            button.FlatStyle = readOnly;
            button.Color = readOnly ? readOnlyColor : baseColor;
        }

        /// <summary>
        /// Create a panel, wrapping an input control, with the layout's input quick help
        /// and other parameters.
        /// </summary>
        /// <param name="controlToWrap">input control to be wrapped.</param>
        /// <param name="controlSize">input control's size.</param>
        /// <param name="qhText">quick-help text for the description of the input.</param>
        /// <param name="qhAlignment">quick-help's vertical alignment. May be Top (mostly), Middle, or Bottom.</param>
        /// <returns>the table panel that wraps the input control and its quick-help.</returns>
        public static TableLayoutPanel CreateWrappingQuickHelpPanel(
            Control controlToWrap, Size controlSize, string qhText,
            VerticalAlignment qhAlignment = VerticalAlignment.Top)
        {
            // The quick-help section name is fixed here.
            var quickHelpPanel = new QuickHelpPanel(controlToWrap, controlSize, "unknown_section", qhAlignment);
            quickHelpPanel.QuickHelpIcon.SetQuickHelpText(qhText);
            // The row height is never below the panel's minimum height.
            int height = controlSize.Height;
            if (height < quickHelpPanel.MinHeight)
            {
                height = quickHelpPanel.MinHeight;
            }
            var tlp = new TableLayoutPanel();
            tlp.Columns.Add(TableLayoutSizeType.Percent, 100);
            tlp.Rows.Add(TableLayoutSizeType.Absolute, height);
            tlp.Controls.Add(quickHelpPanel);
            return tlp;
        }

        /// <summary>
        /// Determine index of the longest string in the given list.
        /// </summary>
        /// <remarks>
        /// It returns the first index to a string whose length is greater than all the other
        /// strings. For a list of equally length strings it returns the zero index.
        /// </remarks>
        /// <param name="stringList">List of strings.</param>
        /// <returns>the index to the longest string, or zero if they're all equal.</returns>
        public static int IndexToLongest(string[] stringList)
        {
            int size = stringList.Length;
            // Throws on an empty array; null entries are not handled.
            int maxLength = stringList[0].Length;
            int index = 0;
            for (int i = 1; i < size; ++i)
            {
                // A strict comparison keeps the first of equally long strings.
                if (maxLength < stringList[i].Length)
                {
                    maxLength = stringList[i].Length;
                    index = i;
                }
            }
            return index;
        }

        public static string ConverToHexRgbString(Color color)
        {
            // Each channel is padded to two uppercase digits, so (5,200,255) becomes "05C8FF".
            string redDigits = String.Format("{0:X2}", color.Red);
            string greenDigits = String.Format("{0:X2}", color.Green);
            string blueDigits = String.Format("{0:X2}", color.Blue);
            return redDigits + greenDigits + blueDigits;        
        }
        #endregion

        #region helper methods
        private delegate void ShowDelegate(Window wnd, string msg, string caption,
            MessageBoxType msgType, MessageBoxButtons buttons);

        private delegate void ShowDlgDelegate(Dialog dlg, string msg, string caption,
            MessageBoxType msgType, MessageBoxButtons buttons);

        private static void MessageBoxShow(
            Window wnd, string msg, string caption, MessageBoxType msgType, MessageBoxButtons buttons)
        {
            MessageBox.Show(wnd, msg, caption, msgType, buttons);
        }

        private static void MessageBoxShowDlg(
            Dialog dlg, string msg, string caption, MessageBoxType msgType, MessageBoxButtons buttons)
        {
            MessageBox.Show(dlg, msg, caption, msgType, buttons);
        }
        #endregion
    }
}
