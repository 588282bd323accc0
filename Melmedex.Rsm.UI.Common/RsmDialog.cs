using Melmedex.Rsm.UI.Common;
using Melmedex.UI.Toolkit;

namespace Melmedex.Rsm.UI.Common
{
	/// <summary>
	/// Derive dialogs from this so each one shows the app icon.
	/// </summary>
	public class RsmDialog : Dialog
	{
		public RsmDialog()
			: base()
		{
			// some dialog issue in GTK causes background icon to be used, 
			// so always set icon explicitly
			this.Icon = SingleInstance.GetAppIcon();
		}
	}
}
