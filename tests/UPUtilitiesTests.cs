using System;
using System.IO.MemoryMappedFiles;
using System.Security;
using Melmedex.Rsm.UPUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Remoting;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    public class UPUtilitiesTests
    {
        // The user proxy host program (037) is not built yet, so a second AppDomain plays its part
        // with the code's own helpers, as its Main does: a remoting channel, the UserProxy and
        // ProxyVerifier objects, and the port-and-pid file named for the account.
        public class UserProxyHostDomain : MarshalByRefObject
        {
            MemoryMappedFile _portFile;
            string _portFileName;

            public string Publish(int port, string account)
            {
                RemotingUtilities.ConfigureRemotingTcp(port, "UPHost");
                RemotingUtilities.RegisterSingletonServiceObject<UserProxy>("UserProxy");
                RemotingUtilities.RegisterActivatedServiceObject<ProxyVerifier>("JobManagementService");
                _portFileName = UserProxyHelper.MakePortFileName(account, account);
                _portFile = MemoryMappedFileWrapper.CreatePortAndPidFile(_portFileName, port);
                return ProxyVerifier.Identifier;
            }

            public void Remove()
            {
                MemoryMappedFileWrapper.Delete(_portFileName, _portFile);
            }
        }

        [Fact]
        public void UserProxyIsLaunchedAndVerifiedOnLocalhost()
        {
            var range = NetworkHelper.ParsePortRange(ApplicationConfiguration.AppSettingsConfiguration.UserProxySettings.Get<string>("PortRange"));
            int port = NetworkHelper.FindAvailablePort(range[0], range[1]);
            string account = IdentityHelper.CurrentIdentity;
            var domain = AppDomain.CreateDomain("UPHost", null, AppDomain.CurrentDomain.SetupInformation);
            var host = (UserProxyHostDomain)domain.CreateInstanceAndUnwrap(typeof(UserProxyHostDomain).Assembly.FullName, typeof(UserProxyHostDomain).FullName);
            string hostIdentifier = host.Publish(port, account);
            try
            {
                using (var launcher = new ProxyLauncher(account, null))
                {
                    var launched = launcher.LaunchProxyProcess(0);
                    Assert.Equal(port, launched.Item2);
                    Assert.Equal(0, launched.Item3);
                    Assert.True(launched.Item4);
                }

                var verifier = RemotingUtilities.ActivateRemoteObject<ProxyVerifier>("JobManagementService", null, "127.0.0.1", port, false);
                Assert.True(verifier.Verify(hostIdentifier));
                Assert.False(verifier.Verify(ProxyVerifier.Identifier));
                Assert.Throws<ArgumentNullException>(() => verifier.Verify(""));
            }
            finally
            {
                host.Remove();
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void LaunchIsRefusedForRootAndWithoutPassword()
        {
            using (var asRoot = new ProxyLauncher("upltestprimary", "root"))
            {
                Assert.Throws<InvalidOperationException>(() => asRoot.LaunchProxyProcess(0));
            }
            using (var asOther = new ProxyLauncher("upltestprimary", "upltestother"))
            {
                Assert.Throws<SecurityException>(() => asOther.LaunchProxyProcess(0));
            }
        }

        [Fact]
        public void LaunchArgumentsLeaveOutZeroPortsAndRejectSpacesOnLinux()
        {
            Assert.Equal("-port 9170 -primary alice", UserProxyHelper.FormatUserProxyLaunchArgs(9170, "alice", 0));
            Assert.Equal(" -primary alice -xmlrpc 9171", UserProxyHelper.FormatUserProxyLaunchArgs(0, "alice", 9171));
            Assert.Throws<NotSupportedException>(() => UserProxyHelper.FormatUserProxyLaunchArgs(9170, "al ice", 0));
        }

        [Fact]
        public void PasswordMustBeReadOnlyAndFollowHandshake()
        {
            using (var launcher = new ProxyLauncher("alice", null))
            using (var writable = new SecureStringWrapper(false))
            {
                Assert.Throws<ArgumentException>(() => launcher.SetPassword(writable));
                Assert.Throws<InvalidOperationException>(() => launcher.SetPassword(new byte[1], new byte[1]));
            }
        }
    }
}
