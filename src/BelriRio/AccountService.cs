using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelriRio;

public sealed class AccountService : IDisposable
{
    private HttpClient _http = NewClient($"http://127.0.0.1:{LauncherSettings.DefaultAccountPort}");

    public static string HashPassword(string password) =>
        Convert.ToBase64String(System.Security.Cryptography.SHA512.HashData(Encoding.UTF8.GetBytes(password)));

    public void UseServer(string host, int accountPort)
    {
        int port = accountPort > 0 ? accountPort : LauncherSettings.DefaultAccountPort;
        string h = string.IsNullOrWhiteSpace(host) ? "127.0.0.1" : host.Trim();
        // Passwords leave this PC only over TLS; the local stack answers plain HTTP.
        string scheme = new LauncherSettings { ServerHost = h }.IsLocalServer() ? "http" : "https";
        _http.Dispose();
        _http = NewClient($"{scheme}://{h}:{port}");
    }

    private static HttpClient NewClient(string baseAddress) => new HttpClient
    {
        BaseAddress = new Uri(baseAddress),
        Timeout = TimeSpan.FromSeconds(20),
        DefaultRequestHeaders = { ExpectContinue = false },
    };

    public async Task<LoginResult> SignInAsync(string username, string password, CancellationToken ct = default)
    {
        LoginResult result = await VerifyAsync(username, password, ct);
        if (result is LoginResult.Ok or
            LoginResult.WrongPassword or LoginResult.Locked or LoginResult.Invalid or LoginResult.Unreachable)
        {
            return result;
        }
        RegisterResult made = await RegisterAsync(username, password, ct);
        if (made == RegisterResult.Unreachable)
        {
            return LoginResult.Unreachable;
        }
        if (made == RegisterResult.Invalid)
        {
            return LoginResult.Invalid;
        }
        return await VerifyAsync(username, password, ct);
    }

    public async Task<LoginResult> VerifyAsync(string username, string password, CancellationToken ct = default)
    {
        try
        {
            using HttpResponseMessage response = await PostJsonAsync(
                "/v1/login",
                new { username, password },
                ct);
            JsonNode? body = await ReadAsync(response, ct);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                return ErrorOf(body) == "no_such_account" ? LoginResult.NoSuchAccount : LoginResult.WrongPassword;
            }
            if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
                return LoginResult.Invalid;
            }
            if (!response.IsSuccessStatusCode || body?["ok"]?.GetValue<bool>() != true)
            {
                return LoginResult.Unreachable;
            }
            return body["locked"]?.GetValue<bool>() == true ? LoginResult.Locked : LoginResult.Ok;
        }
        catch (Exception)
        {
            return LoginResult.Unreachable;
        }
    }

    public async Task<ulong?> AccountIdAsync(string username, string password, CancellationToken ct = default)
    {
        try
        {
            using HttpResponseMessage response = await PostJsonAsync(
                "/v1/login",
                new { username, password },
                ct);
            JsonNode? body = await ReadAsync(response, ct);
            if (!response.IsSuccessStatusCode || body == null)
            {
                return null;
            }
            JsonNode? id = body["accountId"];
            if (id == null)
            {
                return null;
            }
            try
            {
                return id.GetValue<ulong>();
            }
            catch (InvalidOperationException)
            {
                try
                {
                    return (ulong)id.GetValue<long>();
                }
                catch (InvalidOperationException)
                {
                    return ulong.TryParse(id.ToString().Trim('"'), out ulong value) ? value : null;
                }
            }
        }
        catch
        {
            return null;
        }
    }

    public async Task<RegisterResult> RegisterAsync(string username, string password, CancellationToken ct = default)
    {
        try
        {
            using HttpResponseMessage response = await PostJsonAsync(
                "/v1/register",
                new { username, password },
                ct);
            JsonNode? body = await ReadAsync(response, ct);
            if (response.StatusCode == System.Net.HttpStatusCode.Conflict || ErrorOf(body) == "taken")
            {
                return RegisterResult.NameTaken;
            }
            if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
                return RegisterResult.Invalid;
            }
            if (!response.IsSuccessStatusCode || body?["ok"]?.GetValue<bool>() != true)
            {
                return RegisterResult.Unreachable;
            }
            return RegisterResult.Created;
        }
        catch
        {
            return RegisterResult.Unreachable;
        }
    }

    public async Task<bool> IsDatabaseReadyAsync(CancellationToken ct = default)
    {
        try
        {
            using HttpResponseMessage response = await _http.GetAsync("/v1/health", ct);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    private Task<HttpResponseMessage> PostJsonAsync(string path, object payload, CancellationToken ct)
    {
        string json = JsonSerializer.Serialize(payload);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        return _http.PostAsync(path, content, ct);
    }

    private static async Task<JsonNode?> ReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        string text = await response.Content.ReadAsStringAsync(ct);
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        try
        {
            return JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string ErrorOf(JsonNode? body) => body?["error"]?.GetValue<string>() ?? "";

    public void Dispose() => _http.Dispose();
}
