using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using System;

namespace Melmedex.Rsm.UI.Common
{
	/// <summary>Simple class to hold cluster type enumeration value.</summary>
	public static class ClusterTypes
	{
		/// <summary>Skip this index.</summary>
		public const int NONE = 0;
		/// <summary>Window HPC Basic.</summary>
		public const int HPC = 1;
		/// <summary>LSF.</summary>
		public const int LSF = 2;
		/// <summary>PBS.</summary>
		public const int PBS = 3;
		/// <summary>Torque.</summary>
		public const int TORQUE = 4;
		/// <summary>SGE (also called UGE).</summary>
		public const int SGE = 5;
		/// <summary>ARC.</summary>
		public const int ARC = 6;
		/// <summary>Custom.</summary>
		public const int CUSTOM = 7;
		/// <summary>Count.</summary>
		public const int Count = 8;
		/// <summary>XML RPC.</summary>
		public const int XMLRPC = 8;
		/// <summary>EKM Portal.</summary>
		public const int PORTAL = 9;
		/// <summary>Last type.</summary>
		public const int LastType = 9;
		/// <summary>Proxy keyword for each type.</summary>
		internal static readonly string[] ProxyKeywordBaseNames =
				new string[] { "None", "MSCC", "LSF", "PBS", "TORQUE", "SGE", "ARC", "Custom", "XMLRPC", "EKM" };

		/// <summary>
		/// Indexed by the constants above, so order and length (ten, 0 through LastType) must
		/// match; strings are formatted once at type initialization.
		/// </summary>
		internal static readonly string[] LongDisplayNames =
				new string[] {
					Message.Format("None"), 
					Message.Format("Windows HPC"), 
					Message.Format("LSF"), 
					Message.Format("PBS Pro"), 
					Message.Format("TORQUE with Moab"), 
					Message.Format("UGE (SGE)"), 
					"ARC", 
					Message.Format("Custom"),
					"XML RPC Test",
					"EKM Portal" };

		/// <summary>
		/// Same index layout as LongDisplayNames; entry 8 serves both XMLRPC and Count.
		/// </summary>
		internal static readonly string[] ShortNames =
				new string[] { Message.Format("None"), 
					Message.Format("HPC"), 
					Message.Format("LSF"), 
					Message.Format("PBS"), 
					Message.Format("TORQUE"), 
					Message.Format("UGE"), 
					"ARC",
					Message.Format("Custom"),
					"XMLRPC",
					"EKM" };

		public static int LastWindows { get; private set; }	// MSCC is Windows, TORQUE is always also Linux, LSF is both
		public static int FirstLinux { get; private set; }		// LSF is Windows/Linux and considered Linux, MSCC is Windows-only
		public static int FirstLinuxOnly { get; private set; }	// but LSF on Windows is a special use case

		static ClusterTypes()
		{
			// Default split: only HPC is Windows, and LSF onward is Linux-only.
			LastWindows = HPC;
			FirstLinux = LSF;
			FirstLinuxOnly = LSF;

			// Any non-empty value enables Windows LSF; LSF then counts as Windows and Linux, and
			// Linux-only starts at PBS.
			if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RSM_WINLSF_ENABLE")))
			{
				LastWindows = LSF;
				FirstLinuxOnly = PBS;
			}
		}

		/// <summary>
		/// Convert from display index to .NET enum index.
		/// </summary>
		public static ClusterType ConvertToClusterType(int clusterIndex)
		{
			// Unlisted values, including NONE and out-of-range numbers, fall through to
			// ClusterType.None instead of throwing.
			switch (clusterIndex)
			{
				case LSF:
					return ClusterType.LSF;
				case PBS:
					return ClusterType.PBS;
				case TORQUE:
					return ClusterType.TORQUE;
				case SGE:
					return ClusterType.SGE;
				case HPC:
					return ClusterType.MSCC;

				case ARC:
					return ClusterType.ARC;

				case PORTAL:
					return ClusterType.Portal;

				case CUSTOM:
					return ClusterType.Custom;

				case ClusterTypes.XMLRPC:
					return ClusterType.XmlRpc;

				default:
					return ClusterType.None;
			}
		}

		/// <summary>
		/// Longest, most detailed name to show in UI.  Currently localized.
		/// </summary>
		public static string LongDisplayName(int clusterIndex)
		{
			return GetTranslatedText(clusterIndex, false);
		}

		/// <summary>
		/// Shorter to show in UI.  Currently localized.  NONE and CUSTOM return blank.
		/// </summary>
		public static string ShortDisplayName(int clusterIndex)
		{
			// Negative values return blank here rather than throwing as GetTranslatedText would.
			if (clusterIndex <= NONE || clusterIndex == CUSTOM)
			{
				return "";
			}
			else
			{
				return GetTranslatedText(clusterIndex, true);
			}
		}

		/// <summary>
		/// Negative or above LastType throws; NONE (0) is valid and returns the "None" entry.
		/// </summary>
		private static string GetTranslatedText(int clusterIndex, bool shortName)
		{
			if (clusterIndex < NONE || clusterIndex > LastType)
			{
				throw new ArgumentOutOfRangeException("clusterIndex", string.Format("value must be in range [{0}, {1}]", NONE, LastType));
			}

			if (shortName)
			{
				return ShortNames[clusterIndex];
			}
			else
			{
				return LongDisplayNames[clusterIndex];
			}
		}		
	}
}
