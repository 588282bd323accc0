/*
 * Supplies the separator that Application and Argument use to join platform and keyword filters
 * into one attribute string.
 */
namespace Melmedex.Rsm.Client.CommandsXml
{
	internal sealed class ClauseSeparator
	{
		/// <summary>
		/// Changing this alters every written platform and keyword attribute, e.g. filters a and b
		/// become "a|b".
		/// </summary>
		public const string Separator = "|";
	}
}
