// Small working replacement of the XML-RPC.NET library (namespace CookComputing.XmlRpc), which no
// package registry serves, with only the members this back end calls: the method attributes, client
// proxies made at run time (XmlRpcProxyGen, a RealProxy over the interface) and the HTTP server
// protocol its listeners derive from. Calls and responses are real XML-RPC documents (methodCall /
// methodResponse with i4, i8, boolean, string, double, dateTime.iso8601, base64, struct, array and
// fault values) sent over HTTP; .NET classes and structs map to XML-RPC structs by their public
// fields and properties.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace CookComputing.XmlRpc
{
    /// <summary>Marks an interface or service method as the XML-RPC method of the given name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class XmlRpcMethodAttribute : Attribute
    {
        public XmlRpcMethodAttribute() { }
        public XmlRpcMethodAttribute(string method) { Method = method; }
        public string Method { get; set; }
        public string Description { get; set; }
    }

    /// <summary>Describes the return value of an XML-RPC method (shown on the service's GET page).</summary>
    [AttributeUsage(AttributeTargets.ReturnValue)]
    public class XmlRpcReturnValueAttribute : Attribute
    {
        public string Description { get; set; }
    }

    /// <summary>Settings of a client proxy; the proxy interfaces derive from it.</summary>
    public interface IXmlRpcProxy
    {
        /// <summary>
        /// This stub interface carries only Url and XmlEncoding, while the library's IXmlRpcProxy
        /// also exposes further client settings, such as Timeout, Credentials and UserAgent, which
        /// are not available here.
        /// </summary>
        string Url { get; set; }
        Encoding XmlEncoding { get; set; }
    }

    /// <summary>An XML-RPC fault: thrown by a client call that got a fault response, or by a
    /// service method to return a fault with its own code.</summary>
    [Serializable]
    public class XmlRpcFaultException : Exception
    {
        public XmlRpcFaultException(int faultCode, string faultString)
            : base("Server returned a fault exception: [" + faultString + "]")
        {
            FaultCode = faultCode;
            FaultString = faultString;
        }

        protected XmlRpcFaultException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            FaultCode = info.GetInt32("FaultCode");
            FaultString = info.GetString("FaultString");
        }

        public int FaultCode { get; }
        public string FaultString { get; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("FaultCode", FaultCode);
            info.AddValue("FaultString", FaultString);
        }
    }

    /// <summary>Makes client proxies of XML-RPC interfaces.</summary>
    public static class XmlRpcProxyGen
    {
        public static T Create<T>()
        {
            return (T)new ClientProxy(typeof(T)).GetTransparentProxy();
        }

        /// <summary>Turns each interface call into an XML-RPC call to Url; IXmlRpcProxy members
        /// and object members are served by this object itself.</summary>
        sealed class ClientProxy : RealProxy, IRemotingTypeInfo, IXmlRpcProxy
        {
            readonly Type _type;

            public ClientProxy(Type type) : base(type) { _type = type; }

            public string Url { get; set; }
            public Encoding XmlEncoding { get; set; } = Encoding.UTF8;
            public string TypeName { get { return _type.FullName; } set { } }

            public bool CanCastTo(Type fromType, object o)
            {
                return fromType.IsAssignableFrom(_type) || fromType == typeof(IXmlRpcProxy);
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                var method = (MethodInfo)call.MethodBase;
                try
                {
                    var local = method.DeclaringType == typeof(IXmlRpcProxy) || method.DeclaringType == typeof(object);
                    var result = local ? method.Invoke(this, call.Args) : Call(method, call.Args);
                    return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
                }
                catch (TargetInvocationException e) { return new ReturnMessage(e.InnerException, call); }
                catch (Exception e) { return new ReturnMessage(e, call); }
            }

            object Call(MethodInfo method, object[] args)
            {
                var attribute = method.GetCustomAttribute<XmlRpcMethodAttribute>();
                var name = attribute?.Method ?? method.Name;
                var request = new XElement("methodCall", new XElement("methodName", name),
                    new XElement("params", args.Select(a => new XElement("param", XmlRpcSerializer.ToValue(a)))));
                var encoding = XmlEncoding ?? Encoding.UTF8;
                var body = XmlRpcSerializer.Encode(request, encoding);
                var http = (HttpWebRequest)WebRequest.Create(Url);
                http.Method = "POST";
                http.ContentType = "text/xml; charset=" + encoding.WebName;
                http.ContentLength = body.Length;
                using (var stream = http.GetRequestStream())
                    stream.Write(body, 0, body.Length);
                using (var response = http.GetResponse())
                using (var stream = response.GetResponseStream())
                    return ReadResponse(XDocument.Load(stream, LoadOptions.PreserveWhitespace).Root, method.ReturnType);
            }

            static object ReadResponse(XElement response, Type returnType)
            {
                if (response == null || response.Name != "methodResponse")
                    throw new FormatException("XML-RPC response is not a methodResponse");
                var fault = response.Element("fault");
                if (fault != null)
                {
                    var members = (IDictionary<string, object>)XmlRpcSerializer.FromValue(fault.Element("value"), typeof(object));
                    throw new XmlRpcFaultException(Convert.ToInt32(members["faultCode"]), (string)members["faultString"]);
                }
                if (returnType == typeof(void))
                    return null;
                var value = response.Element("params")?.Element("param")?.Element("value");
                if (value == null)
                    throw new FormatException("XML-RPC response carries no return value");
                return XmlRpcSerializer.FromValue(value, returnType);
            }
        }
    }

    /// <summary>The HTTP request as the server protocol reads it.</summary>
    public interface IHttpRequest
    {
        Stream InputStream { get; }
        string HttpMethod { get; }
    }

    /// <summary>The HTTP response as the server protocol writes it.</summary>
    public interface IHttpResponse
    {
        string ContentType { get; set; }
        TextWriter Output { get; }
        Stream OutputStream { get; }
        int StatusCode { get; set; }
        string StatusDescription { get; set; }
        long ContentLength { get; set; }
        bool SendChunked { get; set; }
    }

    /// <summary>
    /// Server side: a service derives from this class and marks its methods (or the methods of an
    /// interface it implements) with XmlRpcMethod. HandleHttpRequest answers a POSTed methodCall by
    /// invoking the method of that name and writing the methodResponse; a thrown exception becomes a
    /// fault (code 0, or the code of an XmlRpcFaultException). A GET returns a page listing the methods.
    /// </summary>
    public abstract class XmlRpcHttpServerProtocol
    {
        sealed class Entry
        {
            public MethodInfo Target, Declared;
            public XmlRpcMethodAttribute Attribute;
        }

        static readonly ConcurrentDictionary<Type, Dictionary<string, Entry>> MethodMaps = new ConcurrentDictionary<Type, Dictionary<string, Entry>>();

        public void HandleHttpRequest(IHttpRequest httpRequest, IHttpResponse httpResponse)
        {
            byte[] body;
            if (httpRequest.HttpMethod == "POST")
            {
                body = XmlRpcSerializer.Encode(Invoke(httpRequest.InputStream), Encoding.UTF8);
                httpResponse.ContentType = "text/xml; charset=utf-8";
            }
            else if (httpRequest.HttpMethod == "GET")
            {
                body = Encoding.UTF8.GetBytes(Documentation());
                httpResponse.ContentType = "text/html; charset=utf-8";
            }
            else
            {
                httpResponse.StatusCode = 405;
                httpResponse.StatusDescription = "Method Not Allowed";
                return;
            }
            httpResponse.SendChunked = false;
            httpResponse.ContentLength = body.Length;
            httpResponse.OutputStream.Write(body, 0, body.Length);
        }

        XElement Invoke(Stream input)
        {
            try
            {
                XElement call;
                try { call = XDocument.Load(input, LoadOptions.PreserveWhitespace).Root; }
                catch (XmlException e) { throw new XmlRpcFaultException(-32700, "Parse error: " + e.Message); }
                var name = (string)call?.Element("methodName");
                Entry entry;
                if (call?.Name != "methodCall" || name == null || !Methods(GetType()).TryGetValue(name, out entry))
                    throw new XmlRpcFaultException(-32601, "Requested method " + name + " not found");
                var parameters = entry.Target.GetParameters();
                var values = call.Element("params")?.Elements("param").Select(p => p.Element("value")).ToList() ?? new List<XElement>();
                if (values.Count != parameters.Length)
                    throw new XmlRpcFaultException(-32602, "Method " + name + " takes " + parameters.Length + " parameters, got " + values.Count);
                var args = parameters.Select((p, i) => XmlRpcSerializer.FromValue(values[i], p.ParameterType)).ToArray();
                object result;
                try { result = entry.Target.Invoke(this, args); }
                catch (TargetInvocationException e) { throw e.InnerException; }
                var returned = entry.Target.ReturnType == typeof(void) ? null : new XElement("param", XmlRpcSerializer.ToValue(result));
                return new XElement("methodResponse", new XElement("params", returned));
            }
            catch (Exception e)
            {
                var fault = e as XmlRpcFaultException;
                var members = new Dictionary<string, object> { { "faultCode", fault?.FaultCode ?? 0 }, { "faultString", fault?.FaultString ?? e.Message } };
                return new XElement("methodResponse", new XElement("fault", XmlRpcSerializer.ToValue(members)));
            }
        }

        static Dictionary<string, Entry> Methods(Type type)
        {
            return MethodMaps.GetOrAdd(type, t =>
            {
                var map = new Dictionary<string, Entry>();
                void Add(MethodInfo declared, MethodInfo target)
                {
                    var attribute = declared.GetCustomAttribute<XmlRpcMethodAttribute>();
                    if (attribute != null)
                        map[attribute.Method ?? declared.Name] = new Entry { Target = target, Declared = declared, Attribute = attribute };
                }
                foreach (var face in t.GetInterfaces())
                {
                    var interfaceMap = t.GetInterfaceMap(face);
                    for (var i = 0; i < interfaceMap.InterfaceMethods.Length; i++)
                        Add(interfaceMap.InterfaceMethods[i], interfaceMap.TargetMethods[i]);
                }
                foreach (var method in t.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                    Add(method, method);
                return map;
            });
        }

        string Documentation()
        {
            var page = new StringBuilder("<html><body><h1>").Append(WebUtility.HtmlEncode(GetType().Name)).Append("</h1><dl>");
            foreach (var pair in Methods(GetType()).OrderBy(p => p.Key))
            {
                var returns = pair.Value.Declared.ReturnParameter.GetCustomAttribute<XmlRpcReturnValueAttribute>();
                page.Append("<dt>").Append(WebUtility.HtmlEncode(pair.Key)).Append("(")
                    .Append(string.Join(", ", pair.Value.Target.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name)))
                    .Append(")</dt><dd>").Append(WebUtility.HtmlEncode(pair.Value.Attribute.Description ?? ""));
                if (returns?.Description != null)
                    page.Append(" Returns: ").Append(WebUtility.HtmlEncode(returns.Description));
                page.Append("</dd>");
            }
            return page.Append("</dl></body></html>").ToString();
        }
    }

    /// <summary>Encodes .NET values as XML-RPC value elements and decodes them back to a wanted type.</summary>
    static class XmlRpcSerializer
    {
        const string DateFormat = "yyyyMMdd'T'HH':'mm':'ss";

        internal static byte[] Encode(XElement root, Encoding encoding)
        {
            if (encoding is UTF8Encoding)
                encoding = new UTF8Encoding(false);
            var stream = new MemoryStream();
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = encoding, NewLineHandling = NewLineHandling.Entitize }))
                root.WriteTo(writer);
            return stream.ToArray();
        }

        internal static XElement ToValue(object value)
        {
            return new XElement("value", Typed(value));
        }

        static XElement Typed(object value)
        {
            switch (value)
            {
                case null:
                    throw new ArgumentNullException(nameof(value), "XML-RPC has no null value");
                case string s: return new XElement("string", s);
                case bool b: return new XElement("boolean", b ? "1" : "0");
                case Enum _:
                case int _: case short _: case byte _: case sbyte _: case ushort _:
                    return new XElement("i4", Convert.ToInt32(value, CultureInfo.InvariantCulture));
                case long l: return new XElement("i8", l);
                case double _: case float _: case decimal _:
                    return new XElement("double", Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture));
                case DateTime d: return new XElement("dateTime.iso8601", d.ToString(DateFormat, CultureInfo.InvariantCulture));
                case byte[] bytes: return new XElement("base64", Convert.ToBase64String(bytes));
                case IDictionary dictionary:
                    return new XElement("struct", dictionary.Keys.Cast<object>().Select(k => Member(k.ToString(), dictionary[k])));
                case IEnumerable items:
                    return new XElement("array", new XElement("data", items.Cast<object>().Select(ToValue)));
                default:
                    var type = value.GetType();
                    return new XElement("struct",
                        type.GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => Member(f.Name, f.GetValue(value))),
                        ReadableProperties(type).Select(p => Member(p.Name, p.GetValue(value))));
            }
        }

        static XElement Member(string name, object value)
        {
            return new XElement("member", new XElement("name", name), ToValue(value));
        }

        static IEnumerable<PropertyInfo> ReadableProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0);
        }

        internal static object FromValue(XElement value, Type type)
        {
            var typed = value.Elements().FirstOrDefault();
            var kind = typed?.Name.LocalName ?? "string";
            var text = typed?.Value ?? value.Value;
            object result;
            switch (kind)
            {
                case "i4": case "int": result = int.Parse(text.Trim(), CultureInfo.InvariantCulture); break;
                case "i8": result = long.Parse(text.Trim(), CultureInfo.InvariantCulture); break;
                case "boolean":
                    var flag = text.Trim();
                    if (flag != "0" && flag != "1")
                        throw new FormatException("XML-RPC boolean must be 0 or 1, not " + flag);
                    result = flag == "1";
                    break;
                case "string": result = text; break;
                case "double": result = double.Parse(text.Trim(), CultureInfo.InvariantCulture); break;
                case "dateTime.iso8601":
                    result = DateTime.ParseExact(text.Trim(), new[] { DateFormat, "yyyy-MM-dd'T'HH':'mm':'ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
                    break;
                case "base64": result = Convert.FromBase64String(text.Trim()); break;
                case "array": return FromArray(typed, type);
                case "struct": return FromStruct(typed, type);
                default: throw new FormatException("Unknown XML-RPC value type " + kind);
            }
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsInstanceOfType(result))
                return result;
            if (target.IsEnum && (result is int || result is long))
                return Enum.ToObject(target, result);
            if (target.IsPrimitive && target != typeof(bool) && (result is int || result is long || result is double))
                return Convert.ChangeType(result, target, CultureInfo.InvariantCulture);
            throw new InvalidCastException("XML-RPC " + kind + " value cannot be read as " + type.Name);
        }

        static object FromArray(XElement array, Type type)
        {
            var items = array.Element("data")?.Elements("value").ToList() ?? new List<XElement>();
            var elementType = type.IsArray ? type.GetElementType()
                : type.IsGenericType && typeof(IEnumerable).IsAssignableFrom(type) ? type.GetGenericArguments()[0]
                : type == typeof(object) ? typeof(object)
                : throw new InvalidCastException("XML-RPC array cannot be read as " + type.Name);
            var result = Array.CreateInstance(elementType, items.Count);
            for (var i = 0; i < items.Count; i++)
                result.SetValue(FromValue(items[i], elementType), i);
            return type.IsAssignableFrom(result.GetType()) ? result : Activator.CreateInstance(type, result);
        }

        static object FromStruct(XElement structure, Type type)
        {
            var members = structure.Elements("member").ToDictionary(m => (string)m.Element("name"), m => m.Element("value"));
            if (type == typeof(object) || typeof(IDictionary).IsAssignableFrom(type))
            {
                var dictionary = type == typeof(object) || type.IsInterface ? new Dictionary<string, object>() : (IDictionary)Activator.CreateInstance(type);
                var valueType = type.IsGenericType ? type.GetGenericArguments()[1] : typeof(object);
                foreach (var member in members)
                    dictionary[member.Key] = FromValue(member.Value, valueType);
                return dictionary;
            }
            var result = Activator.CreateInstance(type, true);
            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                field.SetValue(result, FromValue(Required(members, field.Name, type), field.FieldType));
            foreach (var property in ReadableProperties(type).Where(p => p.CanWrite))
                property.SetValue(result, FromValue(Required(members, property.Name, type), property.PropertyType));
            return result;
        }

        static XElement Required(Dictionary<string, XElement> members, string name, Type type)
        {
            XElement value;
            if (!members.TryGetValue(name, out value))
                throw new InvalidCastException("XML-RPC struct has no member " + name + " for " + type.Name);
            return value;
        }
    }
}
