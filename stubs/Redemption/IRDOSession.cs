// Stand-in for Redemption's IRDOSession interface (COM library Interop.Redemption), moved here from
// 002_PrepareFilesForProcessing/src/Redemption so that the stand-in RDOSession implements it.
namespace Redemption
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The members the callers use, with Redemption's interface GUID and dispatch IDs; bound through
    /// IDispatch by those IDs, since the vtable slots of the members left out are not declared. Not a
    /// COM import here: RDOSession of this stand-in implements it.
    /// </summary>
    [Guid("E54C5168-AA8C-405F-9C14-A4037302BD9D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IRDOSession
    {
        /// <summary>
        /// Omitted optional arguments are passed as missing values.
        /// </summary>
        [DispId(4)]
        void Logon([In, MarshalAs(UnmanagedType.Struct), Optional] object ProfileName, [In, MarshalAs(UnmanagedType.Struct), Optional] object Password, [In, MarshalAs(UnmanagedType.Struct), Optional] object ShowDialog, [In, MarshalAs(UnmanagedType.Struct), Optional] object NewSession, [In, MarshalAs(UnmanagedType.Struct), Optional] object ParentWindowHandle, [In, MarshalAs(UnmanagedType.Struct), Optional] object NoMail);

        [DispId(0x12)]
        void Logoff();

        [DispId(0x60020036)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object GetRDOObjectFromOutlookObject([In, MarshalAs(UnmanagedType.IDispatch)] object OutlookObject, [In, MarshalAs(UnmanagedType.Struct), Optional] object Unwrap);
    }
}
