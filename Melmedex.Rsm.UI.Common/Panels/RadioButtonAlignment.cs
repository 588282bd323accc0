/*
 * Places radio buttons at the top or the bottom.
 */
namespace Melmedex.Rsm.UI.Common.Panels
{
    public enum RadioButtonAlignment { Top, Bottom }
}
