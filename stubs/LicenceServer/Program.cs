// Stand-in for the licence server that the app's loader calls (API 1.2: an init request,
// then a license request with the key). It runs on loopback over HTTPS with a self-signed
// certificate and refuses every licence: it holds no keys.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

public static class LicenceServer
{
    // Usage: dotnet run --project stubs/LicenceServer -- [port]   (default 8443)
    public static void Main(string[] args)
    {
        WebApplication app = Start(args.Length > 0 ? int.Parse(args[0]) : 8443);
        Console.WriteLine("Licence server stand-in on " + string.Join(", ", app.Urls));
        app.WaitForShutdownAsync().GetAwaiter().GetResult();
    }

    public static WebApplication Start(int port)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(SelfSigned())));
        WebApplication app = builder.Build();
        ConcurrentDictionary<string, string> sessions = new ConcurrentDictionary<string, string>();
        app.MapPost("/api/1.2/", async (HttpRequest request) =>
        {
            IFormCollection form = await request.ReadFormAsync();
            string type = form["type"];
            if (string.IsNullOrEmpty(form["name"]) || string.IsNullOrEmpty(form["ownerid"]))
                return Results.Json(new { success = false, message = "Application not found." });
            if (type == "init")
            {
                string session = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                sessions[session] = form["name"];
                return Results.Json(new { success = true, message = "Initialized", sessionid = session });
            }
            if (type != "license") return Results.Json(new { success = false, message = "Unhandled type." });
            if (!sessions.ContainsKey(form["sessionid"].ToString()))
                return Results.Json(new { success = false, message = "Session not found. Call init first." });
            if (string.IsNullOrEmpty(form["key"])) return Results.Json(new { success = false, message = "No license key given." });
            return Results.Json(new { success = false, message = "Key not found." });
        });
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    public static X509Certificate2 SelfSigned()
    {
        using RSA rsa = RSA.Create(2048);
        CertificateRequest request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }
}
