using CookComputing.XmlRpc;

namespace Melmedex.Rsm.Web.XmlRpc
{
    /// <summary>
    /// Client proxy of the launcher service: the launcher contract plus the proxy settings (Url,
    /// XmlEncoding), as made by XmlRpcProxyGen.
    /// </summary>
    public interface ILauncherXmlRpcClient : ILauncherXmlRpc, IXmlRpcProxy
    {
    }
}
