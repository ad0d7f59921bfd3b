using GalneZo.Core;

namespace GalneZo.Agent;

public static class Installation
{
    /// <summary>
    /// The agent runs only from %ProgramFiles%\GalneZo; the service also requires its registration
    /// to point at this folder.
    /// </summary>
    public static void VerifyRoot(bool service)
    {
        var expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "GalneZo");
        if (!string.Equals(Path.TrimEndingDirectorySeparator(ProtectedStore.Root), expected, StringComparison.OrdinalIgnoreCase)
            || service && !ServiceIdentity.VerifyInstalled(ProtectedStore.Root))
            throw new ClientFailure("invalid_installation");
    }
}
