// The start: does the agent's part for one JSON request. It starts the telemetry collector and one
// stand-in diagnostic plugin per entry of Plugins, asks the collector for telemetry through
// ITelemetryCollector, prints the result and stops the plugins again.
// Usage: dotnet run --project example -- example/request.json
using System.Text.Json;
using System.Text.Json.Serialization;
using StandIns;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Diagnostics.TelemetryCollector.Interfaces;
using Torritix.TechHub.Diagnostics.TelemetryCollectorPlugin;

var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
Request request = JsonSerializer.Deserialize<Request>(File.ReadAllText(args[0]), options)!;

var agent = new Agent();
var collector = new TelemetryCollectorPlugin(agent);
IAgentPlugin[] plugins = [collector, .. request.Plugins.Select(p => new DiagnosticPlugin(p.Guid, p.Devices))];
agent.PluginManager.StartPlugins(plugins);

var (telemetry, matchedTelemetry, allInfo, resultStatus) = await ((ITelemetryCollector)collector)
    .GetTelemetryDataAsync(request.PluginIDs!, request.SearchParams!, CancellationToken.None);

Console.WriteLine($"ResultStatus: {resultStatus}");
PrintDevices("Telemetry", telemetry);
PrintDevices("MatchedTelemetry", matchedTelemetry);
Console.WriteLine("AllInfo:");
Console.Write(allInfo);

agent.PluginManager.StopPlugins(plugins);

static void PrintDevices(string title, List<CommodityDataCommonFormat> devices)
{
    Console.WriteLine($"{title}:");
    foreach (CommodityDataCommonFormat device in devices) Console.WriteLine($"  {device.Name} ({device.DeviceType})");
}

record Request(List<PluginEntry> Plugins, List<Guid>? PluginIDs, List<SearchParam>? SearchParams);

record PluginEntry(Guid Guid, List<CommodityDataCommonFormat> Devices);
