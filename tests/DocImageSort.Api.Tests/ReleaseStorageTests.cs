/*
 * Starts an Azurite blob emulator as a child process, shared by the whole test class, and checks
 * release uploads and the latest-release lookup through AzureBlobService. InitializeAsync finds
 * the repository root by walking up to the solution file and launches azurite-blob on a free port
 * with a new temporary data folder. It then waits until the port accepts TCP connections and only
 * after that publishes the connection string. Api(container) gives each test its own API host
 * bound to a container, and DisposeAsync kills the process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Azure.Storage.Blobs;
using DocImageSort.Api.Services;
using DocImageSort.Api.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace DocImageSort.Api.Tests;

/// <summary>Azurite (installed into stubs/ by npm) on a free loopback port with a folder of its own.</summary>
public sealed class AzuriteFactory : IAsyncLifetime
{
    private Process? _azurite;
    public string ConnectionString { get; private set; } = "";

    public async Task InitializeAsync()
    {
        var port = ApiFactory.FreePort();

        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "DocImageSort.slnx"))) root = Path.GetDirectoryName(root)!;
        var start = new ProcessStartInfo(Path.Combine(root, "stubs", "node_modules", ".bin", "azurite-blob"))
        {
            ArgumentList = { "--blobHost", "127.0.0.1", "--blobPort", port.ToString(), "--skipApiVersionCheck",
                             "--location", Directory.CreateTempSubdirectory("azurite-").FullName },
            RedirectStandardOutput = true,
        };
        _azurite = Process.Start(start)!;
        // The redirected output is read and discarded so a full pipe cannot stall the emulator.
        _ = _azurite.StandardOutput.ReadToEndAsync();

        // Makes up to 151 attempts 200 ms apart, about thirty seconds. The filter lets the
        // connection failure at i = 150 escape.
        for (var i = 0; ; i++, await Task.Delay(200))
        {
            try { using var probe = new TcpClient(); await probe.ConnectAsync(IPAddress.Loopback, port); break; }
            catch (SocketException) when (i < 150) { }
        }
        // Azurite's published development account.
        ConnectionString = "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;" +
            "AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;" +
            $"BlobEndpoint=http://127.0.0.1:{port}/devstoreaccount1;";
    }

    /// <summary>
    /// Each call returns a new host that the caller disposes.
    /// </summary>
    public ApiFactory Api(string container) => new(new()
    {
        ["AzureBlob:ConnectionString"] = ConnectionString, ["AzureBlob:ContainerName"] = container,
    });

    public Task DisposeAsync()
    {
        // Kills the whole tree so any process the launcher started also ends.
        _azurite?.Kill(entireProcessTree: true);
        return Task.CompletedTask;
    }
}

public class ReleaseStorageTests(AzuriteFactory azurite) : IClassFixture<AzuriteFactory>
{
    private static string TempFile(string name)
    {
        // A fresh folder per call, with the file content equal to its name so the downloaded blob
        // can be compared with it.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        File.WriteAllText(path, name);
        return path;
    }

    [Fact]
    public async Task Uploads_land_in_the_container_and_latest_is_the_highest_version()
    {
        // The container is created through the SDK, because the second test shows that uploads to
        // a missing container fail.
        var container = new BlobContainerClient(azurite.ConnectionString, "releases");
        await container.CreateAsync();
        using var api = azurite.Api("releases");
        var blobs = Assert.IsType<AzureBlobService>(api.Services.GetRequiredService<IAzureBlobService>());

        var urls = new Dictionary<string, string>();
        // notes.txt carries no version. An ordinal string comparison would rank "1.9.0" above
        // "1.10.0", so the expected latest of 1.10.0 requires a numeric comparison.
        foreach (var name in new[] { "app-v1.9.0.zip", "app-v1.10.0.zip", "notes.txt" })
        {
            urls[name] = await blobs.UploadReleaseAsync(TempFile(name), name);
            Assert.EndsWith($"/devstoreaccount1/releases/{name}", urls[name]);
            var stored = await container.GetBlobClient(name).DownloadContentAsync();
            Assert.Equal(name, stored.Value.Content.ToString());
        }

        // The result is a (version, url) pair.
        Assert.Equal(("1.10.0", urls["app-v1.10.0.zip"]), await blobs.GetLatestReleaseAsync());
    }

    [Fact]
    public async Task Missing_container_gives_no_release_and_refuses_uploads()
    {
        // The container is never created, and its distinct name keeps it apart from the other test
        // on the shared emulator.
        using var api = azurite.Api("not-created");
        var blobs = api.Services.GetRequiredService<IAzureBlobService>();

        Assert.Equal((null, null), await blobs.GetLatestReleaseAsync());
        await Assert.ThrowsAsync<Azure.RequestFailedException>(() => blobs.UploadReleaseAsync(TempFile("app-v2.0.0.zip"), "app-v2.0.0.zip"));
    }
}
