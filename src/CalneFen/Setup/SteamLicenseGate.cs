using System;

namespace CalneFen.Setup {
 internal sealed class SteamLicenseRequiredException : InvalidOperationException {
  internal SteamLicenseRequiredException()
   : base("КУПИТЕ ОФИЦИАЛЬНУЮ ЛИЦЕНЗИЮ DELTARUNE В STEAM") { }
 }

 // Soul Chain runs only beside a DELTARUNE install that Steam registers
 // (appmanifest_1671210.acf), as SteamLocator decides.
 internal static class SteamLicenseGate {
  public static void RequireActiveLicense(string gameRoot) {
   if(!SteamLocator.IsRegisteredDeltaruneInstall(gameRoot)) throw new SteamLicenseRequiredException();
  }
 }
}
