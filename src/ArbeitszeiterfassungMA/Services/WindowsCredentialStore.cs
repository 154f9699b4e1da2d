/*
 * Saves, loads and deletes one user name and password as a generic Windows credential through the
 * advapi32 Cred functions. The password travels as UTF-16 bytes in the credential blob. Save
 * encodes it into unmanaged memory for CredWrite. Load decodes it from the buffer CredRead
 * returns, then hands that buffer to CredFree. Each instance is bound to the single target name
 * given to its constructor, so Load, Save and Delete all address the same entry.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using ArbeitszeiterfassungMA.Models;

namespace ArbeitszeiterfassungMA.Services
{
    /// <summary>
    /// Keeps one saved login as a generic credential of the Windows Credential Manager under the
    /// target name given to the constructor.
    /// </summary>
    public sealed class WindowsCredentialStore
    {
        private const int CredTypeGeneric = 1;
        /// <summary>
        /// Local-machine persistence keeps the entry across later logons of the same Windows user
        /// on this computer.
        /// </summary>
        private const int CredPersistLocalMachine = 2;
        /// <summary>
        /// This is the last-error value CredDelete reports when nothing exists under the target;
        /// Delete treats it as success.
        /// </summary>
        private const int ErrorNotFound = 1168;
        private readonly string _target;

        public WindowsCredentialStore(string target)
        {
            _target = target;
        }

        /// <summary>
        /// Returns null when nothing is saved under the target name.
        /// </summary>
        public StoredCredentials? Load()
        {
            IntPtr zeiger;
            // Any failure of CredRead, not only a missing entry, yields null.
            if (!CredRead(_target, CredTypeGeneric, 0, out zeiger))
            {
                return null;
            }

            try
            {
                Credential credential = Marshal.PtrToStructure<Credential>(zeiger);
                // The blob size is given in bytes and the text is UTF-16, so the character count
                // is half of it: a 16-byte blob gives 8 characters.
                return new StoredCredentials
                {
                    UserName = credential.UserName ?? string.Empty,
                    Password = credential.CredentialBlobSize > 0 ? Marshal.PtrToStringUni(credential.CredentialBlob, credential.CredentialBlobSize / 2) : string.Empty
                };
            }
            finally
            {
                // The buffer belongs to CredRead and is released only after the struct and both
                // strings have been copied into managed objects.
                CredFree(zeiger);
            }
        }

        public void Save(StoredCredentials credentials)
        {
            byte[] passwort = Encoding.Unicode.GetBytes(credentials.Password ?? string.Empty);
            // At least one byte is allocated, so an empty password still has a valid pointer; the
            // blob size stays 0 in that case.
            IntPtr blob = Marshal.AllocHGlobal(Math.Max(1, passwort.Length));
            try
            {
                Marshal.Copy(passwort, 0, blob, passwort.Length);
                Credential credential = new Credential
                {
                    Type = CredTypeGeneric,
                    TargetName = _target,
                    CredentialBlobSize = passwort.Length,
                    CredentialBlob = blob,
                    Persist = CredPersistLocalMachine,
                    UserName = credentials.UserName ?? string.Empty
                };
                if (!CredWrite(ref credential, 0))
                {
                    // Only a failed write throws, carrying the Windows error code; the finally
                    // block still frees the blob.
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                // The blob is only needed during the CredWrite call, and it is freed whether the
                // write succeeded or threw.
                Marshal.FreeHGlobal(blob);
            }
        }

        /// <summary>
        /// Deleting credentials that were never saved is not an error.
        /// </summary>
        public void Delete()
        {
            if (!CredDelete(_target, CredTypeGeneric, 0) && Marshal.GetLastWin32Error() != ErrorNotFound)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Field order and types follow the native CREDENTIALW structure for marshalling;
        /// reordering or removing fields breaks CredRead and CredWrite.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Credential
        {
            public int Flags;
            public int Type;
            public string TargetName;
            public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public int Persist;
            public int AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite(ref Credential credential, int flags);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDelete(string target, int type, int flags);

        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr buffer);
    }
}
