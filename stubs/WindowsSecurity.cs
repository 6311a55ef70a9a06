// Stand-in for Windows' folder permissions and signed-in account, which Mono lacks off Windows.
// A folder's permissions live in the text file <folder>.acl beside it: line 1 the owner's SID,
// line 2 the DACL as SDDL. A folder without that file has what Windows gives a new folder in a
// user's profile: owned by the current account, full control inherited for SYSTEM, Administrators
// and the current account.
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

internal static class Directory
{
    static string AclFile(string path)
    {
        return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + ".acl";
    }

    public static DirectorySecurity GetAccessControl(string path)
    {
        var file = AclFile(path);
        var user = WindowsIdentity.GetCurrent().User.Value;
        // Mono's SDDL reader fails on an owner SID followed by D:, hence owner and DACL apart.
        var lines = File.Exists(file) ? File.ReadAllLines(file)
            : new[] { user, "D:(A;OICIID;FA;;;SY)(A;OICIID;FA;;;BA)(A;OICIID;FA;;;" + user + ")" };
        var acl = new DirectorySecurity();
        acl.SetSecurityDescriptorSddlForm(lines[1], AccessControlSections.Access);
        acl.SetOwner(new SecurityIdentifier(lines[0]));
        // Mono drops the DACL's protected flag while reading SDDL, so it is set again here.
        var flags = new RawSecurityDescriptor(lines[1]).ControlFlags;
        acl.SetAccessRuleProtection((flags & ControlFlags.DiscretionaryAclProtected) != 0, true);
        return acl;
    }

    public static void SetAccessControl(string path, DirectorySecurity acl)
    {
        File.WriteAllLines(AclFile(path), new[] {
            acl.GetOwner(typeof(SecurityIdentifier)).Value,
            acl.GetSecurityDescriptorSddlForm(AccessControlSections.Access) });
    }

    public static IEnumerable<string> EnumerateFileSystemEntries(string path)
    {
        return System.IO.Directory.EnumerateFileSystemEntries(path);
    }
}

namespace System.Security.Principal
{
    internal class WindowsIdentity
    {
        public SecurityIdentifier User { get; private set; }

        public static WindowsIdentity GetCurrent()
        {
            foreach (var line in IO.File.ReadAllLines("/proc/self/status"))
                if (line.StartsWith("Uid:"))
                    return new WindowsIdentity { User = new SecurityIdentifier("S-1-22-1-" + line.Split('\t')[1]) };
            throw new InvalidOperationException();
        }
    }
}
