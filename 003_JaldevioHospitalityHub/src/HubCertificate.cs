using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Jaldevio.Hospitality.Core;

namespace Jaldevio.Hospitality.Hub;

/// <summary>
/// The hub's HTTPS identity — one certificate kept on the hub machine and trusted by thumbprint from then
/// on. A hotel has no certificate authority for an internal host name, so the hub generates its own and the
/// till is paired knowing that exact certificate.
/// </summary>
public static class HubCertificate
{
    /// <summary>Load this PC's certificate, or make and remember one the first time the hub starts.</summary>
    public static X509Certificate2 LoadOrCreate(string pfxPath, ISecretProtector protector, DateTimeOffset now)
    {
        // The passphrase for the PFX is kept beside it and protected; both files have to exist, or
        // a new certificate replaces the old one and every paired till stops trusting the hub.
        var passPath = pfxPath + ".key";
        if (File.Exists(pfxPath) && File.Exists(passPath))
        {
            var storedPhrase = protector.Unprotect(File.ReadAllText(passPath));
            return X509CertificateLoader.LoadPkcs12FromFile(pfxPath, storedPhrase,
                X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
        }

        // GetFullPath gives a relative path such as "hub.pfx" a directory, so GetDirectoryName
        // never returns null here.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pfxPath))!);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Jaldevio Hospitality Hub", key, HashAlgorithmName.SHA256);

        // One certificate has to answer under every address the hotel reaches this server by — the machine
        // name on most networks, the address when there is no name — so both go in it. An address it does
        // not carry can never be trusted.
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddDnsName(Dns.GetHostName());
        san.AddIpAddress(IPAddress.Loopback);
        foreach (var address in LocalAddresses())
            san.AddIpAddress(address);
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(
            new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, critical: true));
        // This OID is server authentication only; the certificate is meant to identify the hub to
        // tills, not to sign anything else.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));

        // Valid from a day before now, so a till whose clock runs a little behind still accepts
        // it; the ten years ahead mean it is rarely regenerated, which would break every pinning.
        using var certificate = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));
        // 24 random bytes encode to 32 Base64 characters.
        var passPhrase = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        var exported = certificate.Export(X509ContentType.Pfx, passPhrase);

        File.WriteAllBytes(pfxPath, exported);
        File.WriteAllText(passPath, protector.Protect(passPhrase));
        // Loaded back from the exported bytes so that the returned certificate has its private key
        // in the same way as on a later start.
        return X509CertificateLoader.LoadPkcs12(exported, passPhrase,
            X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
    }

    /// <summary>The addresses this machine can be reached by, for the certificate to cover.</summary>
    public static IReadOnlyList<IPAddress> LocalAddresses()
    {
        try
        {
            // Only IPv4 non-loopback addresses; loopback is already added on its own, and IPv6
            // addresses are not covered.
            return Dns.GetHostAddresses(Dns.GetHostName())
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                .ToList();
        }
        catch (SocketException)
        {
            // An adapter that is down or has no configured name is not worth blocking the hub start for.
            return [];
        }
    }
}
