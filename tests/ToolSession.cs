using System.IO.Pipelines;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using TELTATRO.VideoProducerContext.Host;

namespace TELTATRO.VideoProducerContext.Tests;

/// <summary>A started server, joined by the start's own registration, and a client that calls its tools over the
/// MCP protocol, as a user's agent does over stdio.</summary>
public sealed class ToolSession : IAsyncDisposable
{
    private readonly IHost _host;
    private readonly McpClient _client;

    private ToolSession(IHost host, McpClient client) => (_host, _client) = (host, client);

    public static async Task<ToolSession> Start(string folder, Guid? project, Guid? presentation = null,
        Action<IServiceCollection>? more = null)
    {
        var settings = new HostSettings(Path.Combine(folder, "data"), Path.Combine(folder, "media"), project,
            project is null ? "" : "Project " + project, presentation);
        Directory.CreateDirectory(settings.MediaFolder);
        var toServer = new Pipe();
        var toClient = new Pipe();
        var builder = Microsoft.Extensions.Hosting.Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings());
        VideoProducerHost.Register(builder.Services, settings)
            .WithStreamServerTransport(toServer.Reader.AsStream(), toClient.Writer.AsStream());
        more?.Invoke(builder.Services);
        var host = builder.Build();
        await host.StartAsync();
        var client = await McpClient.CreateAsync(new StreamClientTransport(toServer.Writer.AsStream(), toClient.Reader.AsStream()));
        return new ToolSession(host, client);
    }

    public async Task<List<string>> ToolNames() => [.. (await _client.ListToolsAsync()).Select(tool => tool.Name)];

    /// <summary>Calls a tool with JSON arguments and returns its reply; a reply marked as an error throws with its text.</summary>
    public async Task<JsonNode> Call(string tool, string arguments = "{}")
    {
        var values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(arguments)!
            .ToDictionary(pair => pair.Key, pair => (object?)pair.Value);
        var result = await _client.CallToolAsync(tool, values);
        var text = string.Concat(result.Content.OfType<TextContentBlock>().Select(block => block.Text));
        if (result.IsError == true)
            throw new ToolRefused(text);
        return JsonNode.Parse(text)!;
    }

    /// <summary>The text of a call the tool refuses.</summary>
    public async Task<string> Refusal(string tool, string arguments = "{}") =>
        (await Assert.ThrowsAsync<ToolRefused>(() => Call(tool, arguments))).Message;

    public async ValueTask DisposeAsync()
    {
        await _client.DisposeAsync();
        await _host.StopAsync();
        _host.Dispose();
    }

    public sealed class ToolRefused(string message) : Exception(message);
}
