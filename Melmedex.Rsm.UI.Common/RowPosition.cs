/*
 * Places a row at the top or the bottom.
 */
namespace Melmedex.Rsm.UI.Common
{
    public enum RowPosition { Top, Bottom };
}
