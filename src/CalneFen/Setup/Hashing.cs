/*
 * Hex SHA-256 helpers: hashing a file, formatting bytes, validating and comparing hex strings, and
 * fingerprinting a component's file list. Both fingerprint overloads reduce their input to path,
 * size and hash rows with one canonical form. A package file list and an installed attestation
 * therefore give the same fingerprint when signed paths, sizes and hashes match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CalneFen.Setup {
 internal static class Hashing {
  public static string Sha256(string path) {
   // FileShare.Read lets other readers open the file while it is being hashed.
   using(var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
    using(var sha = SHA256.Create())
     return BytesToHex(sha.ComputeHash(stream));
   }
  }

  /// <summary>
  /// Lowercase, two digits per byte, so { 0x0A, 0xFF } becomes "0aff".
  /// </summary>
  public static string BytesToHex(byte[] bytes) {
   var builder = new StringBuilder(bytes.Length * 2);
   foreach(byte value in bytes)
    builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
   return builder.ToString();
  }

  // Constant-time comparison for two textual SHA-256 values. Using a timing
  // oblivious comparison also keeps ordinary string comparison rules away from
  // hash security checks.
  public static bool EqualsHex(string left, string right) {
   // A null or a length mismatch returns false at once. Otherwise case is ignored, so "AB" equals
   // "ab".
   if(left == null || right == null || left.Length != right.Length) return false;
   int difference = 0;
   for(int index = 0; index < left.Length; index++)
    difference |= Char.ToLowerInvariant(left[index]) ^ Char.ToLowerInvariant(right[index]);
   return difference == 0;
  }

  /// <summary>
  /// Accepts exactly 64 hex digits in either case.
  /// </summary>
  public static bool IsSha256(string value) {
   if(String.IsNullOrWhiteSpace(value) || value.Length != 64) return false;
   for(int index = 0; index < value.Length; index++) {
    char c = Char.ToLowerInvariant(value[index]);
    if(!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
   }
   return true;
  }

  public static string ComponentFingerprint(IEnumerable<PackageFile> files) {
   if(files == null) throw new ArgumentNullException("files");
   return ComponentFingerprint(files.Select(file => new ComponentFingerprintRow {
    Path = file.path,
    Size = file.size,
    Sha256 = file.sha256
   }));
  }

  public static string ComponentFingerprint(IEnumerable<InstalledAttestedFile> files) {
   if(files == null) throw new ArgumentNullException("files");
   return ComponentFingerprint(files.Select(file => new ComponentFingerprintRow {
    Path = file.signedPath,
    Size = file.size,
    Sha256 = file.sha256
   }));
  }

  private sealed class ComponentFingerprintRow {
   internal string Path;
   internal long Size;
   internal string Sha256;
  }

  /// <summary>
  /// Rows are sorted by path with ordinal comparison, written as path|size|lowercase hash and
  /// joined with \n, e.g. "a.dll|12|ff…". The UTF-8 bytes of that text are hashed, so input order
  /// does not matter but path case does.
  /// </summary>
  private static string ComponentFingerprint(IEnumerable<ComponentFingerprintRow> files) {
   string canonical = String.Join("\n", files
    .OrderBy(file => file.Path, StringComparer.Ordinal)
    .Select(file => file.Path + "|" +
     file.Size.ToString(CultureInfo.InvariantCulture) + "|" +
     file.Sha256.ToLowerInvariant()));
   using(var sha = SHA256.Create())
    return BytesToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(canonical)));
  }
 }
}
