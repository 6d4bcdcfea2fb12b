// A stand-in, for tests and runs on this machine, for the servers that Peltavia talks to and that
// cannot be had here: the sign-in service (OpenID Connect with PKCE, RS256 id tokens) and its
// account API, the token service (STS AssumeRoleWithWebIdentity) and the object storage (S3,
// ListObjectsV2, GetObject and HeadObject, with SigV4 signatures checked). It serves one
// configured user and client, over HTTPS on loopback with a self-signed certificate made at start.
//
//   dotnet run --project stubs/ServiceStandIn -- --storage <folder> [--pageSize 1000]
//       [--idPort 5443] [--storagePort 5444] [--userId ...] [--clientId ...]
//
// The objects are the files under <folder> (the key is the relative path); <folder>/.meta/<key>,
// where present, holds the object's original file name.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using ServiceStandIn;

var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration;
var idPort = settings.GetValue("idPort", 5443);
var storagePort = settings.GetValue("storagePort", 5444);
var storage = Path.GetFullPath(settings["storage"] ?? throw new ArgumentException("--storage <folder> is required"));
Directory.CreateDirectory(storage);

var signIn = new SignInService($"https://127.0.0.1:{idPort}/id", settings["clientId"] ?? "peltavia-client", settings["userId"] ?? "3f9c2a51-user");
var tokenService = new TokenService(signIn);
var objectStorage = new ObjectStorage(storage, settings.GetValue("pageSize", 1000), tokenService);

var certificate = createCertificate();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, idPort, listen => listen.UseHttps(certificate));
    kestrel.Listen(IPAddress.Loopback, storagePort, listen => listen.UseHttps(certificate));
});
builder.Logging.SetMinimumLevel(LogLevel.Warning);

var app = builder.Build();
app.MapWhen(context => context.Connection.LocalPort == storagePort, storageApp => storageApp.Run(objectStorage.HandleAsync));
signIn.Map(app);
tokenService.Map(app);
app.Run();

static X509Certificate2 createCertificate()
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddIpAddress(IPAddress.Loopback);
    names.AddDnsName("localhost");
    request.CertificateExtensions.Add(names.Build());
    using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
}
