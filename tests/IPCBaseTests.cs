using System;
using System.Runtime.InteropServices;
using Melviren.IPCBase;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    public class IPCBaseTests
    {
        // No COM here: creating a wrapper runs its registered creation callback, which asks the
        // framework for the native class under the wrapper's CLSID; the stand-in has none.
        [Fact]
        public void WrappersCreateThroughFrameworkUnderTheirComClassId()
        {
            var cases = new (Func<object> create, Type comClass)[] {
                (() => new ConnectorImpl(), typeof(_ConnectorImplClass)),
                (() => new ListenerImpl(), typeof(_ListenerImplClass)),
                (() => new SameProcessServer(), typeof(_SameProcessServerClass)) };
            foreach (var c in cases)
            {
                var e = Assert.Throws<COMException>(c.create);
                Assert.Equal(unchecked((int)0x80040154), e.ErrorCode);
                Assert.Contains(c.comClass.GUID.ToString(), e.Message);
            }
        }
    }
}
