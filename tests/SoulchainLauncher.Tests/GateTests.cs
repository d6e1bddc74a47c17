/*
 * Checks that the licence gate throws SteamLicenseRequiredException for a new, empty temporary
 * folder that Steam has not registered as a game root.
 */
using System;
using System.IO;
using CalneFen.Setup;
using Xunit;

public class SteamLicenseGateTests
{
    [Fact]
    public void RefusesAGameRootThatSteamDoesNotRegister()
    {
        string root = Path.Combine(Path.GetTempPath(), "soulchain-gate-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Assert.Throws<SteamLicenseRequiredException>(() => SteamLicenseGate.RequireActiveLicense(root));
    }
}
