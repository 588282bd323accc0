/*
 * Wraps a native COM object that plays both roles of the IPC link. _SameProcessServerClass
 * implements IIpcListenerInterop and IIpcConnectorInterop, so one instance can bind and wait on a
 * port and can also connect to one. SameProcessServer registers a creation callback that obtains
 * the native object through MiniCom.MelvirenCoCreateInstance, and the runtime forwards every
 * extern method to that object.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Melviren.ComponentSystem.Interop;

namespace Melviren.IPCBase
{
    [Guid("83ae8c72-8c89-47d9-adb2-d857fc499828")]
    public class SameProcessServer : _SameProcessServerClass
    {
        static SameProcessServer()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(new ObjectCreationDelegate(ClassFactoryCreateObjectDelegate));
        }

        private static IntPtr ClassFactoryCreateObjectDelegate(IntPtr aggr)
        {
            // The aggr argument is dropped, and IntPtr.Zero goes to MiniCom in its place.
            return MiniCom.MelvirenCoCreateInstance(typeof(SameProcessServer), IntPtr.Zero);
        }

        public SameProcessServer()
        {
        }
    }

    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("83ae8c72-8c89-47d9-adb2-d857fc499828")]
    public class _SameProcessServerClass : IIpcListenerInterop, IIpcConnectorInterop
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void GetIpcPort([Out, MarshalAs(UnmanagedType.BStr)] out string oPort);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Bind();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void SetIpcPort([In, MarshalAs(UnmanagedType.BStr)] string iPort);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void WaitForConnection([In] UInt32 iTimeOut, [Out, MarshalAs(UnmanagedType.Interface)] out IIpcConnectionInterop oConnection);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void CloseListeningPort();

        /// <summary>
        /// Connect here and WaitForConnection above each hand back an IIpcConnectionInterop through
        /// an out parameter.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Connect([In, MarshalAs(UnmanagedType.BStr)] string iPort, [In] UInt32 iTimeOut, [Out, MarshalAs(UnmanagedType.Interface)] out IIpcConnectionInterop oConnection);
    }
}
