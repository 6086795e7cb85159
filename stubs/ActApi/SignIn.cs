// Stands in for Azure AD sign-in: the OAuth2 authorize and token endpoints that MSAL calls, signing
// in the seeded users, and the bearer check of the API (only tokens issued here are accepted).
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;

namespace ActApi;

public class Tokens(string keyFile)
{
    // Kept in a file, so the phones' stored sign-ins outlive a restart of this server, as Azure AD's do.
    private readonly byte[] key = File.Exists(keyFile) ? File.ReadAllBytes(keyFile) : Save(keyFile, RandomNumberGenerator.GetBytes(32));
    private readonly ConcurrentDictionary<string, (string User, string Challenge)> codes = new();

    static byte[] Save(string file, byte[] bytes)
    {
        File.WriteAllBytes(file, bytes);
        return bytes;
    }

    static string B64(byte[] bytes) => WebEncoders.Base64UrlEncode(bytes);
    static string B64(object value) => B64(JsonSerializer.SerializeToUtf8Bytes(value));

    /// <summary>
    /// header.payload.signature, signed with the key.
    /// </summary>
    public string Sign(Dictionary<string, object> claims)
    {
        string unsigned = B64(new { alg = "HS256", typ = "JWT" }) + "." + B64(claims);
        return unsigned + "." + B64(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(unsigned)));
    }

    /// <summary>
    /// The user of a token of the given use ("access" or "refresh"), or null when the token is not
    /// one of ours, is of another use or has expired.
    /// </summary>
    public string Validate(string token, string use)
    {
        var parts = token?.Split('.');
        if (parts?.Length != 3)
            return null;
        var expected = HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
        byte[] given;
        try { given = WebEncoders.Base64UrlDecode(parts[2]); } catch (FormatException) { return null; }
        if (!CryptographicOperations.FixedTimeEquals(expected, given))
            return null;
        var claims = JsonSerializer.Deserialize<JsonElement>(WebEncoders.Base64UrlDecode(parts[1]));
        if (claims.GetProperty("use").GetString() != use || claims.GetProperty("exp").GetInt64() < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            return null;
        return claims.GetProperty("preferred_username").GetString();
    }

    public string NewCode(string user, string challenge)
    {
        string code = B64(RandomNumberGenerator.GetBytes(24));
        codes[code] = (user, challenge);
        return code;
    }

    /// <summary>
    /// Takes a code once; the PKCE verifier must hash to the challenge it was issued with.
    /// </summary>
    public string RedeemCode(string code, string verifier)
    {
        if (code == null || !codes.TryRemove(code, out var entry))
            return null;
        if (!string.IsNullOrEmpty(entry.Challenge) && B64(SHA256.HashData(Encoding.ASCII.GetBytes(verifier ?? ""))) != entry.Challenge)
            return null;
        return entry.User;
    }

    public static Guid UserObjectId(string user) => new(MD5.HashData(Encoding.UTF8.GetBytes(user)));

    public object TokenResponse(SeedUser user, SeedData seed, string scope, string issuer)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string oid = UserObjectId(user.Username).ToString();
        Dictionary<string, object> Claims(string use, long lifetime) => new()
        {
            ["use"] = use, ["iss"] = issuer, ["aud"] = seed.ClientId, ["iat"] = now, ["nbf"] = now, ["exp"] = now + lifetime,
            ["sub"] = oid, ["oid"] = oid, ["tid"] = seed.TenantId, ["name"] = user.DisplayName,
            ["preferred_username"] = user.Username, ["ver"] = "2.0"
        };
        return new Dictionary<string, object>
        {
            ["token_type"] = "Bearer",
            ["scope"] = scope,
            ["expires_in"] = 3600,
            ["ext_expires_in"] = 3600,
            ["access_token"] = Sign(Claims("access", 3600)),
            ["refresh_token"] = Sign(Claims("refresh", 30 * 24 * 3600)),
            ["id_token"] = Sign(Claims("id", 3600)),
            ["client_info"] = B64(new { uid = oid, utid = seed.TenantId })
        };
    }
}

public static class SignInEndpoints
{
    public static void MapSignIn(this WebApplication app, Store store, Tokens tokens)
    {
        string tenant = store.Seed.TenantId;
        string Issuer(HttpRequest r) => $"{r.Scheme}://{r.Host}/{tenant}/v2.0";

        // The sign-in page: without a username it shows the form, with a known one it sends the
        // browser back to the app's redirect URI with a code.
        app.MapGet($"/{tenant}/oauth2/v2.0/authorize", (HttpRequest r) =>
        {
            var q = r.Query;
            string username = q["username"];
            if (string.IsNullOrEmpty(username) || store.User(username) == null)
            {
                var hidden = string.Concat(q.Where(p => p.Key != "username").Select(p =>
                    $"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(p.Key)}\" value=\"{WebUtility.HtmlEncode(p.Value.ToString())}\"/>"));
                string error = string.IsNullOrEmpty(username) ? "" : "<p>Unknown user</p>";
                return Results.Content($"<html><body><h1>Sign in</h1>{error}<form method=\"get\">{hidden}<input name=\"username\"/><button type=\"submit\">Sign in</button></form></body></html>", "text/html");
            }
            store.Log("sign-in", username);
            var answer = new Dictionary<string, string> { ["code"] = tokens.NewCode(username, q["code_challenge"]), ["state"] = q["state"] };
            if (q["response_mode"] == "form_post")
            {
                var fields = string.Concat(answer.Select(p => $"<input type=\"hidden\" name=\"{p.Key}\" value=\"{WebUtility.HtmlEncode(p.Value)}\"/>"));
                return Results.Content($"<html><body onload=\"document.forms[0].submit()\"><form method=\"post\" action=\"{WebUtility.HtmlEncode(q["redirect_uri"])}\">{fields}</form></body></html>", "text/html");
            }
            return Results.Redirect(QueryHelpers.AddQueryString(q["redirect_uri"].ToString(), answer));
        });

        app.MapPost($"/{tenant}/oauth2/v2.0/token", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            string user = form["grant_type"] == "refresh_token"
                ? tokens.Validate(form["refresh_token"], "refresh")
                : tokens.RedeemCode(form["code"], form["code_verifier"]);
            if (user == null || store.User(user) == null)
                return Results.Json(new { error = "invalid_grant", error_description = "The code or refresh token is not valid." }, statusCode: 400);
            return Results.Json(tokens.TokenResponse(store.User(user), store.Seed, form["scope"], Issuer(r)));
        });

        // The API and the hub answer only to a bearer token issued above.
        app.Use(async (context, next) =>
        {
            string path = context.Request.Path.Value ?? "";
            if (path.StartsWith($"/{tenant}/") || path.StartsWith("/Ping"))
            {
                await next();
                return;
            }
            string header = context.Request.Headers.Authorization;
            string token = header?.StartsWith("Bearer ") == true ? header[7..] : context.Request.Query["access_token"];
            var user = store.User(tokens.Validate(token, "access"));
            if (user == null)
            {
                context.Response.StatusCode = 401;
                return;
            }
            context.Items["user"] = user;
            context.User = new System.Security.Claims.ClaimsPrincipal(new System.Security.Claims.ClaimsIdentity(
                new[] { new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.Name, user.Username) }, "Bearer"));
            await next();
        });
    }

    public static SeedUser SeedUser(this HttpContext context) => (SeedUser)context.Items["user"];
}
