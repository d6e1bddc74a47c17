/*
 * Handles two setup tasks: quoting command-line arguments the way the standard Windows argument
 * splitter reads them, and deciding whether to accept release-server TLS certificates that the
 * platform flagged with errors when running under Wine, Proton or Mono. The environment check runs
 * once, when the type is initialized. ValidateReleaseServerCertificate screens each request and
 * rejects CDN hosts, non-Wine runs and any endpoint other than the configured gateway. It then
 * passes the certificate to ValidateGatewayServerCertificate, which clears each error flag only
 * once it is justified, ending at a pinned root key. The embedded root is hash-checked before each
 * use, and any exception during checking rejects the connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Runtime.Versioning;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CalneFen.Setup
{
internal static class WindowsArguments
{
    /// <summary>
    /// Wraps a value in double quotes so the standard Windows argument splitter reads it back
    /// unchanged as one argument. Backslashes are held back until the next character shows whether
    /// they precede a quote. Null becomes an empty quoted argument.
    /// </summary>
    public static string Quote(string value)
    {
        value = value ?? "";
        StringBuilder result = new StringBuilder("\"");
        int pendingBackslashes = 0;
        foreach (char c in value)
        {
            if (c == '\\')
            {
                pendingBackslashes++;
                continue;
            }
            if (c == '"')
            {
                // Backslashes before a quote are doubled, and one more escapes the quote itself:
                // the input a, backslash, quote, b is emitted as a, three backslashes, quote, b.
                result.Append('\\', pendingBackslashes * 2 + 1).Append('"');
                pendingBackslashes = 0;
                continue;
            }
            // Backslashes that are not followed by a quote are literal to the parser, so they are
            // copied one for one.
            result.Append('\\', pendingBackslashes).Append(c);
            pendingBackslashes = 0;
        }
        // Trailing backslashes are doubled so the closing quote is not escaped: C:\dir\ ends with
        // two backslashes before the closing quote.
        result.Append('\\', pendingBackslashes * 2).Append('"');
        return result.ToString();
    }
}
internal static class WineMonoCertificateTrust
{
    private const string IsrgRootYeDerBase64 = "MIIB2TCCAWCgAwIBAgIRAKQCa6LvbHwg1AR+XmWmk4AwCgYIKoZIzj0EAwMwLjELMAkGA1UEBhMCVVMxDTALBgNVBAoTBElTUkcxEDAOBgNVBAMTB1Jvb3QgWUUwHhcNMjUwOTAzMDAwMDAwWhcNNDUwOTAyMjM1OTU5WjAuMQswCQYDVQQGEwJVUzENMAsGA1UEChMESVNSRzEQMA4GA1UEAxMHUm9vdCBZRTB2MBAGByqGSM49AgEGBSuBBAAiA2IABDwS/6vhrcVqcbBo+wgdI3fwn9x7DNJJOY/lTOti0vkwuRN87RhEhTH17E7XyFjWsPYhIPt/wzOqxTd2b+4ZJNy9ID04YywF9U5zasDVyGSNErVNtz8uSGh5izW87j77GaNCMEAwDgYDVR0PAQH/BAQDAgEGMA8GA1UdEwEB/wQFMAMBAf8wHQYDVR0OBBYEFKPIJlqOoUzQNWP8myPIOq5W809WMAoGCCqGSM49BAMDA2cAMGQCMHhMr8N9LdL1VQKs9BdV81r76eXRB6mtjuNjzk6/lBsPNToWLTDzGYgtQKO1jl63uAIwGV7monyF377c+MM1oqVNs17sgu7F9YKZwgLmVbeOMDbKAXHtKMDLbiGllCcs8f47";
    private const string IsrgRootYeSha256 = "E14FFCAD5B0025731006CAA43A121A22D8E9700F4FB9CF852F02A708AA5D5666";
    /// <summary>
    /// Evaluated once during type initialization; every later IsWineMono read returns this cached
    /// result.
    /// </summary>
    private static readonly bool RunningUnderWine = DetectWineCompatibilityLayer();
    [DllImport("ntdll.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr wine_get_version();

    internal static bool IsWineMono { get { return RunningUnderWine; } }

    /// <summary>
    /// Reports true when any of three signals appears: ntdll exports wine_get_version with a
    /// non-null result, one of the Wine or Steam/Proton environment variables holds a
    /// non-whitespace value, or a Mono.Runtime type can be loaded. On Windows without Wine, the
    /// missing export raises one of the caught exceptions and detection falls through to the later
    /// checks.
    /// </summary>
    private static bool DetectWineCompatibilityLayer()
    {
        try { if (wine_get_version() != IntPtr.Zero) { return true; } }
        catch (DllNotFoundException) {}
        catch (EntryPointNotFoundException) {}
        catch (BadImageFormatException) {}
        if (HasEnvironmentMarker("WINEPREFIX") || HasEnvironmentMarker("WINELOADERNOEXEC") || HasEnvironmentMarker("WINEDLLPATH") ||
            HasEnvironmentMarker("STEAM_COMPAT_DATA_PATH") || HasEnvironmentMarker("STEAM_COMPAT_CLIENT_INSTALL_PATH") || HasEnvironmentMarker("PROTON_VERSION"))
        {
            return true;
        }
        return Type.GetType("Mono.Runtime, mscorlib", false) != null || Type.GetType("Mono.Runtime", false) != null;
    }

    private static bool HasEnvironmentMarker(string name)
    {
        return !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(name));
    }

    /// <summary>
    /// Has the RemoteCertificateValidationCallback shape. Checks run in a fixed order: error-free
    /// certificates pass, and CDN release hosts get no leniency for any error. Outside Wine/Mono,
    /// with no certificate, or with RemoteCertificateNotAvailable, the certificate is rejected.
    /// Finally the sender must be an HttpWebRequest whose host equals GatewayHost
    /// (case-insensitive) and whose port equals GatewayPort.
    /// </summary>
    internal static bool ValidateReleaseServerCertificate(object sender, X509Certificate certificate, X509Chain presentedChain, SslPolicyErrors errors)
    {
        if (errors == SslPolicyErrors.None) { return true; }
        HttpWebRequest request = sender as HttpWebRequest;
        if (request != null && request.RequestUri != null && ReleaseEnvironment.IsCdnReleaseHost(request.RequestUri))
        {
            SetupLog.Write("Wine/Proton TLS: CDN-сертификат отклонён с ошибкой " + errors + ".");
            return false;
        }
        if (!IsWineMono || certificate == null || (errors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
        {
            SetupLog.Write("Wine/Proton TLS: сертификат отклонён до проверки цепочки: " + errors + ".");
            return false;
        }
        // A sender that is not an HttpWebRequest leaves request null and is rejected here, so only
        // requests to the exact gateway endpoint reach the pinned-chain path.
        if (request == null || request.RequestUri == null ||
            !string.Equals(request.RequestUri.Host, ReleaseEnvironment.GatewayHost, StringComparison.OrdinalIgnoreCase) ||
            request.RequestUri.Port != ReleaseEnvironment.GatewayPort)
        {
            SetupLog.Write("Wine/Proton TLS: callback получен не от разрешённого шлюза релизов.");
            return false;
        }
        return ValidateGatewayServerCertificate(certificate, presentedChain, errors);
    }

    /// <summary>
    /// Repeats the environment and certificate-presence checks, so it can also be called directly.
    /// Each SslPolicyErrors flag is cleared only after it has been justified, and any flag other
    /// than RemoteCertificateChainErrors that is left over rejects the connection.
    /// </summary>
    internal static bool ValidateGatewayServerCertificate(X509Certificate certificate, X509Chain presentedChain, SslPolicyErrors errors)
    {
        if (errors == SslPolicyErrors.None) { return true; }
        if (!IsWineMono || certificate == null || (errors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
        {
            SetupLog.Write("Wine/Proton TLS: сертификат шлюза отклонён до проверки цепочки: " + errors + ".");
            return false;
        }
        try
        {
            using (X509Certificate2 leaf = new X509Certificate2(certificate))
            using (X509Certificate2 root = new X509Certificate2(TrustedReleaseRootDer()))
            {
                // A name mismatch is forgiven only when GatewayHost parses as an IP address and
                // the leaf carries that same address in an iPAddress SAN entry. A host name in
                // GatewayHost always fails here.
                if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
                {
                    IPAddress address;
                    if (!IPAddress.TryParse(ReleaseEnvironment.GatewayHost, out address) || !CertificateHasIpSubjectAlternativeName(leaf, address))
                    {
                        SetupLog.Write("Wine/Proton TLS: IP шлюза отсутствует в iPAddress SAN сертификата.");
                        return false;
                    }
                    errors &= ~SslPolicyErrors.RemoteCertificateNameMismatch;
                    SetupLog.Write("Wine/Proton TLS: ложный NameMismatch подтверждён точным iPAddress SAN.");
                }
                // The leaf's validity period is checked even when the name flag was the only
                // error, so clearing that flag cannot let an expired leaf pass the next check.
                DateTime now = DateTime.UtcNow;
                if (now < leaf.NotBefore.ToUniversalTime() || now > leaf.NotAfter.ToUniversalTime())
                {
                    SetupLog.Write("Wine/Proton TLS: сертификат шлюза находится вне срока действия.");
                    return false;
                }
                if (errors == SslPolicyErrors.None) { return true; }
                if ((errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0)
                {
                    SetupLog.Write("Wine/Proton TLS: осталась недопустимая ошибка " + errors + ".");
                    return false;
                }
                string rejection;
                // Only RemoteCertificateChainErrors remains at this point, and it is accepted
                // solely when the presented chain reaches the embedded pinned key.
                if (!ValidatePinnedPresentedChain(leaf, root, presentedChain, out rejection))
                {
                    SetupLog.Write("Wine/Proton TLS: цепочка шлюза отклонена: " + rejection + ".");
                    return false;
                }
                SetupLog.Write("Wine/Proton TLS: цепочка BTLS проверена до закреплённого ключа ISRG Root YE.");
                return true;
            }
        }
        catch (Exception exception)
        {
            // Any failure, including the InvalidDataException from a corrupted embedded root,
            // becomes a rejection instead of propagating out of the callback.
            SetupLog.Write("Wine Mono: безопасная проверка TLS-цепочки завершилась ошибкой " + exception.GetType().Name + ". Соединение отклонено.");
            return false;
        }
    }

    /// <summary>
    /// Scans only extensions with the subjectAltName OID 2.5.29.17. If a certificate has several
    /// such extensions, it matches when any one of them contains the address.
    /// </summary>
    private static bool CertificateHasIpSubjectAlternativeName(X509Certificate2 certificate, IPAddress expectedAddress)
    {
        if (certificate == null || expectedAddress == null) { return false; }
        foreach (X509Extension extension in certificate.Extensions)
        {
            if (extension.Oid == null || extension.Oid.Value != "2.5.29.17") { continue; }
            if (SubjectAlternativeNameContainsIp(extension.RawData, expectedAddress.GetAddressBytes())) { return true; }
        }
        return false;
    }

    /// <summary>
    /// Parses the SAN extension value as DER GeneralNames and looks for a context-specific [7]
    /// iPAddress entry (tag 0x87) whose bytes equal the expected address: 4 bytes for IPv4, 16 for
    /// IPv6. Any malformed element ends the scan with false.
    /// </summary>
    private static bool SubjectAlternativeNameContainsIp(byte[] encoded, byte[] expected)
    {
        if (encoded == null || expected == null) { return false; }
        int offset = 0, limit = encoded.Length; byte tag; int start, length;
        if (!ReadDerValue(encoded, ref offset, limit, out tag, out start, out length)) { return false; }
        // Accepts the value either bare or wrapped in an OCTET STRING (tag 4), descending into the
        // wrapper's content before expecting the SEQUENCE.
        if (tag == 4) { offset = start; limit = start + length; if (!ReadDerValue(encoded, ref offset, limit, out tag, out start, out length)) { return false; } }
        if (tag != 0x30) { return false; }
        offset = start; limit = start + length;
        while (offset < limit)
        {
            if (!ReadDerValue(encoded, ref offset, limit, out tag, out start, out length)) { return false; }
            if (tag == 0x87 && length == expected.Length)
            {
                bool matches = true;
                for (int index = 0; index < expected.Length; index++) { matches &= encoded[start + index] == expected[index]; }
                if (matches) { return true; }
            }
        }
        return false;
    }

    /// <summary>
    /// Reads one DER header at offset within limit and returns the tag, where the content starts
    /// and its length; on success, offset moves past the content. Only single-byte tags are read,
    /// and lengths use short form below 0x80 or 1 to 4 long-form octets. On failure offset may
    /// already have moved, so callers stop parsing.
    /// </summary>
    private static bool ReadDerValue(byte[] data, ref int offset, int limit, out byte tag, out int contentStart, out int contentLength)
    {
        tag = 0; contentStart = 0; contentLength = 0;
        if (data == null || offset < 0 || limit > data.Length || offset + 2 > limit) { return false; }
        tag = data[offset++];
        int first = data[offset++];
        if ((first & 0x80) == 0) { contentLength = first; }
        else
        {
            int octets = first & 0x7f;
            if (octets < 1 || octets > 4 || offset + octets > limit) { return false; }
            for (int index = 0; index < octets; index++)
            {
                // Refusing values above 0x7FFFFF before shifting keeps the result a positive int:
                // 0x7FFFFF shifted left by 8 and or'd with 0xFF is 0x7FFFFFFF.
                if (contentLength > 8388607) { return false; }
                contentLength = (contentLength << 8) | data[offset++];
            }
            // DER forbids long form for short lengths, so 81 05 is rejected while 81 85 yields
            // 133.
            if (contentLength < 0x80) { return false; }
        }
        contentStart = offset;
        // Written as a subtraction so that a large length cannot overflow contentStart plus
        // contentLength past int.MaxValue.
        if (contentLength < 0 || contentStart > limit - contentLength) { return false; }
        offset = contentStart + contentLength;
        return true;
    }

    /// <summary>
    /// Requires at least three elements, and element 0 must be the leaf, compared by SHA-256 of the
    /// raw bytes. Every element must be within its validity period now. Some element at index 2 or
    /// beyond must match the pinned root in subject (case-insensitive) and in the SHA-256 of its
    /// public key. Untrusted-root, unknown or offline revocation and partial-chain statuses are
    /// tolerated; any other status rejects, and rejection carries the reason for the log.
    /// </summary>
    private static bool ValidatePinnedPresentedChain(X509Certificate2 leaf, X509Certificate2 root, X509Chain chain, out string rejection)
    {
        rejection = null;
        if (chain == null || chain.ChainElements == null || chain.ChainElements.Count < 3)
        {
            rejection = "BTLS не передал полную цепочку (элементов " + (chain != null && chain.ChainElements != null ? chain.ChainElements.Count : 0) + ")";
            return false;
        }
        if (!Hashing.EqualsHex(Sha256(chain.ChainElements[0].Certificate.RawData), Sha256(leaf.RawData)))
        {
            rejection = "первый элемент цепочки не совпадает с сертификатом шлюза";
            return false;
        }
        DateTime now = DateTime.UtcNow;
        string rootKeySha256 = Sha256(root.GetPublicKey());
        bool foundPinnedPublicKey = false;
        for (int index = 0; index < chain.ChainElements.Count; index++)
        {
            X509Certificate2 element = chain.ChainElements[index].Certificate;
            if (now < element.NotBefore.ToUniversalTime() || now > element.NotAfter.ToUniversalTime())
            {
                rejection = "элемент " + index + " находится вне срока действия";
                return false;
            }
            // Starting at index 2 keeps elements 0 and 1 from satisfying the pin.
            if (index >= 2 &&
                string.Equals(element.Subject, root.Subject, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Sha256(element.GetPublicKey()), rootKeySha256, StringComparison.Ordinal))
            {
                foundPinnedPublicKey = true;
            }
        }
        if (!foundPinnedPublicKey) { rejection = "закреплённый публичный ключ Root YE отсутствует"; return false; }
        foreach (X509ChainStatus status in chain.ChainStatus)
        {
            X509ChainStatusFlags effective = status.Status & ~(X509ChainStatusFlags.UntrustedRoot | X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.PartialChain | X509ChainStatusFlags.OfflineRevocation);
            if (effective != X509ChainStatusFlags.NoError) { rejection = "недопустимый статус BTLS " + effective; return false; }
        }
        return true;
    }

    private static string FindSystemBundle()
    {
        string[] candidates = SystemBundleCandidates();
        foreach (string candidate in candidates)
        {
            try
            {
                if (File.Exists(candidate)) { return candidate; }
            }
            catch {}
        }
        return null;
    }

    /// <summary>
    /// The paths sit under the Z: drive, which Wine maps by default to the host filesystem root.
    /// </summary>
    private static string[] SystemBundleCandidates()
    {
        return new string[] {
            "Z:\\etc\\ssl\\certs\\ca-certificates.crt",
            "Z:\\etc\\pki\\tls\\certs\\ca-bundle.crt",
            "Z:\\etc\\ssl\\ca-bundle.pem",
            "Z:\\etc\\pki\\ca-trust\\extracted\\pem\\tls-ca-bundle.pem"
        };
    }

    /// <summary>
    /// Collects the Base64 body between each BEGIN/END CERTIFICATE marker pair, stripping CR, LF,
    /// spaces and tabs before decoding. Empty or undecodable blocks are skipped, and a BEGIN
    /// without a matching END stops the scan. Two blocks where the second is not valid Base64 yield
    /// a one-element array. A null pem throws, which the test wrapper avoids by passing an empty
    /// string.
    /// </summary>
    private static byte[][] ExtractDerCertificates(string pem)
    {
        List<byte[]> result = new List<byte[]>();
        int searchIndex = 0;
        while (searchIndex < pem.Length)
        {
            int begin = pem.IndexOf("-----BEGIN CERTIFICATE-----", searchIndex, StringComparison.Ordinal);
            if (begin < 0) { break; }
            begin += "-----BEGIN CERTIFICATE-----".Length;
            int end = pem.IndexOf("-----END CERTIFICATE-----", begin, StringComparison.Ordinal);
            if (end < 0) { break; }
            string body = pem.Substring(begin, end - begin).Replace("\r", string.Empty).Replace("\n", string.Empty).Replace(" ", string.Empty).Replace("\t", string.Empty);
            try { if (body.Length > 0) { result.Add(Convert.FromBase64String(body)); } }
            catch (FormatException) { }
            searchIndex = end + "-----END CERTIFICATE-----".Length;
        }
        return result.ToArray();
    }

    /// <summary>
    /// Decodes the embedded DER and compares its uppercase-hex SHA-256 with IsrgRootYeSha256 on
    /// every call. A mismatch throws InvalidDataException, which ValidateGatewayServerCertificate
    /// turns into a rejected connection.
    /// </summary>
    private static byte[] TrustedReleaseRootDer()
    {
        byte[] root = Convert.FromBase64String(IsrgRootYeDerBase64);
        string actual = Sha256(root);
        if (!string.Equals(actual, IsrgRootYeSha256, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Встроенный корневой сертификат сервера релизов повреждён.");
        }
        return root;
    }
    /// <summary>
    /// Returns uppercase hexadecimal with no separators, the format that the ordinal comparisons
    /// against IsrgRootYeSha256 and between public-key hashes rely on.
    /// </summary>
    private static string Sha256(byte[] value)
    {
        using (SHA256 algorithm = SHA256.Create())
        {
            return BitConverter.ToString(algorithm.ComputeHash(value)).Replace("-", string.Empty);
        }
    }
    /// <summary>
    /// These wrappers let tests reach the private helpers with unchanged behaviour; the SAN wrapper
    /// returns false for an address string that does not parse.
    /// </summary>
    internal static string[] SystemBundleCandidatesForTest() { return SystemBundleCandidates(); }
    internal static byte[][] ExtractDerCertificatesForTest(string pem) { return ExtractDerCertificates(pem ?? string.Empty); }
    internal static X509Certificate2 TrustedReleaseRootForTest() { return new X509Certificate2(TrustedReleaseRootDer()); }
    internal static bool SubjectAlternativeNameContainsIpForTest(byte[] encoded, string address) { IPAddress value; return IPAddress.TryParse(address, out value) && SubjectAlternativeNameContainsIp(encoded, value.GetAddressBytes()); }
}
}
