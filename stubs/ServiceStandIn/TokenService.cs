/*
 * Trades an unexpired id token for one-hour credentials that FindSession checks later.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace ServiceStandIn;

/// <summary>
/// Stand-in for STS AssumeRoleWithWebIdentity: trades an unexpired id token of the sign-in
/// stand-in for temporary credentials, which it remembers for the object storage.
/// </summary>
public sealed class TokenService
{
    private static readonly XNamespace ns = "https://sts.amazonaws.com/doc/2011-06-15/";
    private readonly SignInService signIn;
    private readonly ConcurrentDictionary<string, Session> sessions = new();

    public TokenService(SignInService signIn)
    {
        this.signIn = signIn;
    }

    public record Session(string AccessKeyId, string SecretAccessKey, DateTime Expiration);

    /// <summary>
    /// Only GET is served, and RoleArn, RoleSessionName and DurationSeconds are ignored; the real
    /// STS also takes POST, requires RoleArn and RoleSessionName, and honors DurationSeconds.
    /// </summary>
    public void Map(WebApplication app) => app.MapGet("/sts", assumeRole);

    /// <summary>
    /// The unexpired session that this service issued under the session token, or null.
    /// </summary>
    public Session FindSession(string sessionToken) =>
        sessionToken != null && sessions.TryGetValue(sessionToken, out var session) && session.Expiration > DateTime.UtcNow ? session : null;

    private IResult assumeRole(HttpRequest request)
    {
        var query = request.Query;
        if (query["Action"] != "AssumeRoleWithWebIdentity" || signIn.ReadToken(query["WebIdentityToken"], requireUnexpired: true) == null)
        {
            var error = new XElement(ns + "ErrorResponse", new XElement(ns + "Error",
                new XElement(ns + "Type", "Sender"), new XElement(ns + "Code", "AccessDenied"), new XElement(ns + "Message", "Not authorized")));
            return Results.Content(error.ToString(), "text/xml", statusCode: 403);
        }

        var session = new Session("ASIA" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)), Convert.ToBase64String(RandomNumberGenerator.GetBytes(30)), DateTime.UtcNow.AddHours(1));
        var sessionToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48));
        sessions[sessionToken] = session;
        var response = new XElement(ns + "AssumeRoleWithWebIdentityResponse",
            new XElement(ns + "AssumeRoleWithWebIdentityResult",
                new XElement(ns + "Credentials",
                    new XElement(ns + "AccessKeyId", session.AccessKeyId),
                    new XElement(ns + "SecretAccessKey", session.SecretAccessKey),
                    new XElement(ns + "SessionToken", sessionToken),
                    new XElement(ns + "Expiration", session.Expiration.ToString("yyyy-MM-ddTHH:mm:ssZ"))),
                new XElement(ns + "SubjectFromWebIdentityToken", signIn.UserId)));
        return Results.Content(response.ToString(), "text/xml");
    }
}
