/*
 * Vertical placement: top, middle or bottom.
 */
namespace Melmedex.Rsm.UI.Common
{
    public enum VerticalAlignment { Top, Middle, Bottom }
}
