// Stand-in for the update server, updates.example, which this machine cannot reach. Started beside
// the family server when --update-setup names a setup file: it serves on https://127.0.0.1:443 the
// release feed, signed afresh with the release key (stubs/release-key.pem) over that file as it is
// now and announcing --update-version, and the file itself at the one download address the tray
// and the agent accept. A hosts entry points updates.example here, and the run trusts the test
// certificate authority it writes to updates-ca.crt in the data folder (see the README).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

public static class UpdateServer
{
    public static void Start(WebApplication family, string data)
    {
        var setup = family.Configuration["update-setup"];
        if (setup == null) return;
        setup = Path.GetFullPath(setup);
        var version = family.Configuration["update-version"] ?? throw new InvalidOperationException("--update-version is missing.");
        var builder = WebApplication.CreateBuilder();
        var certificate = Certificate(data);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        app.MapGet("/desktop/latest", () => Results.Text(Release(version, setup), "application/json"));
        app.MapGet("/downloads/desktop-setup-preview.exe", () => Results.File(setup, "application/octet-stream"));
        app.Start();
        family.Lifetime.ApplicationStopping.Register(() => app.StopAsync().Wait());
    }

    // The envelope DesktopRelease.Verify reads, over the release's version, address, hash and size.
    public static string Release(string version, string setup)
    {
        var file = File.ReadAllBytes(setup);
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version, url = "https://updates.example/downloads/desktop-setup-preview.exe",
            sha256 = Convert.ToHexString(SHA256.HashData(file)), size = file.LongLength
        });
        using var stream = typeof(UpdateServer).Assembly.GetManifestResourceStream("ReleaseKey")!;
        using var key = RSA.Create();
        key.ImportFromPem(new StreamReader(stream).ReadToEnd());
        return FamilyServer.Envelope(payload, key);
    }

    // The test authority and the certificate it issues for updates.example are made on the first
    // start and kept in the data folder. The authority's private key is dropped once it has signed,
    // so it never reaches the disk.
    static X509Certificate2 Certificate(string data)
    {
        var file = Path.Combine(data, "updates-example.pfx");
        if (!File.Exists(file))
        {
            using var authorityKey = RSA.Create(2048);
            var authorityRequest = new CertificateRequest("CN=Belvobex test update authority", authorityKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            authorityRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            authorityRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
            using var authority = authorityRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=updates.example", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("updates.example");
            request.CertificateExtensions.Add(names.Build());
            using var issued = request.Create(authority, authority.NotBefore, authority.NotAfter, RandomNumberGenerator.GetBytes(16));
            File.WriteAllBytes(file, issued.CopyWithPrivateKey(key).Export(X509ContentType.Pfx));
            File.WriteAllText(Path.Combine(data, "updates-ca.crt"), authority.ExportCertificatePem());
        }
        return X509CertificateLoader.LoadPkcs12FromFile(file, null);
    }
}
