using Melmedex.Rsm.UI.Common;
using Melmedex.UI.Toolkit;

namespace Melmedex.Rsm.UI.Core
{
	/// <summary>
	/// Refresh form options. 
	/// </summary>
	public enum RefreshFormOption
	{
		/// <summary>
		/// A normal refresh. Equivalent to OnRefreshNow.
		/// </summary>
		Normal,

		/// <summary>
		/// A refresh triggered by the timer. 
		/// </summary>
		OnTimer,

		/// <summary>
		/// A refresh triggered by the Refresh Now button.
		/// </summary>
		OnRefreshNow,

		/// <summary>
		/// A refresh triggered by a selection of a node in the tree.
		/// </summary>
		OnTreeSelection,

		/// <summary>
		/// A refresh triggered by changes to the configuration.
		/// </summary>
		OnConfigurationChange,

		/// <summary>
		/// A refresh triggered by a selection of a different dispatcher.
		/// </summary>
		OnDispatcherChange,

		/// <summary>
		/// A refresh triggered by resuming the update speed from Paused.
		/// </summary>
		OnRefreshSpeed,
	}
}
