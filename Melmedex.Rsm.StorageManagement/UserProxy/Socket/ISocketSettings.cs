/*
 * Read-only socket options: Nagle use, listener and receive timeouts in milliseconds, port range
 * text, and IPv6 or specific address choice.
 */
namespace Melmedex.Rsm.StorageManagement.UserProxy.Socket
{
	internal interface ISocketSettings
	{
		bool UseNagle { get; }
		int ListenerTimeoutMilliseconds { get; }
		int ReceiveTimeoutMilliseconds { get; }
		string PortRangeSetting { get; }
		bool UseIPv6 { get; }
		string UseIpAddress { get; }
	}
}
