using Melmedex.Rsm.UI.Common;
using Melmedex.UI.Toolkit;

namespace Melmedex.Rsm.UI.Core.Panels
{
	/// <summary>
	/// Flags that represent the status of the navigation panel items.
	/// </summary>
	[System.Flags]
	public enum NavigationPanelStatus
	{
		/// <summary>
		/// This item is disabled and cannot be visited.
		/// </summary>
		Disabled = 0,

		/// <summary>
		/// This item can be visited but has not yet been visited.
		/// </summary>
		Enabled = (1 << 0),

		/// <summary>
		/// This item has been visited and its associated wizard page completed.
		/// </summary>
		Complete = (1 << 1),

		/// <summary>
		/// This item is the currently active item.
		/// </summary>
		Active = (1 << 2),

		/// <summary>
		/// This item has become invalid, which could happen if a previously completed
		/// wizard page is changed at a later time and as a result invalidates the
		/// choices made in another wizard page.
		/// </summary>
		Invalid = (1 << 3)
	}

	/// <summary>
	/// Flags that represent the buttons in the Wizard broken out by button.
	/// </summary>
	[System.Flags]
	public enum WizardButtons
	{
		/// <summary>
		/// No buttons.
		/// </summary>
		None = 0,

		/// <summary>
		/// 'Back' button.
		/// </summary>
		Back = (1 << 0),

		/// <summary>
		///'Next' button.
		/// </summary>
		Next = (1 << 1),

		/// <summary>
		/// 'Exit' button.
		/// </summary>
		Exit = (1 << 2),

		/// <summary>
		/// 'Finish' button.
		/// </summary>
		Finish = (1 << 3),

		/// <summary>
		/// 'Help' button.
		/// </summary>
		Help = (1 << 4),

		/// <summary>
		/// 'Cancel' button.
		/// </summary>
		Cancel = (1 << 5),

		/// <summary>
		/// 'Apply' button.
		/// </summary>
		Apply = (1 << 6),
	} 

	/// <summary>
	/// Delegate for events triggered by a wizard page.
	/// </summary>
	public delegate void WizardPageEventHandler(object sender, WizardPageEventArgs e);
}
