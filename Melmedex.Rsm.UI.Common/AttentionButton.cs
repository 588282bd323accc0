using System;
using Melmedex.Utilities;

namespace Melmedex.Rsm.UI.Common
{
  /// <summary>
  /// AttentionButton adds custom color management to Button.
  /// </summary>
  public class AttentionButton : Melmedex.UI.Toolkit.Button
  {
    private readonly Melmedex.Utilities.Color _defaultBackColor;
    private readonly Melmedex.Utilities.Color _defaultForeColor;
    private readonly Melmedex.Utilities.Color _attentionBackColor;
    private readonly Melmedex.Utilities.Color _attentionForeColor;

    private static readonly bool NoColorChange;

    static AttentionButton()
    {
      // Any non-empty value of this variable turns off the attention colours for all buttons in
      // the process.
      NoColorChange = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RSMUI_NOCOLORATTENTIONBUTTON"));
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="text">Text that will be displayed on the button.</param>
    public AttentionButton(string text)
      : base(text)
    {
      var font = Font;
      Font = new Melmedex.UI.Toolkit.Drawing.Font(font, Melmedex.UI.Toolkit.Drawing.FontStyle.Bold);

      // The colours are captured after the font change and restored when the button is disabled.
      _defaultBackColor = BackColor;
      _defaultForeColor = ForeColor;
      _attentionBackColor = Palette.Blue;
      _attentionForeColor = Palette.White;
    }

    public void SetEnabled(bool enabled)
    {
      // The colours are always set, so a button that starts enabled shows them too; only an
      // unchanged Enabled is skipped.
      SetColor(enabled);
      if (Enabled == enabled)
        return;

      Enabled = enabled;
    }

    public void SetColor(bool enabled)
    {
      // Colours never change when the variable is set, but SetEnabled still updates Enabled.
      if (NoColorChange) return;

      if (enabled)
      {
        BackColor = _attentionBackColor;
        ForeColor = _attentionForeColor;
      }
      else
      {
        BackColor = _defaultBackColor;
        ForeColor = _defaultForeColor;
      }
    }
  }
}
