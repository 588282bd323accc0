/*
 * Turns objects into JSON strings with JavaScriptSerializer and back, optionally passing the text
 * through Obscurity to encode or decode it. Every serialize overload funnels into DoSerialize.
 * DoSerialize takes the obscure method from an explicit argument, from a bool, or from the
 * process-wide EnableObscuring flag. Every deserialize overload first runs the text through
 * DoUnobscure and can report the method it found. The configured obscure method and the initial
 * flag come from web settings when the type is first used, and the public DeserializeWebResult
 * family rebuilds a WebResult envelope with converted data through CloneWithNewData.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Web.Script.Serialization;

using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.GeneralUtilities.Strings;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Web.Data;
using Melmedex.Rsm.Web.Data.Results;
using Melmedex.Rsm.Web.Data.Results.Generic;

namespace Melmedex.Rsm.Web.Core
{
    public static class Serializer
    {
        #region Fields

        /// <summary>
        /// Read once from the web settings and used whenever obscuring is requested by a flag
        /// rather than by an explicit method.
        /// </summary>
        private static readonly ObscureMethod ObscureMethod = AppSettingsConfiguration.WebSettings.Get<ObscureMethod>(
            "ObscureMethod");

        /// <summary>
        /// The initial value comes from the ObscureData setting. The field is static and writable
        /// through EnableObscuring, so a change affects every later default serialization in the
        /// process.
        /// </summary>
        private static bool _enableObscuring = AppSettingsConfiguration.WebSettings.Get<bool>("ObscureData");

        #endregion Fields

        #region [internal] Methods

        #region ITypedOutput (Obscure/Unobscure)

        /// <summary>
        /// Encodes only when EnableObscuring is on and otherwise returns the input unchanged.
        /// </summary>
        internal static string Obscure(this string data)
        {
            return ObscureStringIfEnabled(data);
        }

        /// <summary>
        /// Discards which method was detected; use the overload with the out parameter when the
        /// caller needs it.
        /// </summary>
        internal static string Unobscure(this string data)
        {
            ObscureMethod methodUsed;
            return DoUnobscure(data, out methodUsed);
        }

        internal static string Unobscure(this string data, out ObscureMethod methodUsed)
        {
            return DoUnobscure(data, out methodUsed);
        }

        #endregion

        #region IEnabledObscuring

        /// <summary>
        /// ObscureStringIfEnabled and the flag-less DoSerialize overload read this at call time, so
        /// toggling it changes the output of calls made afterwards.
        /// </summary>
        internal static bool EnableObscuring
        {
            get
            {
                return _enableObscuring;
            }
            set
            {
                _enableObscuring = value;
            }
        }

        #endregion

        #endregion [internal] Methods

        #region [private] Methods

        /// <summary>
        /// Builds a new serializer on every access. The length limit is raised to int.MaxValue so
        /// that large JSON payloads do not exceed the default MaxJsonLength and throw.
        /// </summary>
        private static JavaScriptSerializer JavaScriptSerializer
        {
            get
            {
                return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            }
        }

        #endregion [private] Methods

        #region [internal] Web (Results) Serialization/Deserialization Methods

        /// <summary>
        /// Accepts any type, and this overload obscures only if EnableObscuring is on.
        /// </summary>
        internal static string SerializeAny<T>(T obj)
        {
            return DoSerialize(obj);
        }

        internal static string SerializeAny<T>(T obj, bool obscure)
        {
            return DoSerialize(obj, obscure);
        }

        /// <summary>
        /// Unlike Deserialize&lt;T&gt;, this does not reject null or empty input; the text goes
        /// straight to DoUnobscure.
        /// </summary>
        internal static T DeserializeAny<T>(string data)
        {
            return JavaScriptSerializer.Deserialize<T>(DoUnobscure(data));
        }

        internal static T DeserializeAny<T>(string data, out ObscureMethod methodUsed)
        {
            return JavaScriptSerializer.Deserialize<T>(DoUnobscure(data, out methodUsed));
        }

        /// <summary>
        /// Deserializes into the concrete TDeserializeDataType and returns it through the implicit
        /// conversion to its base TResultDataType.
        /// </summary>
        internal static TResultDataType DeserializeAny<TDeserializeDataType, TResultDataType>(string data)
            where TDeserializeDataType : TResultDataType
        {
            return JavaScriptSerializer.Deserialize<TDeserializeDataType>(DoUnobscure(data));
        }

        internal static TResultDataType DeserializeAny<TDeserializeDataType, TResultDataType>(
            string data, out ObscureMethod methodUsed)
            where TDeserializeDataType : TResultDataType
        {
            return JavaScriptSerializer.Deserialize<TDeserializeDataType>(DoUnobscure(data, out methodUsed));
        }

        #region IMarshalableData Serialization

        internal static string Serialize<T>(T obj)
            where T : AbstractSerializableData
        {
            return DoSerialize(obj);
        }

        /// <summary>
        /// true uses the configured ObscureMethod and false forces None, regardless of
        /// EnableObscuring.
        /// </summary>
        internal static string Serialize<T>(T obj, bool obscure)
            where T : AbstractSerializableData
        {
            return DoSerialize(obj, obscure);
        }

        internal static string Serialize<T>(T obj, ObscureMethod obscureMethod)
            where T : AbstractSerializableData
        {
            return DoSerialize(obj, obscureMethod);
        }

        #endregion 

        internal static string SerializeCollection(IEnumerable<string> collection)
        {
            return DoSerialize(collection);
        }

        internal static string SerializeCollection(IEnumerable<string> collection, bool obscure)
        {
            return DoSerialize(collection, obscure);
        }

        internal static string SerializeCollection(IEnumerable<string> collection, ObscureMethod obscureMethod)
        {
            return DoSerialize(collection, obscureMethod);
        }

        internal static string SerializeCollection<T>(IEnumerable<T> collection)
            where T : AbstractSerializableData
        {
            return DoSerialize(collection);
        }

        internal static string SerializeCollection<T>(IEnumerable<T> collection, bool obscure)
            where T : AbstractSerializableData
        {
            return DoSerialize(collection, obscure);
        }

        internal static string SerializeCollection<T>(IEnumerable<T> collection, ObscureMethod obscureMethod)
            where T : AbstractSerializableData
        {
            return DoSerialize(collection, obscureMethod);
        }

        /// <summary>
        /// Unlike DoSerialize, this skips the Obscurity call entirely when the flag is off.
        /// </summary>
        internal static string ObscureStringIfEnabled(string data)
        {
            return _enableObscuring ? DoObscureData(data, ObscureMethod) : data;
        }

        #endregion [internal] Web (Results) Serialization/Deserialization Methods

        #region Public Results Deserialize Methods

        public static IWebResult DeserializeWebResult(string data)
        {
            return Deserialize<WebResult>(data);
        }

        public static IWebResult<TDeserializeDataType> DeserializeWebResult<TDeserializeDataType>(string data)
        {
            // Uses the same type for the wire shape and the result, so no conversion happens.
            return DeserializeWebResult<TDeserializeDataType, TDeserializeDataType>(data);
        }

        public static IWebResult<TResultDataType> DeserializeWebResult<TDeserializeDataType, TResultDataType>(
            string data)
            where TDeserializeDataType : TResultDataType
        {
            // The transform is a plain upcast, which the where constraint allows.
            return DeserializeWebResult<TDeserializeDataType, TResultDataType>(data, d => (TResultDataType)d);
        }

        /// <summary>
        /// Deserializes the whole envelope as WebResult&lt;TDeserializeDataType&gt;, passes its
        /// Data through transform, and hands the result to CloneWithNewData to produce the
        /// result-typed envelope. The transform runs even when Data is null, so it must tolerate
        /// null. Because Deserialize&lt;T&gt; is used, null or empty data throws
        /// ArgumentNullException.
        /// </summary>
        public static IWebResult<TResultDataType> DeserializeWebResult<TDeserializeDataType, TResultDataType>(
            string data, System.Func<TDeserializeDataType, TResultDataType> transform)
        {
            WebResult<TDeserializeDataType> results = Deserialize<WebResult<TDeserializeDataType>>(data);
            return results.CloneWithNewData(transform(results.Data));
        }

        public static IWebResult<ReadOnlyCollection<TDeserializeDataType>>
            DeserializeWebResultWithReadOnlyCollectionData<TDeserializeDataType>(
            string data)
        {
            // JSON arrays arrive as List<T>. The transform wraps the list as read-only and keeps a
            // null Data as null instead of throwing; for example, data ["a","b"] yields a two-item
            // read-only collection.
            return DeserializeWebResult<List<TDeserializeDataType>, ReadOnlyCollection<TDeserializeDataType>>(
                data, d => d == null ? null : d.AsReadOnly());
        }

        public static IWebResult<ReadOnlyCollection<TResultDataType>>
            DeserializeWebResultWithReadOnlyCollectionData<TDeserializeDataType, TResultDataType>(
            string data)
        {
            // Cast allows only reference and boxing conversions. An element that is not a
            // TResultDataType therefore throws InvalidCastException at ToList, during this call.
            return DeserializeWebResult<List<TDeserializeDataType>, ReadOnlyCollection<TResultDataType>>(
                data, d => d == null ? null : d.Cast<TResultDataType>().ToList().AsReadOnly());
        }

        #endregion

        #region IMarshalableData Deserialization

        internal static T Deserialize<T>(string data)
            where T : AbstractSerializableData
        {
            ObscureMethod methodUsed;
            return Deserialize<T>(data, out methodUsed);
        }

        internal static T Deserialize<T>(string data, out ObscureMethod methodUsed)
            where T : AbstractSerializableData
        {
            // Empty text is rejected as well as null, both with an ArgumentNullException naming
            // data.
            if (string.IsNullOrEmpty(data))
            {
                throw new ArgumentNullException("data");
            }
            return JavaScriptSerializer.Deserialize<T>(DoUnobscure(data, out methodUsed));
        }

        #endregion

        /// <summary>
        /// The collection overloads mirror Deserialize&lt;T&gt;: null or empty text throws, and
        /// JSON arrays are read as a List of the element type.
        /// </summary>
        internal static IEnumerable<string> DeserializeCollection(string data)
        {
            ObscureMethod methodUsed;
            return DeserializeCollection(data, out methodUsed);
        }

        internal static IEnumerable<string> DeserializeCollection(string data, out ObscureMethod methodUsed)
        {
            if (string.IsNullOrEmpty(data))
            {
                throw new ArgumentNullException("data");
            }
            return JavaScriptSerializer.Deserialize<List<string>>(DoUnobscure(data, out methodUsed));
        }

        internal static IEnumerable<T> DeserializeCollection<T>(string data)
            where T : AbstractSerializableData
        {
            ObscureMethod methodUsed;
            return DeserializeCollection<T>(data, out methodUsed);
        }

        internal static IEnumerable<T> DeserializeCollection<T>(string data, out ObscureMethod methodUsed)
            where T : AbstractSerializableData
        {
            if (string.IsNullOrEmpty(data))
            {
                throw new ArgumentNullException("data");
            }
            return JavaScriptSerializer.Deserialize<List<T>>(DoUnobscure(data, out methodUsed));
        }

        internal static IEnumerable<TResultType> DeserializeCollection<TSerializationType, TResultType>(string data)
            where TSerializationType : AbstractSerializableData
        {
            ObscureMethod methodUsed;
            return DeserializeCollection<TSerializationType, TResultType>(data, out methodUsed);
        }

        internal static IEnumerable<TResultType> DeserializeCollection<TSerializationType, TResultType>(
            string data, out ObscureMethod methodUsed)
            where TSerializationType : AbstractSerializableData
        {
            if (string.IsNullOrEmpty(data))
            {
                throw new ArgumentNullException("data");
            }
            // Cast defers its work, so an element that cannot be cast to TResultType fails only
            // when the caller enumerates the result.
            var deserialized = JavaScriptSerializer.Deserialize<List<TSerializationType>>(DoUnobscure(data, out methodUsed));
            return deserialized.Cast<TResultType>();
        }

        #region [internal] Methods

        #region Unobscure Methods

        /// <summary>
        /// Used where the detected method is not needed, such as in DeserializeAny.
        /// </summary>
        internal static string DoUnobscure(string data)
        {
            ObscureMethod methodUsed;
            return DoUnobscure(data, out methodUsed);
        }

        /// <summary>
        /// Starts from None; Obscurity reports through the out parameter which method it detected, letting
        /// callers learn how the text was encoded.
        /// </summary>
        internal static string DoUnobscure(string data, out ObscureMethod methodUsed)
        {
            methodUsed = ObscureMethod.None;
            return Obscurity.Unobscure(data, out methodUsed);
        }

        #endregion

        #endregion

        #region [private] Methods

        #region Serialize Methods

        /// <summary>
        /// The default path obscures only when EnableObscuring is on at the time of the call.
        /// </summary>
        private static string DoSerialize(object obj)
        {
            return DoSerialize(obj, _enableObscuring);
        }

        private static string DoSerialize(object obj, bool obscure)
        {
            return DoSerialize(obj, obscure ? ObscureMethod : ObscureMethod.None);
        }

        /// <summary>
        /// Serializes the runtime type of obj, then always hands the JSON to Obscurity.Obscure,
        /// even when obscureMethod is None.
        /// </summary>
        private static string DoSerialize(object obj, ObscureMethod obscureMethod)
        {
            var json = JavaScriptSerializer.Serialize(obj);
            return DoObscureData(json, obscureMethod);
        }

        #endregion

        /// <summary>
        /// The one call into Obscurity for encoding, shared by DoSerialize and
        /// ObscureStringIfEnabled.
        /// </summary>
        private static string DoObscureData(string data, ObscureMethod obscureMethod)
        {
            return Obscurity.Obscure(data, obscureMethod);
        }

        #endregion
    }
}
