// PLAIN stand-in for the maker's Melviren.ComponentSystem library (COM interop of its framework),
// which no registry serves. It holds only what Melviren.IPCBase calls: MiniCom.MelvirenCoCreateInstance.
// The real one creates the framework's native COM objects; there is no COM and no native IPC class
// here, so creation fails the way COM does for a class that is not registered.
using System;
using System.Runtime.InteropServices;

namespace Melviren.ComponentSystem.Interop
{
    public static class MiniCom
    {
        private const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);

        /// <summary>Creates the native COM object whose CLSID is the Guid of <paramref name="type"/>.</summary>
        public static IntPtr MelvirenCoCreateInstance(Type type, IntPtr outer)
        {
            throw new COMException("Class not registered: " + type.FullName + " {" + type.GUID + "} (no COM here)", REGDB_E_CLASSNOTREG);
        }
    }
}
