/*
 * STAND-IN, not the real servers. One local web server for everything outside this machine that
 * Sluice calls: the maker's site (MakerSite.cs) and VirusTotal and the abuse.ch blocklist
 * (ThirdParty.cs). Plain http on the given port; the update downloads, which the updater takes
 * only over https, come from the next port up with a certificate made at start.
 *
 *   dotnet run --project stubs/OutsideServers -- <port> [data folder]
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Sluice.Stubs;

public static class OutsideServers
{
    public static async Task Main(string[] args)
    {
        var app = Start(int.Parse(args[0]), args.Length > 1 ? args[1] : "stub-data");
        Console.WriteLine($"Listening on http://127.0.0.1:{args[0]} (downloads on https, port + 1)");
        await app.WaitForShutdownAsync();
    }

    /// <summary>The certificate the https port shows, for a client that has to trust it.</summary>
    public static X509Certificate2 Certificate { get; } = MakeCertificate();

    public static WebApplication Start(int port, string folder)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, port);
            k.Listen(IPAddress.Loopback, port + 1, o => o.UseHttps(Certificate));
        });
        var app = builder.Build();
        var data = Path.GetFullPath(folder);
        MakerSite.Map(app, data, port + 1);
        ThirdParty.Map(app, data);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    private static X509Certificate2 MakeCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }
}
