using CookComputing.XmlRpc;

namespace Melmedex.Rsm.Web.XmlRpc
{
    /// <summary>
    /// Client proxy of a launched user proxy: the proxy contract plus the proxy settings (Url,
    /// XmlEncoding), as made by XmlRpcProxyGen.
    /// </summary>
    public interface IProxyXmlRpcClient : IProxyXmlRpc, IXmlRpcProxy
    {
    }
}
