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
