/*
 * Returns a verified local copy of a release component, keyed by its SHA-256, and calls the
 * caller's download delegate only when no valid copy is cached. A named mutex per hash serialises
 * installs that want the same component. Both the cached file and a fresh download must match the
 * exact size and hash before use.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace CalneFen.Setup {
 internal static class ComponentCache {
  internal static string Get(ReleaseComponent component, Action<string> download) {
   // Size must be at least 1 and the hash exactly 64 hex digits. The lowercased hash then forms
   // both the cache file name and the mutex name.
   if(component == null || component.size < 1 || !Regex.IsMatch(
    component.sha256 ?? "", @"\A[0-9a-fA-F]{64}\z"))
    throw new InvalidDataException("Недопустимый ключ кеша компонента.");
   string key = component.sha256.ToLowerInvariant();
   string root = String.IsNullOrEmpty(AppPaths.TestLocalDataRoot)
    ? ReleaseEnvironment.ComponentCacheRoot
    : Path.Combine(AppPaths.TestLocalDataRoot, "cache", "sha256");
   Directory.CreateDirectory(root);
   string cached = Path.Combine(root, key + ".zip");
   // The Local\ prefix scopes the mutex to the session. An abandoned mutex counts as acquired, and
   // a 10-minute wait without ownership raises an IOException.
   using(var gate = new Mutex(false, "Local\\SoulchainComponent." + key)) {
    bool owned = false;
    try {
     try { owned = gate.WaitOne(TimeSpan.FromMinutes(10)); }
     catch(AbandonedMutexException) { owned = true; }
     if(!owned) throw new IOException("Кеш занят другой установкой. Повторите обновление позже.");
     if(File.Exists(cached) && new FileInfo(cached).Length == component.size &&
      Hashing.EqualsHex(Hashing.Sha256(cached), key)) return cached;
     StorageBudget.Require(root, component.size);
     string partial = Path.Combine(root, key + ".download");
     // The delegate must write the component to the given partial path. After size and hash are
     // checked, any existing cached file is renamed aside with an .invalid-<guid> suffix and the
     // partial file is moved into its place.
     download(partial);
     if(!File.Exists(partial) || new FileInfo(partial).Length != component.size ||
      !Hashing.EqualsHex(Hashing.Sha256(partial), key))
      throw new InvalidDataException("Проверка кеша компонента не пройдена.");
     if(File.Exists(cached)) File.Move(cached, cached + ".invalid-" + Guid.NewGuid().ToString("N"));
     File.Move(partial, cached);
     return cached;
    } finally { if(owned) gate.ReleaseMutex(); }
   }
  }
 }
}
