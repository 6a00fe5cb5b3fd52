/*
 * Reads and edits the access control list of a file or folder for one account given at
 * construction. Each method fetches the current security object through GetSecurity. AddAccess and
 * RemoveAccess change it and write it back through SetSecurity. FolderSecurity and FileSecurity
 * supply the directory and file versions of these two calls.
 */
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Garrodex.Maxdb.Vss.Standalone
{
    /// <summary>
    /// Checks, grants and removes an account's Windows access rules on a file system object.
    /// </summary>
    internal abstract class FileSystemObjectSecurity<T>(IdentityReference account) where T : FileSystemInfo
    {
        protected abstract FileSystemSecurity GetSecurity(T item);

        protected abstract void SetSecurity(T item, FileSystemSecurity security);

        protected virtual InheritanceFlags Inheritance => InheritanceFlags.None;

        public bool HasAccess(T item, FileSystemRights rights)
        {
            var sid = account.Translate(typeof(SecurityIdentifier));
            // Includes explicit and inherited rules, keyed by SID so that they compare with the
            // translated account. A single Allow rule must hold every requested bit. A request for
            // Read|Write passes with a FullControl rule. It fails with a rule of only Read, even
            // if a second rule grants Write.
            return GetSecurity(item).GetAccessRules(true, true, typeof(SecurityIdentifier))
                .OfType<FileSystemAccessRule>()
                .Any(rule => rule.IdentityReference == sid && rule.AccessControlType == AccessControlType.Allow &&
                             (rule.FileSystemRights & rights) == rights);
        }

        public void AddAccess(T item, FileSystemRights rights)
        {
            var security = GetSecurity(item);
            security.AddAccessRule(new FileSystemAccessRule(account, rights, Inheritance, PropagationFlags.None,
                AccessControlType.Allow));
            SetSecurity(item, security);
        }

        public void RemoveAccess(T item)
        {
            var security = GetSecurity(item);
            security.PurgeAccessRules(account);
            SetSecurity(item, security);
        }
    }

    internal sealed class FolderSecurity(IdentityReference account) : FileSystemObjectSecurity<DirectoryInfo>(account)
    {
        /// <summary>
        /// Rules granted on a folder pass on to its subfolders and files.
        /// </summary>
        protected override InheritanceFlags Inheritance => InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

        protected override FileSystemSecurity GetSecurity(DirectoryInfo item) => item.GetAccessControl();

        protected override void SetSecurity(DirectoryInfo item, FileSystemSecurity security) =>
            item.SetAccessControl((DirectorySecurity)security);
    }

    internal sealed class FileSecurity(IdentityReference account) : FileSystemObjectSecurity<FileInfo>(account)
    {
        protected override FileSystemSecurity GetSecurity(FileInfo item) => item.GetAccessControl();

        protected override void SetSecurity(FileInfo item, FileSystemSecurity security) =>
            item.SetAccessControl((System.Security.AccessControl.FileSecurity)security);
    }
}
