/*
 * Holds job settings as a wrapper around a single RetrySettings reference and compares two
 * JobSettings by that reference alone. Because RetrySettings declares no Equals override, two
 * JobSettings are equal only when they share the same RetrySettings instance or both hold null.
 */
using System;

namespace Melmedex.Rsm.Utilities.InjectableSettings
{
    /// <summary>This only contains settings relevant to jobs that the SDK issues on behalf of calling apps.</summary>
    [Serializable]
    public class JobSettings
    {
        private readonly RetrySettings _retrySettings;

        public JobSettings(RetrySettings retrySettings)
        {
            _retrySettings = retrySettings;
        }

        public RetrySettings RetrySettings
        {
            get { return _retrySettings; }
        }

        #region Equality Code
        protected bool Equals(JobSettings other)
        {
            // The static object.Equals returns true when both are null, then falls back to
            // reference comparison for RetrySettings.
            return Equals(_retrySettings, other._retrySettings);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type check keeps a derived instance from ever equalling a base one.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((JobSettings)obj);
        }

        public override int GetHashCode()
        {
            // A null RetrySettings hashes to 0, which stays consistent with two null settings
            // counting as equal.
            return _retrySettings != null ? _retrySettings.GetHashCode() : 0;
        }

        public static bool operator ==(JobSettings left, JobSettings right)
        {
            // The static object.Equals handles null on either side before calling the override.
            return Equals(left, right);
        }

        public static bool operator !=(JobSettings left, JobSettings right)
        {
            return !Equals(left, right);
        }
        #endregion
    }

    [Serializable]
    public class RetrySettings
    {
        public RetrySettings()
        {
            // Retries start enabled unless a caller sets the flag to false.
            GlobalEnableRetries = true;
        }

        public bool GlobalEnableRetries { get; set; }
    }
}
