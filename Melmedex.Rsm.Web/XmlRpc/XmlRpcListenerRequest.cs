using System.IO;
using System.Net;
using CookComputing.XmlRpc;

namespace Melmedex.Rsm.Web.XmlRpc
{
    /// <summary>
    /// This class provides an implementation of the IHttpRequest interface for use in the HttpListener callback
    /// </summary>
    public class XmlRpcListenerRequest : IHttpRequest
    {
        /// <summary>
        /// The wrapped listener request; every member below reads straight from it.
        /// </summary>
        readonly HttpListenerRequest _request;

        /// <summary>
        /// The request is stored as given, with no null check, so a null fails on first member
        /// access.
        /// </summary>
        public XmlRpcListenerRequest(HttpListenerRequest request)
        {
            _request = request;
        }

        public Stream InputStream
        {
            get
            {
                // The body stream of the listener request, read by the XML-RPC handler.
                return _request.InputStream;
            }
        }

        public string HttpMethod
        {
            get
            {
                return _request.HttpMethod;
            }
        }
    }
}
