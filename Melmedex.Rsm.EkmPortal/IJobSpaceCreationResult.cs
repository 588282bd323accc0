/*
 * Job space creation outcome: id, directory visibility and portal-overridden working directory.
 */
namespace Melmedex.Rsm.EkmPortal
{
	public interface IJobSpaceCreationResult
	{
		bool CanSeeClientWorkingDirectory { get; }

		string JobSpaceId { get; }

		string PortalOverriddenClientWorkingDirectory { get; }
	}
}
