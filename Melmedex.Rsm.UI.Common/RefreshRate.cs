/*
 * Refresh speeds from High to Low, plus Paused.
 */
namespace Melmedex.Rsm.UI.Common
{
    public enum RefreshRate { High, Normal, Low, Paused }
}
