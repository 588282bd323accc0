/*
 * Kinds of control a panel row can hold: label, button or check box.
 */
namespace Melmedex.Rsm.UI.Common
{
    public enum PanelControlType { Label, Button, CheckBox }
}
