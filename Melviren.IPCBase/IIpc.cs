/*
 * Declares the COM contracts for IPC. A listener binds a port and waits for a connection, and a
 * connector connects to a port. Both hand back an IIpcConnectionInterop that exchanges tagged
 * strings. The enums and structs beside them carry message, data and socket settings as fixed
 * numeric values.
 */
using System;
using System.Runtime.InteropServices;

namespace Melviren.IPCBase
{
    /// <summary>
    /// These interfaces derive from IUnknown, so the order of their methods is the native vtable
    /// order; reordering or inserting members breaks calls.
    /// </summary>
    [ComImport]
    [Guid("5ebe97a7-c16f-4717-b9a6-e0148cf31b4e")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IIpcListenerInterop
    {
        void GetIpcPort([Out, MarshalAs(UnmanagedType.BStr)] out string oPort);
        void Bind();
        void SetIpcPort([In, MarshalAs(UnmanagedType.BStr)] string iPort);
        /// <summary>
        /// The timeout is unsigned here, while ReadStringTO takes a signed Int32.
        /// </summary>
        void WaitForConnection([In] UInt32 iTimeOut, [Out, MarshalAs(UnmanagedType.Interface)] out IIpcConnectionInterop oConnection);
        void CloseListeningPort();
    }

    [ComImport]
    [Guid("7ee4157d-cd63-470f-afdf-1045d048ebed")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IIpcConnectorInterop
    {
        void Connect([In, MarshalAs(UnmanagedType.BStr)] string iPort, [In] UInt32 iTimeOut, [Out, MarshalAs(UnmanagedType.Interface)] out IIpcConnectionInterop oConnection);
    }

    /// <summary>
    /// Explicit values fix each member's number across the boundary, so renumbering changes what
    /// the other side reads.
    /// </summary>
    public enum IpcMessageType
    {
        IPCCueMessage = 0,
        IPCGenMessage = 1,
        IPCExitMessage = 2,
        IPCMessageNone = 3
    }

    public enum IpcDataTypes
    {
        IPCChar = 0,
        IPCShort = 1,
        IPCInt = 2,
        IPCLong = 3,
        IPCFloat = 4,
        IPCDouble = 5,
        IPCString = 6,
        IPCWString = 7,
        IPCUTF8 = 8
    }

    public struct IpcHeader
    {
        public IpcMessageType _type;
        /// <summary>
        /// UIntPtr makes this field pointer-sized, so its width follows the process bitness.
        /// </summary>
        public UIntPtr _nbytes;
        public char[] _tag;
    }

    [ComImport]
    [Guid("3aed9373-684f-49b7-8fdf-fa45bbab0ffe")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IIpcConnectionInterop
    {
        void SendString([In, MarshalAs(UnmanagedType.BStr)] string iTag, [In, MarshalAs(UnmanagedType.BStr)] string iStr);
        void ReadString([Out, MarshalAs(UnmanagedType.BStr)] out string oTag, [Out, MarshalAs(UnmanagedType.BStr)] out string oStr);
        void ReadStringTO([Out, MarshalAs(UnmanagedType.BStr)] out string oTag, [Out, MarshalAs(UnmanagedType.BStr)] out string oStr, [In] Int32 iTimeOut);
        void IsOpen(out sbyte oOpen);
        void Close();
    }

    public enum IpcSocketConfigValues
    {
        IPCAsync = 0,
        IPCBlocking = 1
    }

    public struct IpcSocketConfig
    {
        public UInt32 _socket;
        public IpcSocketConfigValues _configAs;
    }
}
