/*
 * Holds one named section's settings as a string-to-string dictionary guarded by a private lock,
 * which every read, write and merge takes. Values are stored as text and converted on the way out.
 * Get throws on a missing or null value, the TryGet overloads fall back to a default instead, and
 * both hand the text to ParseTextValue, which picks a conversion by the requested type. Combine
 * merges another instance's values key by key, and the Settings view is a snapshot.
 */
namespace Melmedex.Rsm.Utilities
{
    using System;
    using System.Reflection;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;

    public sealed class ApplicationSettings
    {
        /// <summary>
        /// Uses the default comparer, so keys are case-sensitive here, unlike the XML lookups in
        /// ApplicationSetting.
        /// </summary>
        private readonly Dictionary<string, string> _settings;
        private readonly object _lockObject = new object();

        public ApplicationSettings()
        {
            _settings = new Dictionary<string, string>();
        }

        public ReadOnlyDictionary<string, string> Settings
        {
            // Wraps a copy of the dictionary taken under the lock, so later changes do not show
            // through this view.
            get
            {
                lock (_lockObject)
                {
                    return new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(_settings));
                }
            }
        }

        /// <summary>
        /// Values from the other set overwrite equal keys here; keys only in this set are kept. The
        /// other set is copied under its own lock before being applied here.
        /// </summary>
        public void Combine(ApplicationSettings other)
        {
            if (other == null) 
                throw new ArgumentNullException("other");

            List<KeyValuePair<string, string>> otherSettings;
            // Only one lock is held at a time. Two instances combining into each other on
            // different threads therefore cannot deadlock, and a.Combine(a) does not modify the
            // dictionary while enumerating it.
            lock (other._lockObject)
            {
                otherSettings = new List<KeyValuePair<string, string>>(other._settings);
            }

            lock (_lockObject)
            {
                foreach (KeyValuePair<string, string> setting in otherSettings)
                {
                    _settings[setting.Key] = setting.Value;
                }
            }
        }

        public string this[string key]
        {
            get
            {
                lock (_lockObject)
                {
                    string value;
                    // A missing key throws KeyNotFoundException, while a key stored with a null
                    // value returns null here; Get throws for that case.
                    if (_settings.TryGetValue(key, out value))
                        return value;

                    throw new KeyNotFoundException(string.Format("The app setting, {0}, was not found.  Total app settings = {1}", key, _settings.Count));
                }
            }

            set
            {
                lock (_lockObject)
                {
                    // Accepts null, unlike Set; both TryGet overloads later treat such a key as
                    // absent.
                    _settings[key] = value;
                }
            }
        }

        /// <summary>
        /// Returns the typed value for the specified key. Returns default value if the key is not found or in case of exception.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public T TryGet<T>(string key, T defaultValue)
        {
            try
            {
                T value;
                // Any failure yields defaultValue. For example, TryGet("Retries", 3) with stored
                // text abc and T = int returns 3.
                return TryGet(key, out value)
                           ? value
                           : defaultValue;
            }
            catch (Exception )
            {
                return defaultValue;
            }
        }
        /// <summary>
        /// sets the value parameter to the typed value specified by the given key.
        /// Value is set to default if the key is not found or in case of exception.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns>true if the value is set, false otherwise</returns>
        public bool TryGet<T>(string key, out T value)
        {
            try
            {
                lock (_lockObject)
                {
                    // A null stored value counts as not found. Conversion failures from
                    // ParseTextValue land in the catch and also return false with value set to
                    // default.
                    if (_settings.TryGetValue(key, out string strValue) && strValue != null)
                    {
                        value = ParseTextValue<T>(strValue);
                        return true;
                    }
                    value = default;
                    return false;
                }
            }
            catch (Exception )
            {
                value = default;
                return false;
            }
        }

        public T Get<T>(string key)
        {
            lock (_lockObject)
            {
                if (!_settings.TryGetValue(key, out string value))
                    throw new KeyNotFoundException(string.Format("The app setting, {0}, was not found.  Total app settings = {1}", key, _settings.Count));

                // A present but null value leaves the lock and then throws FormatException instead
                // of returning default.
                if (value != null)
                    return ParseTextValue<T>(value);
            }
            throw new FormatException(string.Format("Setting value is null: {0}", key));
        }

        /// <summary>
        /// Stores value.ToString() and rejects null. The configuration loader fills sections
        /// through this method with the raw attribute strings.
        /// </summary>
        internal void Set<T>(string key, T value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            lock (_lockObject)
            {
                _settings[key] = value.ToString();
            }
        }

        #region Static - Helpers

        /// <summary>
        /// Returns the first public constructor taking exactly one string, or null; ParseTextValue
        /// uses it as the last conversion route.
        /// </summary>
        private static ConstructorInfo GetConstructorInfo(System.Type type)
        {
            foreach (var constructor in type.GetConstructors())
            {
                var par = constructor.GetParameters();
                if (par.Length == 1 && par[0].ParameterType == typeof(string))
                {
                    return constructor;
                }
            }
            return null;
        }

        /// <summary>
        /// Tries conversions in a fixed order: string, enum, bool, any type with a public static
        /// Parse(string, IFormatProvider), then a one-string constructor. Failures in the first
        /// four routes are rethrown as FormatException; exceptions from the constructor route are
        /// not rewrapped.
        /// </summary>
        static T ParseTextValue<T>(string textValue)
        {
            if (typeof(T) == typeof(string))
            {
                return (T)Convert.ChangeType(textValue, typeof(T), CultureInfo.InvariantCulture);
            }

            if (typeof(T).IsEnum)
            {
                try
                {
                    // Enum.Parse is case-sensitive here and also accepts numeric text and
                    // comma-separated member names.
                    return (T)Enum.Parse(typeof(T), textValue);
                }
                catch (Exception ex)
                {
                    throw new FormatException(string.Format("Failed to convert the value {0} into a required Enum type {1}: {2}", textValue, typeof(T), ex.Message));
                }
            }

            if(typeof(T) == typeof(bool))
            {
                // bool has no Parse overload taking an IFormatProvider, so it gets its own branch
                // using Parse(string), which accepts True or False ignoring case and surrounding
                // whitespace.
                var boolParser = typeof(T).GetMethod("Parse", BindingFlags.Static | BindingFlags.Public, null, new System.Type[] { typeof(string) }, null);
                if (boolParser != null)
                {
                    try
                    {
                        return (T)boolParser.Invoke(null, new object[] { textValue });
                    }
                    catch (Exception ex)
                    {
                        throw new FormatException(string.Format("Failed to convert the value {0} into a required type {1}: {2}", textValue, typeof(T), ex.Message));
                    }
                }
            }

            var parser = typeof(T).GetMethod("Parse", BindingFlags.Static | BindingFlags.Public, null, new System.Type[] { typeof(string), typeof(IFormatProvider) }, null);
            if (parser != null)
            {
                try
                {
                    // The invariant culture makes text such as 1.5 read as one and a half for
                    // double, whatever the thread's culture.
                    return (T)parser.Invoke(null, new object[] { textValue, CultureInfo.InvariantCulture });
                }
                catch (Exception ex)
                {
                    throw new FormatException(string.Format("Failed to convert the value {0} into a required type {1}: {2}", textValue, typeof(T), ex.Message));
                }
            }

            var cinfo = GetConstructorInfo(typeof(T));
            if (cinfo == null)
            {
                //Not supported
                throw new NotSupportedException(string.Format("Error creating type {0} from text '{1}', this type is not supported.",
                    typeof(T).FullName, textValue));
            }
            // Reached, for example, for Uri, which has no Parse method but has a public
            // constructor taking one string.
            return (T)cinfo.Invoke(new object[] { textValue });
        }

        #endregion
    }
}
