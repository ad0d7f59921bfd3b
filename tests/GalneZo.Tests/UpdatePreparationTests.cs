/*
 * Checks two UpdatePreparation tests: whether a service's type, state and process id allow its
 * process to be captured, and whether a path is the client executable directly inside the install
 * root.
 */
using GalneZo.Agent;

namespace GalneZo.Tests;

public class UpdatePreparationTests
{
    [Fact]
    public void CapturesOnlyARunningOwnProcessService()
    {
        // Only type 0x10 with state 4 and a nonzero process id passes; changing the type, moving
        // the state up or down, or using pid 0 refuses.
        Assert.True(UpdatePreparation.CanCaptureServiceProcess(0x10, 4, 1234));
        Assert.False(UpdatePreparation.CanCaptureServiceProcess(0x20, 4, 1234));
        Assert.False(UpdatePreparation.CanCaptureServiceProcess(0x10, 4, 0));
        Assert.False(UpdatePreparation.CanCaptureServiceProcess(0x10, 3, 1234));
        Assert.False(UpdatePreparation.CanCaptureServiceProcess(0x10, 8, 1234));
    }

    [Fact]
    public void InstalledClientIsTheClientInTheRoot()
    {
        var root = Path.Combine(Path.GetTempPath(), "GalneZo");
        // The file name matches regardless of case. A subfolder is refused, and so is a relative
        // root even with the file directly in it.
        Assert.True(UpdatePreparation.IsInstalledClient(Path.Combine(root, "GALNEZO_WINDOWS.EXE"), root));
        Assert.False(UpdatePreparation.IsInstalledClient(Path.Combine(root, "other", "galnezo_windows.exe"), root));
        Assert.False(UpdatePreparation.IsInstalledClient(Path.Combine("GalneZo", "galnezo_windows.exe"), "GalneZo"));
    }
}
