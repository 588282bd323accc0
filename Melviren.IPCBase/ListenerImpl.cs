/*
 * Wraps the native IPC listener. _ListenerImplClass declares the IIpcListenerInterop methods as
 * calls the runtime forwards to the COM object. ListenerImpl is its managed subclass and registers
 * a creation callback that obtains that object through MiniCom.MelvirenCoCreateInstance. A
 * connection arrives through WaitForConnection, whose out parameter yields the
 * IIpcConnectionInterop used for reading and writing.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Melviren.ComponentSystem.Interop;

namespace Melviren.IPCBase
{
    [Guid("ef274caa-92a1-48d1-8ad5-7013a6fbc73d")]
    public class ListenerImpl : _ListenerImplClass
    {
        static ListenerImpl()
        {
            // The static constructor runs once per type, before the first instance, so each new
            // ListenerImpl takes its native object from this callback.
            ExtensibleClassFactory.RegisterObjectCreationCallback(new ObjectCreationDelegate(ClassFactoryCreateObjectDelegate));
        }

        private static IntPtr ClassFactoryCreateObjectDelegate(IntPtr aggr)
        {
            return MiniCom.MelvirenCoCreateInstance(typeof(ListenerImpl), IntPtr.Zero);
        }

        public ListenerImpl()
        {
        }
    }

    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("ef274caa-92a1-48d1-8ad5-7013a6fbc73d")]
    public class _ListenerImplClass : IIpcListenerInterop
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
    }
}
