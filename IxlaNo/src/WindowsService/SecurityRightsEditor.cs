/*
 * Grants a named privilege or account right to a Windows account on the local or a remote machine
 * through the LSA policy API. SetRight first resolves the account name to a SID with
 * LookupAccountName. It then opens the policy object, adds the right with LsaAddAccountRights and
 * closes the policy handle. Native results are reduced to a Win32 error code, and the method
 * returns true only when that code is zero. The SID buffer is unmanaged memory owned by SetRight
 * and is released in its finally block.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace IxlaNo.WindowsService
{
    // see http://www.pinvoke.net/default.aspx/advapi32/LsaAddAccountRights.html
    internal sealed class SecurityRightsEditor
    {
        public bool SetRight(string machineAddress, string accountName, string privilegeName)
        {
            long winErrorCode = 0;

            var bufLength = 0;
            var cbdomainLength = 0;
            var sidUse = 0;
            var pSid = IntPtr.Zero;

            var domainName = new StringBuilder();

            // The first call passes a null SID and zero sizes only to learn the buffer sizes. It
            // fails, but it fills bufLength with the SID size and cbdomainLength with the domain
            // name length that the allocations below use.
            LookupAccountName(machineAddress, accountName, pSid, ref bufLength, domainName, ref cbdomainLength, ref sidUse);

            try
            {
                //Initialize an empty unicode-string.
                domainName = new StringBuilder(cbdomainLength);
                pSid = Marshal.AllocHGlobal(bufLength);

                // If the second lookup also fails, the method returns whether GetLastError reports
                // zero and never opens the policy; the finally block still frees pSid.
                if (!LookupAccountName(machineAddress, accountName, pSid, ref bufLength, domainName, ref cbdomainLength, ref sidUse))
                {
                    winErrorCode = GetLastError();
                    return winErrorCode == 0;
                }

                var systemName = new LSA_UNICODE_STRING();

                //Initialize the system name only if a machine address is given.
                if (!string.IsNullOrWhiteSpace(machineAddress))
                {
                    // A blank address leaves systemName as a zeroed struct with a null buffer
                    // instead of calling InitLsaString, which would throw on such input.
                    systemName = this.InitLsaString(machineAddress);
                }

                //Set desired access to the Policy Object.
                uint Access = (uint)(LSA_AccessPolicy.POLICY_AUDIT_LOG_ADMIN | LSA_AccessPolicy.POLICY_CREATE_ACCOUNT | LSA_AccessPolicy.POLICY_CREATE_PRIVILEGE | LSA_AccessPolicy.POLICY_CREATE_SECRET | LSA_AccessPolicy.POLICY_GET_PRIVATE_INFORMATION | LSA_AccessPolicy.POLICY_LOOKUP_NAMES | LSA_AccessPolicy.POLICY_NOTIFICATION | LSA_AccessPolicy.POLICY_SERVER_ADMIN | LSA_AccessPolicy.POLICY_SET_AUDIT_REQUIREMENTS | LSA_AccessPolicy.POLICY_SET_DEFAULT_QUOTA_LIMITS | LSA_AccessPolicy.POLICY_TRUST_ADMIN | LSA_AccessPolicy.POLICY_VIEW_AUDIT_INFORMATION | LSA_AccessPolicy.POLICY_VIEW_LOCAL_INFORMATION);

                //Initialize an empty LSA_OBJECT_ATTRIBUTES structure.
                var objectAttributes = new LSA_OBJECT_ATTRIBUTES();
                objectAttributes.Length = 0;
                objectAttributes.RootDirectory = IntPtr.Zero;
                objectAttributes.Attributes = 0;
                objectAttributes.SecurityDescriptor = IntPtr.Zero;
                objectAttributes.SecurityQualityOfService = IntPtr.Zero;

                //Get a handle to the policy object.
                IntPtr PolicyHandle;
                // Access combines all thirteen LSA_AccessPolicy flags, giving 0x1FFF, which fits
                // in an int. LsaOpenPolicy returns an NTSTATUS, so its result is converted to a
                // Win32 code before the comparison with zero.
                winErrorCode = LsaNtStatusToWinError(LsaOpenPolicy(ref systemName, ref objectAttributes, unchecked((int)Access), out PolicyHandle));

                if (winErrorCode == 0)
                {
                    //The Lsa* methods return an NTSTATUS, not a Win32 error code.
                    LSA_UNICODE_STRING[] userRightArray = new LSA_UNICODE_STRING[1];

                    userRightArray[0] = new LSA_UNICODE_STRING();
                    userRightArray[0].Buffer = Marshal.StringToHGlobalUni(privilegeName);
                    // Length counts bytes without the terminator and MaximumLength includes it, so
                    // a 10-character name gives 20 and 22.
                    userRightArray[0].Length = (UInt16)(privilegeName.Length * UnicodeEncoding.CharSize);
                    userRightArray[0].MaximumLength = (UInt16)((privilegeName.Length + 1) * UnicodeEncoding.CharSize);

                    // One right is passed, matching the single-element array, and its status is
                    // converted to a Win32 code in the same way as the open call.
                    winErrorCode = LsaNtStatusToWinError(LsaAddAccountRights(PolicyHandle, pSid, userRightArray, 1));

                    // Closed only on the path where the open succeeded, because PolicyHandle is
                    // not valid otherwise.
                    LsaClose(PolicyHandle);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(pSid);
            }

            return winErrorCode == 0;
        }

        //Initializes the LSA_UNICODE_STRING to hold the given string.
        private LSA_UNICODE_STRING InitLsaString(string str)
        {
            // The 32766 limit keeps the byte lengths within UInt16. 32766 characters give a Length
            // of 65532 and a MaximumLength of 65534, while 32767 characters would push
            // MaximumLength to 65536.
            if (string.IsNullOrWhiteSpace(str))
            {
                throw new ArgumentException("Input string cannot be null or whitespace.");
            }
            else if (str.Length > 32766)
            {
                throw new ArgumentException("Input string is too long.  The maximum length is 32KB.");
            }

            LSA_UNICODE_STRING ustr = new LSA_UNICODE_STRING();
            ustr.Buffer = Marshal.StringToBSTR(str);
            ustr.Length = (UInt16)(str.Length * UnicodeEncoding.CharSize);
            ustr.MaximumLength = (UInt16)(ustr.Length + UnicodeEncoding.CharSize);
            return ustr;
        }

        //http://msdn.microsoft.com/en-us/library/windows/desktop/ms721916.aspx
        private struct LSA_OBJECT_ATTRIBUTES
        {
            /// <summary>
            /// Field order follows the native LSA_OBJECT_ATTRIBUTES layout; SetRight leaves every
            /// member zero or null.
            /// </summary>
            public int Length;
            public IntPtr RootDirectory;
            public LSA_UNICODE_STRING ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        //http://msdn.microsoft.com/en-us/library/windows/desktop/aa378862.aspx
        private struct LSA_UNICODE_STRING
        {
            /// <summary>
            /// Both lengths are in bytes, not characters.
            /// </summary>
            public UInt16 Length;
            public UInt16 MaximumLength;
            public IntPtr Buffer;
        }

        //http://msdn.microsoft.com/en-us/library/windows/desktop/ms721916.aspx
        private enum LSA_AccessPolicy : long
        {
            /// <summary>
            /// These flags are combined with OR to form the desired access passed to LsaOpenPolicy.
            /// </summary>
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
        /// PreserveSig keeps the NTSTATUS as the return value, so SetRight can convert it with
        /// LsaNtStatusToWinError.
        /// </summary>
        [DllImport("advapi32.dll", PreserveSig = true)]
        private static extern uint LsaOpenPolicy(
            ref LSA_UNICODE_STRING SystemName,
            ref LSA_OBJECT_ATTRIBUTES ObjectAttributes,
            int DesiredAccess,
            out IntPtr PolicyHandle
        );

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaAddAccountRights(
            IntPtr PolicyHandle,
            IntPtr AccountSid,
            LSA_UNICODE_STRING[] UserRights,
            uint CountOfRights);

        //http://msdn.microsoft.com/en-us/library/windows/desktop/aa379601.aspx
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

        [DllImport("advapi32.dll")]
        private static extern bool IsValidSid(IntPtr pSid);

        //http://msdn.microsoft.com/en-us/library/windows/desktop/ms721790.aspx
        [DllImport("advapi32.dll")]
        private static extern uint LsaClose(IntPtr ObjectHandle);

        [DllImport("kernel32.dll")]
        private static extern int GetLastError();

        //http://msdn.microsoft.com/en-us/library/windows/desktop/ms721936.aspx
        [DllImport("advapi32.dll")]
        private static extern uint LsaNtStatusToWinError(uint status);
    }
}
