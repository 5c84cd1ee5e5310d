/*
 * Each factory gets a fresh temporary root holding its database file and its drop and files
 * folders, unless a root is passed in to share one. Caller settings override these defaults before
 * ConfigureWebHost applies them to the host. The helpers read the database through a scope, build
 * authenticated clients, register users, pick ports and parse JSON responses.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using DocImageSort.Api.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace DocImageSort.Api.Tests;

/// <summary>
/// The program as Program.cs builds it, on a SQLite file and folders of its own, with extra
/// settings laid over appsettings.json.
/// </summary>
public class ApiFactory : WebApplicationFactory<Program>
{
    public string Root { get; }
    private readonly Dictionary<string, string?> _settings;

    public ApiFactory(Dictionary<string, string?>? settings = null, string? root = null)
    {
        Root = root ?? Directory.CreateTempSubdirectory("dis-test-").FullName;
        _settings = new()
        {
            ["ConnectionStrings:DefaultConnection"] = $"Data Source={Path.Combine(Root, "app.db")};Pooling=False",
            ["DropFolder:Path"]  = Path.Combine(Root, "drop"),
            ["FilesFolder:Path"] = Path.Combine(Root, "files"),
        };
        // Caller entries replace defaults of the same key, and a null value is kept rather than
        // dropped.
        foreach (var (k, v) in settings ?? []) _settings[k] = v;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        foreach (var (k, v) in _settings) builder.UseSetting(k, v);
    }

    public T Db<T>(Func<AppDbContext, T> read)
    {
        // The context lives only inside this scope, so read must return materialized data, not a
        // lazy query.
        using var scope = Services.CreateScope();
        return read(scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    public HttpClient ClientWith(string token)
    {
        // The first CreateClient call starts the in-memory server.
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>Registers through the API and returns the token, with the password "Passw0rd!".</summary>
    public async Task<string> RegisterAsync(string email, string firstName = "Ann")
    {
        var res = await CreateClient().PostAsJsonAsync("/api/auth/register",
            new { firstName, lastName = "Lee", email, password = "Passw0rd!" });
        res.EnsureSuccessStatusCode();
        return (await Json(res)).GetProperty("token").GetString()!;
    }

    /// <summary>A loopback port that nothing listens on at the moment it is returned.</summary>
    public static int FreePort()
    {
        // Port 0 lets the operating system choose a free port. Once Stop releases it, another
        // process may take it before the test uses it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static async Task<JsonElement> Json(HttpResponseMessage res) =>
        JsonDocument.Parse(await res.Content.ReadAsStringAsync()).RootElement;
}
