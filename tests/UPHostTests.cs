using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using CookComputing.XmlRpc;
using Melmedex.Rsm.UPUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Remoting;
using Melmedex.Rsm.Web.XmlRpc;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    public class UPHostTests
    {
        // The host (bin/MisaLix.UPHost.exe) is started through the shipped Config/tools/linux/rsmuserproxy with the
        // launcher's arguments (the launcher itself refuses to start it as root); a primary account of
        // the test's own keeps its port file apart. The launcher then finds it through that file.
        [Fact]
        public void HostStartedByItsScriptPublishesProxyAndAnswersXmlRpc()
        {
            const string primary = "uphosttest";
            int xmlRpcPort = NetworkHelper.FindAvailablePort(9260, 9299);
            var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "Config", "tools", "linux", "rsmuserproxy");
            var process = Process.Start(new ProcessStartInfo(script, UserProxyHelper.FormatUserProxyLaunchArgs(0, primary, xmlRpcPort)) { UseShellExecute = false });
            try
            {
                var portFile = UserProxyHelper.MakePortFileName(primary, IdentityHelper.CurrentIdentity);
                for (int i = 0; i < 100 && MemoryMappedFileWrapper.GetPortAndPid(portFile).Item1 == 0; i++)
                {
                    Thread.Sleep(300);
                }

                using (var launcher = new ProxyLauncher(primary, IdentityHelper.CurrentIdentity))
                {
                    var launched = launcher.LaunchProxyProcess(xmlRpcPort);
                    Assert.True(launched.Item4);
                    Assert.Equal(xmlRpcPort, launched.Item3);
                    var verifier = RemotingUtilities.ActivateRemoteObject<ProxyVerifier>("JobManagementService", null, "127.0.0.1", launched.Item2, false);
                    Assert.True(verifier.Verify(launched.Item1));
                    var host = RemotingUtilities.GetRemoteHost("127.0.0.1", launched.Item2);
                    Assert.Equal(HostType.UserProxy, host.Type);
                    Assert.Equal(process.Id, UserProxyHelper.GetUserProxy("127.0.0.1", launched.Item2).ProcessId);

                    var api = XmlRpcProxyGen.Create<IProxyXmlRpcClient>();
                    api.Url = ProxyXmlRpc.FormatServiceAddress("127.0.0.1", xmlRpcPort, false);
                    Assert.Contains(new VersionInfo().Version.ToString(), api.GetRsmVersion());

                    launcher.ShutdownProxy();
                }
                Assert.True(process.WaitForExit(30000));
                Assert.Equal(0, process.ExitCode);
            }
            finally
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
        }
    }
}
