/*
 * Serves the files under a root folder as a bucket's list, get and head operations, after checking
 * a session token and a SigV4 signature.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

using Microsoft.AspNetCore.Http.Features;

namespace ServiceStandIn;

/// <summary>
/// Stand-in for the object storage (S3, virtual-host style: the bucket is the root). The objects
/// are the files under a folder; ListObjectsV2, GetObject and HeadObject are served to requests
/// signed (SigV4, eu-west-1, s3) with a session that the token stand-in issued.
/// </summary>
public sealed class ObjectStorage
{
    private const string region = "eu-west-1";
    private const string service = "s3";
    private const string metaFolder = ".meta";
    private static readonly XNamespace ns = "http://s3.amazonaws.com/doc/2006-03-01/";
    private readonly string root;
    /// <summary>
    /// The page size is fixed at construction and the max-keys query parameter is ignored, whereas
    /// S3 ListObjectsV2 returns at most max-keys keys per page.
    /// </summary>
    private readonly int pageSize;
    private readonly TokenService tokenService;

    public ObjectStorage(string root, int pageSize, TokenService tokenService)
    {
        this.root = root;
        this.pageSize = pageSize;
        this.tokenService = tokenService;
    }

    public async Task HandleAsync(HttpContext context)
    {
        var request = context.Request;
        var rawTarget = context.Features.Get<IHttpRequestFeature>().RawTarget;
        var rawPath = rawTarget.Split('?')[0];
        var denial = authorize(request, rawPath);
        if (denial != null)
        {
            await writeError(context, 403, denial);
            return;
        }

        var key = Uri.UnescapeDataString(rawPath.TrimStart('/'));
        if (key.Length == 0 && request.Method == "GET" && request.Query["list-type"] == "2")
        {
            context.Response.ContentType = "application/xml";
            await context.Response.WriteAsync(list(request.Query).ToString());
            return;
        }

        var file = Path.GetFullPath(Path.Combine(root, key));
        if (key.Length == 0 || !file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
        {
            await writeError(context, 404, "NoSuchKey");
            return;
        }

        var originalName = Path.Combine(root, metaFolder, key);
        if (File.Exists(originalName))
        {
            // BASE64URL of the UTF-8 name, padding kept.
            context.Response.Headers["x-amz-meta-file-name"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(File.ReadAllText(originalName).Trim()))
                .Replace('+', '-').Replace('/', '_');
        }

        // Only the content type, the length and the file-name metadata header are sent, without
        // the ETag and Last-Modified headers or the Range support that S3 GetObject and HeadObject
        // provide.
        context.Response.ContentType = "application/octet-stream";
        context.Response.ContentLength = new FileInfo(file).Length;
        if (request.Method == "GET")
        {
            await context.Response.SendFileAsync(file);
        }
    }

    /// <summary>
    /// Checks the session token and the SigV4 signature; the error code when refused, else null.
    /// </summary>
    private string authorize(HttpRequest request, string rawPath)
    {
        var session = tokenService.FindSession(request.Headers["x-amz-security-token"]);
        if (session == null)
        {
            return "InvalidToken";
        }

        // AWS4-HMAC-SHA256 Credential=<key id>/<date>/<region>/<service>/aws4_request, SignedHeaders=a;b, Signature=<hex>
        var authorization = request.Headers.Authorization.ToString();
        var fields = authorization.Split(' ', 2).Skip(1).SelectMany(x => x.Split(',')).Select(x => x.Trim().Split('=', 2))
            .Where(x => x.Length == 2).ToDictionary(x => x[0], x => x[1]);
        if (!authorization.StartsWith("AWS4-HMAC-SHA256 ") || !fields.TryGetValue("Credential", out var credential)
            || !fields.TryGetValue("SignedHeaders", out var signedHeaders) || !fields.TryGetValue("Signature", out var signature))
        {
            return "AccessDenied";
        }

        var scope = credential.Split('/');
        if (scope.Length != 5 || scope[0] != session.AccessKeyId || scope[2] != region || scope[3] != service || scope[4] != "aws4_request")
        {
            return "InvalidAccessKeyId";
        }

        var canonicalQuery = string.Join("&", request.QueryString.Value?.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Split('=', 2))
            .Select(x => (name: encode(WebUtility.UrlDecode(x[0])), value: encode(WebUtility.UrlDecode(x.Length > 1 ? x[1] : string.Empty))))
            .OrderBy(x => x.name, StringComparer.Ordinal).ThenBy(x => x.value, StringComparer.Ordinal)
            .Select(x => x.name + "=" + x.value) ?? Array.Empty<string>());
        var canonicalHeaders = string.Concat(signedHeaders.Split(';').Select(name => name + ":" + string.Join(",", request.Headers[name].Select(v => v.Trim())) + "\n"));
        var canonicalRequest = string.Join("\n", request.Method, rawPath, canonicalQuery, canonicalHeaders, signedHeaders, request.Headers["x-amz-content-sha256"].ToString());

        // x-amz-date only goes into the string to sign and is never compared with the clock,
        // whereas S3 rejects requests whose time is too far from its own.
        var date = request.Headers["x-amz-date"].ToString();
        var stringToSign = string.Join("\n", "AWS4-HMAC-SHA256", date, string.Join("/", scope.Skip(1)), Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest))));
        var signingKey = new[] { scope[1], region, service, "aws4_request" }.Aggregate(Encoding.UTF8.GetBytes("AWS4" + session.SecretAccessKey), (key, part) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(part)));
        var expected = Convert.ToHexStringLower(HMACSHA256.HashData(signingKey, Encoding.UTF8.GetBytes(stringToSign)));
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(signature)) ? null : "SignatureDoesNotMatch";
    }

    /// <summary>
    /// ListObjectsV2: keys in ordinal order, grouped by the delimiter into common prefixes, in pages.
    /// </summary>
    private XElement list(IQueryCollection query)
    {
        var prefix = query["prefix"].ToString();
        var delimiter = query["delimiter"].ToString();
        var token = query["continuation-token"].ToString();
        var after = token.Length > 0 ? Encoding.UTF8.GetString(Convert.FromHexString(token)) : query["start-after"].ToString();
        var urlEncoded = query["encoding-type"] == "url";
        Func<string, string> show = text => urlEncoded ? string.Join("/", text.Split('/').Select(encode)) : text;

        var keys = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/'))
            .Where(key => key.StartsWith(prefix, StringComparison.Ordinal) && !key.StartsWith(metaFolder + "/", StringComparison.Ordinal))
            .OrderBy(key => key, StringComparer.Ordinal);
        var entries = new List<(string Key, bool IsPrefix)>();
        var truncated = false;
        foreach (var key in keys)
        {
            if (after.Length > 0 && string.CompareOrdinal(key, after) <= 0)
            {
                continue;
            }

            var cut = delimiter.Length > 0 ? key.IndexOf(delimiter, prefix.Length, StringComparison.Ordinal) : -1;
            var entry = cut < 0 ? (key, false) : (key.Substring(0, cut + delimiter.Length), true);
            if ((entry.Item2 && after.StartsWith(entry.Item1, StringComparison.Ordinal)) || (entries.Count > 0 && entries[^1].Key == entry.Item1))
            {
                continue;
            }

            if (entries.Count == pageSize)
            {
                truncated = true;
                break;
            }

            entries.Add(entry);
        }

        var result = new XElement(ns + "ListBucketResult",
            new XElement(ns + "Name", "peltavia"),
            new XElement(ns + "Prefix", show(prefix)),
            new XElement(ns + "KeyCount", entries.Count),
            new XElement(ns + "MaxKeys", pageSize),
            new XElement(ns + "IsTruncated", truncated ? "true" : "false"));
        if (delimiter.Length > 0)
        {
            result.Add(new XElement(ns + "Delimiter", show(delimiter)));
        }

        if (truncated)
        {
            result.Add(new XElement(ns + "NextContinuationToken", Convert.ToHexString(Encoding.UTF8.GetBytes(entries[^1].Key))));
        }

        foreach (var (key, isPrefix) in entries)
        {
            if (isPrefix)
            {
                result.Add(new XElement(ns + "CommonPrefixes", new XElement(ns + "Prefix", show(key))));
                continue;
            }

            var file = Path.Combine(root, key);
            using var stream = File.OpenRead(file);
            result.Add(new XElement(ns + "Contents",
                new XElement(ns + "Key", show(key)),
                new XElement(ns + "LastModified", File.GetLastWriteTimeUtc(file).ToString("yyyy-MM-ddTHH:mm:ss.fffZ")),
                new XElement(ns + "ETag", "\"" + Convert.ToHexStringLower(MD5.HashData(stream)) + "\""),
                new XElement(ns + "Size", stream.Length),
                new XElement(ns + "StorageClass", "STANDARD")));
        }

        return result;
    }

    /// <summary>
    /// RFC 3986 encoding: everything but the unreserved characters, upper-case hex.
    /// </summary>
    private static string encode(string text) => Uri.EscapeDataString(text);

    private static async Task writeError(HttpContext context, int status, string code)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/xml";
        if (context.Request.Method != "HEAD")
        {
            // The error body holds only Code, while S3 error documents also carry Message and
            // RequestId.
            await context.Response.WriteAsync(new XElement("Error", new XElement("Code", code)).ToString());
        }
    }
}
