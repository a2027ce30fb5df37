// Stand-in for the product's common library: device telemetry, plug-in information and the diagnostic plug-in interface.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Torritix.TechHub.Common
{
    public enum DeviceType
    {
        Battery,
        Processor,
        Memory,
        Storage,
        Display,
        Network
    }

    /// <summary>One device as a diagnostic plug-in reports it. Searches read these properties by name.</summary>
    public class CommodityDataCommonFormat
    {
        public DeviceType DeviceType { get; set; }
        public string Name { get; set; } = string.Empty;
        public string PPID { get; set; } = string.Empty;
        public string DeviceItemId { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public bool IsTestable { get; set; }
        public List<string> Capability { get; set; } = [];
        public List<Property> Properties { get; set; } = [];
    }

    /// <summary>A named list of values, with properties nested under it to any depth.</summary>
    public class Property
    {
        public string? Key { get; set; }
        public List<string> Value { get; set; } = [];
        public List<Property> Properties { get; set; } = [];
    }
}

namespace Torritix.TechHub.Common.Diagnostics.PluginInformation
{
    public class AgentPluginInfo
    {
        public string? PluginName { get; set; }
        public Guid PluginGuid { get; set; }
        public string? PluginVersion { get; set; }
        public string? PluginDescription { get; set; }
        public bool PluginEnabled { get; set; }
        public string? PluginApiVersion { get; set; }
    }

    public static class Diagnostics
    {
        public static class TelemetryCollectorPlugin
        {
            public static readonly Guid Guid = new("6b30d5eb-1856-43a6-850d-cef696069739");
        }
    }
}

namespace Torritix.TechHub.Common.PluginInterfaces.Instrumentation
{
    public interface IDiagnostic
    {
        List<Torritix.TechHub.Common.CommodityDataCommonFormat>? CollectData(CancellationToken cancellationToken);
    }
}
