using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CookComputing.XmlRpc;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    public struct Corner { public int X; public int Y; }

    public class Shape
    {
        public string Name { get; set; }
        public Corner[] Corners { get; set; }
        public bool Closed;
        public double Area;
        public DateTime Made;
        public byte[] Data;
    }

    public interface IShapes
    {
        [XmlRpcMethod("shapes.describe", Description = "Describes a shape")]
        Shape Describe(string name, Corner[] corners);

        [XmlRpcMethod("shapes.fail")]
        int Fail(int code);
    }

    public interface IShapesClient : IShapes, IXmlRpcProxy
    {
        [XmlRpcMethod("shapes.missing")]
        int Missing();
    }

    /// <summary>Serves IShapes (named by the interface's attributes, as the back end's services are)
    /// over HttpListener, the way the back end's XmlRpcListener hands each context to HandleHttpRequest.</summary>
    public class XmlRpcTests : IDisposable
    {
        class ShapeService : XmlRpcHttpServerProtocol, IShapes
        {
            public Shape Describe(string name, Corner[] corners) => new Shape
            {
                Name = name.ToUpperInvariant(), Corners = corners, Closed = corners.Length > 2,
                Area = 0.5 * corners[1].X * corners[2].Y, Made = new DateTime(2020, 1, 2, 3, 4, 5), Data = new byte[] { 0, 255 }
            };

            public int Fail(int code) => code > 0 ? throw new XmlRpcFaultException(code, "bad code") : throw new InvalidOperationException("plain");
        }

        class Request : IHttpRequest
        {
            readonly HttpListenerRequest _r;
            public Request(HttpListenerRequest r) { _r = r; }
            public Stream InputStream => _r.InputStream;
            public string HttpMethod => _r.HttpMethod;
        }

        class Response : IHttpResponse
        {
            readonly HttpListenerResponse _r;
            public Response(HttpListenerResponse r) { _r = r; }
            public string ContentType { get => _r.ContentType; set => _r.ContentType = value; }
            public TextWriter Output => new StreamWriter(_r.OutputStream);
            public Stream OutputStream => _r.OutputStream;
            public int StatusCode { get => _r.StatusCode; set => _r.StatusCode = value; }
            public string StatusDescription { get => _r.StatusDescription; set => _r.StatusDescription = value; }
            public long ContentLength { get => _r.ContentLength64; set => _r.ContentLength64 = value; }
            public bool SendChunked { get => _r.SendChunked; set => _r.SendChunked = value; }
        }

        readonly HttpListener _listener = new HttpListener();
        readonly IShapesClient _client = XmlRpcProxyGen.Create<IShapesClient>();

        public XmlRpcTests()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/RPC2/");
            _listener.Start();
            var service = new ShapeService();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); } catch (Exception) { return; }
                    service.HandleHttpRequest(new Request(context.Request), new Response(context.Response));
                    context.Response.OutputStream.Close();
                }
            }) { IsBackground = true }.Start();
            _client.Url = "http://127.0.0.1:" + port + "/RPC2/";
            _client.XmlEncoding = Encoding.UTF8;
        }

        public void Dispose() => _listener.Close();

        [Fact]
        public void ProxyCallCarriesStructsAndArrays()
        {
            var shape = _client.Describe("trì\r\n ", new[] { new Corner(), new Corner { X = 4 }, new Corner { Y = -3 } });
            Assert.Equal("TRÌ\r\n ", shape.Name);
            Assert.Equal(new[] { 0, 4, 0 }, Array.ConvertAll(shape.Corners, c => c.X));
            Assert.Equal(-3, shape.Corners[2].Y);
            Assert.True(shape.Closed);
            Assert.Equal(-6.0, shape.Area);
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), shape.Made);
            Assert.Equal(new byte[] { 0, 255 }, shape.Data);
        }

        [Fact]
        public void ServerErrorsComeBackAsFaults()
        {
            Assert.Equal(7, Assert.Throws<XmlRpcFaultException>(() => _client.Fail(7)).FaultCode);
            var plain = Assert.Throws<XmlRpcFaultException>(() => _client.Fail(0));
            Assert.Equal(0, plain.FaultCode);
            Assert.Equal("plain", plain.FaultString);
            Assert.Equal(-32601, Assert.Throws<XmlRpcFaultException>(() => _client.Missing()).FaultCode);
        }
    }
}
