/*
 * Toolkit choice: decide automatically, or suggest native or Qt.
 */
namespace Melmedex.Rsm.UI.Common
{
    public enum UiToolkitMode
    {
        AutoDetermine,
        SuggestNative,
        SuggestQt
    }
}
