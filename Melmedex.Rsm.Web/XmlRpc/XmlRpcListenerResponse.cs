/*
 * Adapts an HttpListenerResponse to the XML-RPC library's IHttpResponse, so the library can write
 * a reply from inside an HttpListener callback. Most properties read or write straight through to
 * the wrapped response, and the adapter holds no state of its own.
 */
using System.IO;
using System.Net;
using CookComputing.XmlRpc;

namespace Melmedex.Rsm.Web.XmlRpc
{
    /// <summary>
    /// This class provides an implementation of the IHttpResponse interface for use in the HttpListener callback
    /// </summary>
    public class XmlRpcListenerResponse : IHttpResponse
    {
        readonly HttpListenerResponse _response;

        public XmlRpcListenerResponse(HttpListenerResponse response)
        {
            _response = response;
        }

        public string ContentType
        {
            get
            {
                return _response.ContentType;
            }
            set
            {
                _response.ContentType = value;
            }
        }

        public TextWriter Output
        {
            get
            {
                // Each read wraps the output stream in a new, buffering StreamWriter; text reaches
                // the response only when that writer is flushed or disposed, and disposing it also
                // closes the output stream.
                return new StreamWriter(_response.OutputStream);
            }
        }

        public Stream OutputStream
        {
            get { return _response.OutputStream; }
        }

        public int StatusCode
        {
            get
            {
                return _response.StatusCode;
            }
            set
            {
                _response.StatusCode = value;
            }
        }

        public string StatusDescription
        {
            get
            {
                return _response.StatusDescription;
            }
            set
            {
                _response.StatusDescription = value;
            }
        }

        /// <summary>
        /// Maps to ContentLength64, so lengths beyond the int range pass through.
        /// </summary>
        public long ContentLength
        {
            get
            {
                return _response.ContentLength64;
            }
            set
            {
                _response.ContentLength64 = value;
            }
        }

        public bool SendChunked
        {
            get
            {
                return _response.SendChunked;
            }
            set
            {
                _response.SendChunked = value;
            }
        }
    }
}
