/*
 * Plays the sign-in server for one user: authorize stores the PKCE challenge and redirects with an
 * id token, tokencode checks the verifier and issues a token code, and refresh trades a matching
 * pair for new ones.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServiceStandIn;

/// <summary>
/// Stand-in for the sign-in service and its account API: signs one configured user in without a
/// page, issues RS256 id tokens with the key it makes at start, and keeps the PKCE challenge and
/// the current token code of that user.
/// </summary>
public sealed class SignInService
{
    private readonly RSA key = RSA.Create(2048);
    private readonly string keyId = Guid.NewGuid().ToString("N");
    private readonly ConcurrentDictionary<string, string> challenges = new();
    private readonly ConcurrentDictionary<string, string> tokenCodes = new();

    public SignInService(string issuer, string clientId, string userId)
    {
        Issuer = issuer;
        ClientId = clientId;
        UserId = userId;
    }

    public string Issuer { get; }

    public string ClientId { get; }

    public string UserId { get; }

    public void Map(WebApplication app)
    {
        // The discovery document holds only issuer and jwks_uri, unlike OpenID Connect discovery,
        // which also requires authorization_endpoint, response_types_supported,
        // subject_types_supported and id_token_signing_alg_values_supported.
        app.MapGet("/id/.well-known/openid-configuration", () => Results.Json(new { issuer = Issuer, jwks_uri = Issuer + "/jwks" }));

        app.MapGet("/id/jwks", () =>
        {
            var parameters = key.ExportParameters(false);
            return Results.Json(new { keys = new[] { new { kid = keyId, kty = "RSA", alg = "RS256", use = "sig", n = Base64Url(parameters.Modulus), e = Base64Url(parameters.Exponent) } } });
        });

        app.MapGet("/id/clientid", () => Results.Json(new { clientId = ClientId }));

        app.MapGet("/id/authorize", (HttpRequest request) =>
        {
            var query = request.Query;
            if (query["client_id"] != ClientId || query["code_challenge_method"] != "S256"
                || string.IsNullOrEmpty(query["code_challenge"]) || string.IsNullOrEmpty(query["redirect_uri"]))
            {
                return error(400, "invalid_request", "unknown client or missing PKCE challenge");
            }

            challenges[UserId] = query["code_challenge"];
            // The redirect carries no state parameter, unlike OAuth 2.0, which returns any state
            // the request sent.
            return Results.Redirect(query["redirect_uri"] + "?idToken=" + CreateToken(UserId, query["nonce"]));
        });

        app.MapPost("/id/tokencode", async (HttpRequest request) =>
        {
            var body = await readJson(request);
            var user = ReadToken(request.Headers["userid"], requireUnexpired: false)?["sub"]?.GetValue<string>();
            var verifier = body?["codeVerifier"]?.GetValue<string>() ?? string.Empty;
            if (user == null || !challenges.TryGetValue(user, out var challenge) || challenge != Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))))
            {
                return error(400, "invalid_grant", "the code verifier does not match the challenge");
            }

            return Results.Json(new { tokenCode = newTokenCode(user) });
        });

        app.MapPost("/id/refresh", async (HttpRequest request) =>
        {
            var body = await readJson(request);
            var user = ReadToken(body?["idToken"]?.GetValue<string>(), requireUnexpired: false)?["sub"]?.GetValue<string>();
            var tokenCode = body?["tokenCode"]?.GetValue<string>();
            if (user == null || !tokenCodes.TryGetValue(user, out var current) || current != tokenCode)
            {
                return error(401, "invalid_token", "the id token or the token code is not valid");
            }

            var nonce = body["nonce"]?.GetValue<string>();
            return Results.Json(new { idToken = CreateToken(user, nonce), nonce, tokenCode = newTokenCode(user) });
        });

        app.MapPost("/id/complete", async (HttpRequest request) =>
        {
            var body = await readJson(request);
            return ReadToken(body?["idToken"]?.GetValue<string>(), requireUnexpired: false) == null
                ? error(401, "invalid_token", "the id token is not valid")
                : Results.Ok();
        });
    }

    /// <summary>
    /// An RS256 id token for the user: iss, aud (the client id), sub, iat, exp an hour on, nonce.
    /// </summary>
    public string CreateToken(string user, string nonce)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var header = JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", kid = keyId, typ = "JWT" });
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { iss = Issuer, aud = ClientId, sub = user, iat = now, exp = now + 3600, nonce });
        var signed = Base64Url(header) + "." + Base64Url(payload);
        return signed + "." + Base64Url(key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    /// <summary>
    /// The payload of a token this service signed, or null.
    /// </summary>
    public JsonNode ReadToken(string token, bool requireUnexpired)
    {
        var parts = token?.Split('.');
        if (parts == null || parts.Length != 3)
        {
            return null;
        }

        try
        {
            var signature = fromBase64Url(parts[2]);
            if (!key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return null;
            }

            var payload = JsonNode.Parse(fromBase64Url(parts[1]));
            var expired = payload?["exp"]?.GetValue<long>() < DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return requireUnexpired && expired ? null : payload;
        }
        catch (Exception exception) when (exception is FormatException || exception is JsonException || exception is InvalidOperationException)
        {
            return null;
        }
    }

    public static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] fromBase64Url(string text)
    {
        var base64 = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + ((4 - (base64.Length % 4)) % 4), '='));
    }

    private string newTokenCode(string user)
    {
        var tokenCode = Base64Url(RandomNumberGenerator.GetBytes(32));
        tokenCodes[user] = tokenCode;
        return tokenCode;
    }

    private static async Task<JsonNode> readJson(HttpRequest request)
    {
        try
        {
            return JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static IResult error(int status, string code, string description) =>
        Results.Json(new { error = code, errorDescription = description }, statusCode: status);
}
