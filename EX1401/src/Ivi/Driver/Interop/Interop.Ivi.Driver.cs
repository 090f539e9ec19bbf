/*
 * Declares COM interfaces that the digitizer interop builds on: an empty base driver interface,
 * and a utility interface whose ErrorQuery fills an error code and message by reference.
 */
using System.Runtime.InteropServices;
#pragma warning disable 1591

namespace Ivi.Driver.Interop
{
    [TypeIdentifier(), Guid("47ED5184-A398-11D4-BA58-000064657374"), ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IIviDriver
    {
    }

    [TypeIdentifier(), Guid("47ED5189-A398-11D4-BA58-000064657374"), ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IIviDriverUtility
    {
        void ErrorQuery([In, Out] ref int ErrorCode, [In, Out, MarshalAs(UnmanagedType.BStr)] ref string ErrorMessage);
    }
}
