/*
 * Signs a test user in to the backend through the OAuth2 authorization-code flow with PKCE, then
 * wraps an HttpClient that carries the resulting bearer token. Tests use it to act on the API as a
 * second party alongside the app. SignIn must come first, because only SignIn sets the
 * Authorization header that the request helpers rely on.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QualaRen.Tests;

/// <summary>
/// Another user at the backend, signed in through the sign-in stand-in's own endpoints.
/// </summary>
public sealed class Api : IDisposable
{
    const string Base = "https://localhost:7138";
    const string Tenant = "4f6a1c2e-8b3d-4e5f-9a7b-2c1d0e9f8a6b";
    /// <summary>
    /// Redirects are switched off so the authorize call's redirect answer can be read, since its
    /// Location header holds the code.
    /// </summary>
    readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false });

    public static async Task<Api> SignIn(string user)
    {
        var api = new Api();
        // 32 random bytes give a 64-character hex verifier. The challenge is its SHA-256 in
        // base64url without padding, which is the S256 form of PKCE.
        string verifier = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        string challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var page = await api.http.GetAsync($"{Base}/{Tenant}/oauth2/v2.0/authorize?client_id=test&response_type=code&redirect_uri=http://localhost/&state=1&code_challenge={challenge}&username={user}");
        // Location is assumed present, so an answer that is not a redirect throws here.
        string code = Regex.Match(page.Headers.Location!.Query, "code=([^&]+)").Groups[1].Value;
        var token = await api.http.PostAsync($"{Base}/{Tenant}/oauth2/v2.0/token", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["grant_type"] = "authorization_code", ["code"] = Uri.UnescapeDataString(code), ["code_verifier"] = verifier }));
        string accessToken = JsonDocument.Parse(await token.Content.ReadAsStringAsync()).RootElement.GetProperty("access_token").GetString();
        api.http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return api;
    }

    public Task<HttpResponseMessage> Get(string path) => http.GetAsync(Base + path);
    public Task<HttpResponseMessage> Post(string path, object body) => http.PostAsJsonAsync(Base + path, body);
    public Task<HttpResponseMessage> Put(string path, object body) => http.PutAsJsonAsync(Base + path, body);
    public Task<HttpResponseMessage> Delete(string path) => http.DeleteAsync(Base + path);
    /// <summary>
    /// Parses the body whatever the status, so a body that is not JSON throws.
    /// </summary>
    public async Task<JsonElement> Json(string path) => JsonDocument.Parse(await (await Get(path)).Content.ReadAsStringAsync()).RootElement;

    public void Dispose() => http.Dispose();
}
