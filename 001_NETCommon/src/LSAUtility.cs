/*
 * Grants one account right or privilege to a Windows account through the Local Security Authority.
 * SetRight resolves the account name to a SID with two LookupAccountName calls: the first asks for
 * buffer sizes and the second fills the buffers. It then opens the local policy object and passes
 * the right as a one-element LSA_UNICODE_STRING array to LsaAddAccountRights. NTSTATUS results are
 * turned into Win32 error codes by LsaNtStatusToWinError. The method returns that code, 0 on
 * success, together with a message.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace NETCommon
{
    public class LSAUtility
    {
        /// <summary>
        /// Passed to LsaOpenPolicy with every member zeroed. Sequential layout keeps the field
        /// order the native function reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public LSA_UNICODE_STRING ObjectName;
            public int Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        //The LSA_UNICODE_STRING data type is used by various LSA functions to specify a Unicode string
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct LSA_UNICODE_STRING
        {
            /// <summary>
            /// Length is in bytes and does not count the terminating null. MaximumLength is in
            /// bytes and leaves room for it.
            /// </summary>
            public UInt16 Length;
            public UInt16 MaximumLength;
            public IntPtr Buffer;
        }

        /// <summary>
        /// Access-mask bits for LsaOpenPolicy. SetRight ORs every member into a single mask.
        /// </summary>
        private enum LSA_AccessPolicy : long
        {
            POLICY_VIEW_LOCAL_INFORMATION = 0x00000001L,
            POLICY_VIEW_AUDIT_INFORMATION = 0x00000002L,
            POLICY_GET_PRIVATE_INFORMATION = 0x00000004L,
            POLICY_TRUST_ADMIN = 0x00000008L,
            POLICY_CREATE_ACCOUNT = 0x00000010L,
            POLICY_CREATE_SECRET = 0x00000020L,
            POLICY_CREATE_PRIVILEGE = 0x00000040L,
            POLICY_SET_DEFAULT_QUOTA_LIMITS = 0x00000080L,
            POLICY_SET_AUDIT_REQUIREMENTS = 0x00000100L,
            POLICY_AUDIT_LOG_ADMIN = 0x00000200L,
            POLICY_SERVER_ADMIN = 0x00000400L,
            POLICY_LOOKUP_NAMES = 0x00000800L,
            POLICY_NOTIFICATION = 0x00001000L
        }

        /// <summary>
        /// Returns an NTSTATUS rather than a Win32 error, so SetRight passes each result through
        /// LsaNtStatusToWinError.
        /// </summary>
        [DllImport("advapi32.dll", PreserveSig = true)]
        private static extern int LsaOpenPolicy(
                        ref LSA_UNICODE_STRING SystemName,
                        ref LSA_OBJECT_ATTRIBUTES ObjectAttributes,
                        int DesiredAccess,
                        out IntPtr PolicyHandle
                    );

        /// <summary>
        /// SetRight calls this twice. The first call passes a zero psid and zero sizes; it fails
        /// but writes the required SID and domain sizes into cbsid and cbdomainLength.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool LookupAccountName(
                        string lpSystemName,
                        string lpAccountName,
                        IntPtr psid,
                        ref int cbsid,
                        StringBuilder domainName,
                        ref int cbdomainLength,
                        ref int use
                    );

        /// <summary>
        /// CountOfRights must equal the number of elements in UserRights. SetRight sends one.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, PreserveSig = true)]
        private static extern int LsaAddAccountRights(
                        IntPtr PolicyHandle,
                        IntPtr AccountSid,
                        LSA_UNICODE_STRING[] UserRights,
                        int CountOfRights
                    );

        [DllImport("advapi32.dll")]
        private static extern bool IsValidSid(
                        IntPtr pSid
                    );

        [DllImport("advapi32")]
        public static extern void FreeSid(IntPtr pSid);

        // The LsaClose function closes a handle to a Policy object.
        [DllImport("advapi32.dll")]
        private static extern int LsaClose(IntPtr ObjectHandle);

        // The LsaNtStatusToWinError function converts an NTSTATUS code returned by an LSA function to an system error code.
        [DllImport("advapi32.dll")]
        private static extern int LsaNtStatusToWinError(int status);

        [DllImport("kernel32.dll")]
        private static extern int GetLastError();

        // Adds the privilege to the account
        public static int SetRight(String accountName, String privilegeName, out String errorMessage)
        {
            // Receives the account type from LookupAccountName and is not read afterwards.
            int err = 0;
            int cbdomain = 0;
            int psid_length = 0;
            IntPtr psid = IntPtr.Zero;
            int error = 0;
            StringBuilder domainName = null;

            // An out parameter must be set on every path, so this is done first. It stays empty
            // when the right is added.
            errorMessage = "";

            // Look up the accountName
            LookupAccountName(null, accountName, psid, ref psid_length, domainName, ref cbdomain, ref err);

            // Create the buffer for the domain name.
            domainName = new StringBuilder(cbdomain);

            // Allocate the memory for the SID.
            psid = Marshal.AllocHGlobal(psid_length);

            // Retrieve the SID and domain name for specified account.
            if (!LookupAccountName(null, accountName, psid, ref psid_length, domainName, ref cbdomain, ref err))
            {
                // GetLastWin32Error reads the code saved because the import sets SetLastError =
                // true.
                error = Marshal.GetLastWin32Error();
                errorMessage = "An error occurred while Looking up the Account Name, Error Code: " + error;
                return error;
            }

            // The thirteen flags cover bits 0 through 12, so the mask is 0x1FFF.
            uint POLICY_ALL_ACCESS = (uint)(LSA_AccessPolicy.POLICY_LOOKUP_NAMES | LSA_AccessPolicy.POLICY_NOTIFICATION | LSA_AccessPolicy.POLICY_SERVER_ADMIN
                | LSA_AccessPolicy.POLICY_AUDIT_LOG_ADMIN | LSA_AccessPolicy.POLICY_SET_AUDIT_REQUIREMENTS | LSA_AccessPolicy.POLICY_SET_DEFAULT_QUOTA_LIMITS
                | LSA_AccessPolicy.POLICY_CREATE_PRIVILEGE | LSA_AccessPolicy.POLICY_CREATE_SECRET | LSA_AccessPolicy.POLICY_CREATE_ACCOUNT
                | LSA_AccessPolicy.POLICY_TRUST_ADMIN | LSA_AccessPolicy.POLICY_GET_PRIVATE_INFORMATION | LSA_AccessPolicy.POLICY_VIEW_AUDIT_INFORMATION
                | LSA_AccessPolicy.POLICY_VIEW_LOCAL_INFORMATION);

            int resultPolicy;
            IntPtr PolicyHandle = IntPtr.Zero;
            LSA_UNICODE_STRING SystemName = new LSA_UNICODE_STRING();
            // Left zeroed, because LsaOpenPolicy expects its object-attributes members to be zero.
            LSA_OBJECT_ATTRIBUTES LSAObjectAttributes = new LSA_OBJECT_ATTRIBUTES();

            resultPolicy = LsaOpenPolicy(ref SystemName, ref LSAObjectAttributes, (int)POLICY_ALL_ACCESS, out PolicyHandle);

            // A nonzero value is returned to the caller. Only the SID buffer exists at this point,
            // so it is the only thing freed.
            if ((error = LsaNtStatusToWinError(resultPolicy)) != 0)
            {
                errorMessage = "An error occurred while opening the policy, Error Code: " + error;
                Marshal.FreeHGlobal(psid);
                return error;
            }

            // Create an array of rights to be added
            LSA_UNICODE_STRING[] userRights = new LSA_UNICODE_STRING[1];
            userRights[0] = new LSA_UNICODE_STRING();
            userRights[0].Buffer = Marshal.StringToHGlobalUni(privilegeName);
            // The UInt16 casts limit the name to 32767 characters. A 10-character name gives
            // Length 20 and MaximumLength 22.
            userRights[0].Length = (UInt16)(privilegeName.Length * UnicodeEncoding.CharSize);
            userRights[0].MaximumLength = (UInt16)((privilegeName.Length + 1) * UnicodeEncoding.CharSize);

            // Add the right to the account
            resultPolicy = LsaAddAccountRights(PolicyHandle, psid, userRights, 1);

            // The error is recorded but the method does not return early, so the cleanup below
            // still runs.
            if ((error = LsaNtStatusToWinError(resultPolicy)) != 0)
            {
                errorMessage = "An error occurred while adding the account right, Error Code: " + error;
            }

            // The string buffer, the policy handle and the SID are released only after
            // LsaAddAccountRights has returned.
            Marshal.FreeHGlobal(userRights[0].Buffer);
            LsaClose(PolicyHandle);
            Marshal.FreeHGlobal(psid);

            // 0 when the right was added, otherwise the Win32 code from the failing step.
            return error;
        }

    }
}
