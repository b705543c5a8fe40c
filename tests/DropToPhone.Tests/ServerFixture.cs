/*
 * Starts one TransferServer before the "server" collection's tests and disposes of it after them,
 * with an HttpClient aimed at its fixed port and a temp folder for test input. Write creates files
 * in that folder, Drop and Post send POSTs and parse the JSON reply, and Current reads /current.
 * Disposal deletes the folder and everything tests wrote there.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace DropToPhone.Tests;

/// <summary>One real TransferServer on 127.0.0.1:17890, shared by every test; they run one at a time.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public TransferServer Server { get; } = new();
    public HttpClient Http { get; } = new() { BaseAddress = new Uri($"http://127.0.0.1:{TransferServer.Port}") };
    public string Folder { get; } = Directory.CreateTempSubdirectory("droptophone-tests-").FullName;

    /// <summary>
    /// The server must be listening before any test sends a request.
    /// </summary>
    public Task InitializeAsync() => Server.StartAsync();

    public Task DisposeAsync()
    {
        Server.Dispose();
        Http.Dispose();
        Directory.Delete(Folder, recursive: true);
        return Task.CompletedTask;
    }

    public string Write(string name, string text)
    {
        var path = Path.Combine(Folder, name);
        // Creates parent folders, so names such as "many/0.txt" work.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>POST /debug/drop?path=, as the window's drop would publish.</summary>
    public Task<(HttpStatusCode Status, JsonNode Body)> Drop(string path) =>
        Post("/debug/drop?path=" + Uri.EscapeDataString(path));

    public async Task<(HttpStatusCode Status, JsonNode Body)> Post(string url, HttpContent? content = null)
    {
        using var response = await Http.PostAsync(url, content);
        // The body is always parsed as JSON, because the error paths return JSON with an "error"
        // field.
        return (response.StatusCode, JsonNode.Parse(await response.Content.ReadAsStringAsync())!);
    }

    public async Task<JsonNode> Current() => JsonNode.Parse(await Http.GetStringAsync("/current"))!;
}

/// <summary>
/// Ties the "server" name to the fixture, so xUnit shares one instance among classes marked with
/// that collection.
/// </summary>
[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>
{
}
