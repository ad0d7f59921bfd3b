/*
 * Prepares an installation directory for replacement. It stops the installed service and ends
 * desktop clients running from that directory in the caller's session. It then walks the tree and
 * rejects reparse points, and any entry whose owner or write-granting rules name someone other
 * than SYSTEM, Administrators, the current user or TrustedInstaller. Each collected file is opened
 * exclusively to prove nothing still holds it. Every failure is recorded through CiDiagnostics and
 * rethrown.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using GalneZo.Core;

namespace GalneZo.Agent;

public static class UpdatePreparation
{
    /// <summary>
    /// Run by the installer before it replaces the files under root: stops the service, closes the
    /// desktop clients, and checks that no process still holds an installed file.
    /// </summary>
    public static void Run(string root)
    {
        try {
            ServiceIdentity.StopInstalled(root);
            CloseClients(root);
            // TrustedInstaller holds rules on Program Files that its subfolders inherit.
            var trustedInstaller = new SecurityIdentifier(
                "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");
            // Files checks the access rules of every entry during the walk, so storage problems
            // surface before any lock test.
            foreach (var file in Files(root, trustedInstaller)) {
                try {
                    // An exclusive open throws IOException while another handle is open; other
                    // exceptions, such as denied access, propagate unchanged.
                    File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
                } catch (IOException) {
                    throw new ClientFailure("update_files_busy");
                }
            }
        } catch (Exception failure) {
            CiDiagnostics.Record("prepare_update", failure);
            throw;
        }
    }

    /// <summary>
    /// Accepts only an own-process service type, a non-zero pid and a state from 4 through 7; state
    /// 1, for example, fails.
    /// </summary>
    public static bool CanCaptureServiceProcess(uint type, uint state, uint pid)
    {
        const uint OwnProcess = 0x10;
        return type == OwnProcess && pid != 0 &&
            state is >= 4 and <= 7; // Running..Paused.
    }
    /// <summary>
    /// Both paths must be fully qualified; after normalization, root "C:\App\" matches
    /// "C:\app\.\galnezo_windows.exe" regardless of case.
    /// </summary>
    public static bool IsInstalledClient(string executable, string root) => Path.IsPathFullyQualified(executable) &&
        Path.IsPathFullyQualified(root) && string.Equals(Path.GetFullPath(executable),
        Path.Combine(Path.GetFullPath(root), "galnezo_windows.exe"), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Walks depth-first with an explicit stack. Directories are checked and pushed but not
    /// returned, and files whose names start with "unins" are checked but not returned.
    /// </summary>
    private static List<string> Files(
        string root, SecurityIdentifier osInstaller)
    {
        var found = new List<string>();
        var directories = new Stack<string>([root]);
        while (directories.TryPop(out var directory)) {
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory)) {
                // Once more than 20000 files are collected, the next entry aborts.
                if (found.Count > 20000) throw new ClientFailure("invalid_installation");
                var attributes = File.GetAttributes(entry);
                // Any reparse point, such as a junction or symbolic link, aborts the walk instead
                // of being followed.
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new ClientFailure("unsafe_storage");
                if ((attributes & FileAttributes.Directory) != 0) {
                    VerifyAcl(new DirectoryInfo(entry), osInstaller);
                    directories.Push(entry);
                    continue;
                }
                VerifyAcl(new FileInfo(entry), osInstaller);
                if (!Path.GetFileName(entry).StartsWith(
                    "unins", StringComparison.OrdinalIgnoreCase))
                    found.Add(entry);
            }
        }
        return found;
    }

    /// <summary>
    /// Fails unless the owner is trusted and every Allow rule that grants any right in Write names
    /// a trusted SID. This covers inherited and explicit rules that apply to this object itself;
    /// Deny and inherit-only rules are ignored.
    /// </summary>
    private static void VerifyAcl(FileSystemInfo info, SecurityIdentifier osInstaller)
    {
        const FileSystemRights Write =
            FileSystemRights.CreateFiles | FileSystemRights.AppendData |
            FileSystemRights.WriteExtendedAttributes |
            FileSystemRights.DeleteSubdirectoriesAndFiles |
            FileSystemRights.WriteAttributes | FileSystemRights.Delete |
            FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
        FileSystemSecurity security = info is DirectoryInfo directory ?
            directory.GetAccessControl() : ((FileInfo)info).GetAccessControl();
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        using var identity = WindowsIdentity.GetCurrent();
        bool Trusted(IdentityReference? sid) => sid?.Equals(system) == true ||
            sid?.Equals(admins) == true || sid?.Equals(identity.User) == true ||
            sid?.Equals(osInstaller) == true;
        if (!Trusted(security.GetOwner(typeof(SecurityIdentifier))))
            throw new ClientFailure("unsafe_storage");
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true,
            typeof(SecurityIdentifier))) {
            if (rule.AccessControlType == AccessControlType.Allow &&
                (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0 &&
                (rule.FileSystemRights & Write) != 0 &&
                !Trusted(rule.IdentityReference))
                throw new ClientFailure("unsafe_storage");
        }
    }

    /// <summary>
    /// Tries a graceful close and waits 1 s, then kills and waits up to 5 s; a client that still
    /// runs or cannot be inspected fails the update as busy.
    /// </summary>
    private static void CloseClients(string root)
    {
        using var own = Process.GetCurrentProcess();
        foreach (var process in Process.GetProcessesByName("galnezo_windows")) {
            using (process) {
                try {
                    // Skips clients in other sessions; the next check skips any process whose
                    // executable is not this root's client.
                    if (process.HasExited || process.SessionId != own.SessionId) continue;
                    // Reading SafeHandle opens the process handle now, so a process that cannot be
                    // opened raises Win32Exception here.
                    _ = process.SafeHandle;
                    if (!IsInstalledClient(process.MainModule?.FileName ?? "", root)) continue;
                    process.CloseMainWindow();
                    if (!process.WaitForExit(1000)) {
                        process.Kill();
                        if (!process.WaitForExit(5000))
                            throw new ClientFailure("update_files_busy");
                    }
                } catch (InvalidOperationException) when (process.HasExited) {
                } catch (Win32Exception) {
                    throw new ClientFailure("update_files_busy");
                }
            }
        }
    }
}
