/*
 * Declares Simple MAPI's MAPISendMail from MAPI32.DLL and the ANSI structures it takes. Sequential
 * layout keeps the fields in the order the native structures expect. The message reaches its
 * originator, recipients and files only through IntPtr fields, so a caller must build those arrays
 * in unmanaged memory before the call.
 */
using System;
using System.Runtime.InteropServices;

namespace NETCommon.Mail
{
    /// <summary>
    /// Simple MAPI (MAPI32.DLL) as SendMail.SendMAPI calls it.
    /// </summary>
    internal static class MAPI
    {
        [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi)]
        public static extern int MAPISendMail(IntPtr lhSession, uint ulUIParam, ref MapiMessage lpMessage, uint flFlags, uint ulReserved);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct MapiMessage
    {
        public uint ulReserved;
        public string lpszSubject;
        public string lpszNoteText;
        public string lpszMessageType;
        public string lpszDateReceived;
        public string lpszConversationID;
        public uint flFlags;
        public IntPtr lpOriginator;
        public uint nRecipCount;
        /// <summary>
        /// Points to nRecipCount MapiRecipient structures laid end to end, so the count and the
        /// array must agree.
        /// </summary>
        public IntPtr lpRecips;
        public uint nFileCount;
        public IntPtr lpFileDesc;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct MapiRecipient
    {
        public uint ulReserved;
        public uint ulRecipClass;
        public string lpszName;
        public string lpszAddress;
        public uint ulEIDSize;
        public IntPtr lpEntryID;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct MapiFileDesc
    {
        public uint ulReserved;
        public uint flFlags;
        public uint nPosition;
        public string lpszPathName;
        public string lpszFileName;
        public IntPtr lpFileType;
    }
}
