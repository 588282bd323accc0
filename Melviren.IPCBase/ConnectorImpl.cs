/*
 * Exposes a native COM connector to managed code. The runtime forwards each Connect call on
 * _ConnectorImplClass to the underlying COM object. ConnectorImpl is the managed subclass, and it
 * registers a creation callback so that constructing it obtains that native object through
 * MiniCom.MelvirenCoCreateInstance.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Melviren.ComponentSystem.Interop;

namespace Melviren.IPCBase
{
    [Guid("a28984e1-c3cd-45f7-91fa-07d53b8ce5e4")]
    public class ConnectorImpl : _ConnectorImplClass
    {
        static ConnectorImpl()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(new ObjectCreationDelegate(ClassFactoryCreateObjectDelegate));
        }

        /// <summary>
        /// The aggregation pointer is not passed on; MiniCom receives IntPtr.Zero in its place.
        /// </summary>
        private static IntPtr ClassFactoryCreateObjectDelegate(IntPtr aggr)
        {
            return MiniCom.MelvirenCoCreateInstance(typeof(ConnectorImpl), IntPtr.Zero);
        }

        public ConnectorImpl()
        {
        }
    }

    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("a28984e1-c3cd-45f7-91fa-07d53b8ce5e4")]
    public class _ConnectorImplClass : IIpcConnectorInterop
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Connect([In, MarshalAs(UnmanagedType.BStr)] string iPort, [In] UInt32 iTimeOut, [Out, MarshalAs(UnmanagedType.Interface)] out IIpcConnectionInterop oConnection);
    }
}
