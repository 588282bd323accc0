/*
 * Tests of the credential cache and of the validator loaded from a plugin assembly, with the cache
 * folder redirected to a fresh temporary directory. The constructor writes a per-user settings
 * file naming that folder, sets the user settings environment variable to it and refreshes the
 * application settings. Dispose clears the variable and refreshes again, so the override lasts one
 * test. DirectoryAccountValidator is the external validator the tests load by assembly path; it
 * accepts the one account and password held in its static fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Authentication;
using Melmedex.Rsm.CredentialManagement;
using Melmedex.Rsm.Utilities;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    /// <summary>Outside validator plugin (the kind a site supplies as a dll): knows one account.</summary>
    public class DirectoryAccountValidator : IExternalCredentialValidator
    {
        /// <summary>
        /// Static because CustomCredentialValidator creates its own instance from the assembly, so
        /// the test can only set the expected pair through these fields.
        /// </summary>
        public static string Account, Password;

        public bool ValidateCredentials(string userName, SecureString password, string clusterConfigName, string machineIdentifier)
        {
            string given = null;
            // The password is copied out of the SecureString inside the wrapper's callback and
            // then compared as plain text with the expected one.
            SecureStringWrapper.PerformActionWithPassword(chars => { given = new string(chars); return true; }, password);
            return userName == Account && given == Password;
        }
    }

    public class CredentialManagementTests : IDisposable
    {
        /// <summary>
        /// Static, so every test instance in this class shares one GUID-named folder.
        /// </summary>
        private static readonly string CacheDir = Path.Combine(Path.GetTempPath(), "rsm-credcache-" + Guid.NewGuid().ToString("N"));

        public CredentialManagementTests()
        {
            // The cache folder comes from the settings the code reads (JobManagement/ClientPasswordCachingDirectory),
            // here through the per-user settings file merged over the installed one.
            Directory.CreateDirectory(CacheDir);
            string userFile = Path.Combine(CacheDir, "user.AppSettings.config");
            File.WriteAllText(userFile, "<configuration><appSettings name=\"JobManagement\"><add key=\"ClientPasswordCachingDirectory\" value=\""
                + CacheDir + "\" /></appSettings></configuration>");
            Environment.SetEnvironmentVariable("MELMEDEX_RSM_APPSETTINGS_USERFILE", userFile);
            // Refresh makes the settings be reread now, so the cache path picks up the new folder.
            ApplicationConfiguration.AppSettingsConfiguration.Refresh();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MELMEDEX_RSM_APPSETTINGS_USERFILE", null);
            // Clearing the variable and refreshing drops the override for later tests.
            ApplicationConfiguration.AppSettingsConfiguration.Refresh();
        }

        /// <summary>
        /// FromChars builds the read-only form, while appending characters one by one leaves the
        /// wrapper writable. The cache refuses the writable form.
        /// </summary>
        private static SecureStringWrapper Secure(string s, bool readOnly = true)
        {
            if (readOnly) return new SecureStringWrapper(false).FromChars(s.ToCharArray());
            var w = new SecureStringWrapper(false);
            foreach (char c in s) w.AppendChar(c);
            return w;
        }

        [Fact]
        public void CredentialIsCachedFoundAndValidated()
        {
            IAdvancedCredentialCache cache = CredentialCacheFactory.GetCredentialCache();
            // One call stores the same account and password under two destinations.
            cache.CacheCredentials(new[] { "clusterA", "clusterB" }, "alice", Secure("pa55word"));
            Assert.StartsWith(CacheDir, ApplicationConfiguration.ClientUserPasswordPath);
            Assert.NotEmpty(Directory.GetFiles(CacheDir, "*", SearchOption.AllDirectories));

            string account;
            SecureStringWrapper password;
            // A second factory call reads clusterB's entry back, returning the account name and
            // password.
            Assert.True(CredentialCacheFactory.GetCredentialCache().TryGetCredentialsFromCache("clusterB", out account, out password));
            Assert.Equal("alice", account);

            DirectoryAccountValidator.Account = "alice";
            DirectoryAccountValidator.Password = "pa55word";
            ICredentialValidator validator = new CustomCredentialValidator(typeof(DirectoryAccountValidator).Assembly.Location);
            // Only the exact pair passes: a wrong password or another account name is rejected.
            Assert.True(validator.ValidateCredentials(account, password, "clusterB", "localhost"));
            Assert.False(validator.ValidateCredentials(account, Secure("wrong"), "clusterB", "localhost"));
            Assert.False(validator.ValidateCredentials("mallory", password, "clusterB", "localhost"));

            // Removal by account clears every destination's entry; clusterA is checked to show it.
            cache.RemoveAllPasswordEntriesForAccount("alice");
            Assert.False(cache.TryGetCredentialsFromCache("clusterA", out account, out password));
        }

        [Fact]
        public void CacheRefusesWritablePasswordAndUnknownDestination()
        {
            IAdvancedCredentialCache cache = CredentialCacheFactory.GetCredentialCache();
            // A writable password is refused with InvalidCredentialException, and nothing is
            // stored for clusterC.
            Assert.Throws<InvalidCredentialException>(() => cache.CacheCredentials(new[] { "clusterC" }, "bob", Secure("x", false)));
            string account;
            SecureStringWrapper password;
            Assert.False(cache.TryGetCredentialsFromCache("clusterC", out account, out password));
            // For a missing entry, the flag false yields null and true throws.
            Assert.Null(cache.GetPasswordEntryFromCache("clusterC", false));
            Assert.Throws<InvalidCredentialException>(() => cache.GetPasswordEntryFromCache("clusterC", true));
        }

        [Fact]
        public void ValidatorDllMustBeFullPathAndImplementTheInterface()
        {
            // A bare file name is refused. An assembly given by full path that has no implementing
            // type ends in ReflectionTypeLoadException.
            Assert.Throws<InvalidOperationException>(() => new CustomCredentialValidator("Validator.dll"));
            Assert.Throws<System.Reflection.ReflectionTypeLoadException>(
                () => new CustomCredentialValidator(typeof(Xunit.Assert).Assembly.Location));
        }
    }
}
