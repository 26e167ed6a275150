using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TELTATRO.VideoProducerContext.Host;

// The start: runs the video producer's tools as an MCP server over standard input and output.
var settings = HostSettings.Read(args, Environment.GetEnvironmentVariables());
var builder = Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings());
// Standard output is the MCP channel, so every log line goes to standard error.
builder.Logging.AddConsole(console => console.LogToStandardErrorThreshold = LogLevel.Trace);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
VideoProducerHost.Register(builder.Services, settings).WithStdioServerTransport();
await builder.Build().RunAsync();
