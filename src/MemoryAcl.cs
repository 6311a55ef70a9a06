/*
 * Restricts a directory named by an environment variable to the current user, LocalSystem and
 * Administrators, then prints a success marker. Main rejects a missing folder, a reparse point or
 * a disallowed owner. It then either blocks inheritance or, for an empty folder, replaces the
 * whole ACL. A final re-read must pass IsPrivate, and any exception prints the failure marker and
 * returns 1.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

internal class MemoryAcl
{
    static bool HasPrivateAccess(DirectorySecurity acl, string[] allowed)
    {
        // Deny rules are ignored here; only Allow rules, inherited ones included, must name an
        // allowed SID.
        if (Array.IndexOf(allowed, acl.GetOwner(typeof(SecurityIdentifier)).Value) < 0) return false;
        foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType == AccessControlType.Allow
                && Array.IndexOf(allowed, rule.IdentityReference.Value) < 0)
                return false;
        }
        return true;
    }

    static bool IsPrivate(DirectorySecurity acl, string[] allowed)
    {
        return acl.AreAccessRulesProtected && HasPrivateAccess(acl, allowed);
    }

    static int Main()
    {
        try
        {
            var root = Environment.GetEnvironmentVariable("SELVENOR_MEMORY_ACL_ROOT");
            var folder = new DirectoryInfo(root);
            if (!folder.Exists || (folder.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException();
            var user = WindowsIdentity.GetCurrent().User;
            var allowed = new[] { user.Value, "S-1-5-18", "S-1-5-32-544" };
            var actual = Directory.GetAccessControl(root);
            if (Array.IndexOf(allowed, actual.GetOwner(typeof(SecurityIdentifier)).Value) < 0)
                throw new InvalidOperationException();
            // Unprotected but already limited to allowed SIDs: only block inheritance. Not
            // private: rebuild. Already private: nothing changes.
            if (!actual.AreAccessRulesProtected && HasPrivateAccess(actual, allowed))
            {
                // True keeps inherited rules as explicit copies, which were just shown to name
                // only allowed SIDs.
                actual.SetAccessRuleProtection(true, true);
                Directory.SetAccessControl(root, actual);
            }
            else if (!IsPrivate(actual, allowed))
            {
                using (var entries = Directory.EnumerateFileSystemEntries(root).GetEnumerator())
                {
                    // Any existing entry aborts, so the ACL is rebuilt only on an empty folder.
                    if (entries.MoveNext()) throw new InvalidOperationException();
                }
                var acl = new DirectorySecurity();
                acl.SetOwner(user);
                // False discards inherited rules; the added rules inherit to subfolders and files.
                acl.SetAccessRuleProtection(true, false);
                foreach (var sid in allowed)
                    acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),
                        FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow));
                Directory.SetAccessControl(root, acl);
            }
            // Reads the ACL back from disk so the write itself is verified.
            if (!IsPrivate(Directory.GetAccessControl(root), allowed)) throw new InvalidOperationException();
            Console.Out.Write("{\"private\":true}");
            return 0;
        }
        catch
        {
            Console.Error.Write("MEMORY_ACL_UNVERIFIED");
            return 1;
        }
    }
}
