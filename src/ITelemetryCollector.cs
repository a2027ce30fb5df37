using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Torritix.TechHub.Common;

namespace Torritix.TechHub.Diagnostics.TelemetryCollector.Interfaces
{
    /// <summary>
    /// The telemetry collector's published interface, called by the agent's other plugins.
    /// </summary>
    public interface ITelemetryCollector
    {
        /// <summary>
        /// Collects the devices of the given diagnostic plugins (all started ones when the list is
        /// null or empty) and filters them by the search parameters.
        /// </summary>
        Task<(List<CommodityDataCommonFormat> Telemetry, List<CommodityDataCommonFormat> MatchedTelemetry, string AllInfo, string ResultStatus)> GetTelemetryDataAsync(List<Guid> pluginIDs, List<SearchParam> searchParams,
            CancellationToken cancellationToken);
    }

    /// <summary>
    /// One search: a count check on DeviceType and Instance, or a DepthSearch or BreadthSearch over
    /// groups of properties.
    /// </summary>
    public class SearchParam
    {
        public string DeviceType { get; set; } = string.Empty;
        public int? Instance { get; set; }
        /// <summary>'exact' or 'contains'.</summary>
        public string SearchCriteria { get; set; } = string.Empty;
        /// <summary>'anyof' or 'allof'.</summary>
        public string OperatorName { get; set; } = string.Empty;
        /// <summary>'DepthSearch' (also when missing) or 'BreadthSearch'.</summary>
        public string? SearchPattern { get; set; }
        public List<Parameter> AllParameters { get; set; } = [];
    }

    /// <summary>A group of properties that a device must all match.</summary>
    public class Parameter
    {
        public List<SearchProperty> Parameters { get; set; } = [];
    }

    public class SearchProperty
    {
        public string PropertyName { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }
}
