/*
 * Collects device telemetry from registered diagnostic plugins and checks it against
 * caller-supplied search parameters. Plugin start and stop events keep a GUID-keyed registry of
 * diagnostic plugins. GetTelemetryDataAsync runs CollectData for each requested plugin in
 * parallel, flattens the results and hands them to FilterData. FilterData validates every
 * SearchParam and, depending on SearchPattern, calls the depth or breadth matcher; both test
 * single properties through FilterByProperties and its recursive property-tree helpers. Messages
 * from every stage go into one shared AdditionalInfo, which FormatTelemetryInfoMsg turns into a
 * text report, and the combined outcome ends as a Pass or Fail status.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Diagnostics.PluginInformation;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Diagnostics.TelemetryCollector.Interfaces;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace Torritix.TechHub.Diagnostics.TelemetryCollectorPlugin
{
    /// <summary>
    /// This class represents plugin for telemetry collector DCF Agent.
    /// </summary>
    [Plugin("{6b30d5eb-1856-43a6-850d-cef696069739}", Name, Version = Version, Description = Description)]
    [Publisher(Name = "Torritix Technologies", Website = "https://www.torritix.com", Support = "PluginSupport")]
    [PublishedInterface(typeof(ITelemetryCollector))]
    public class TelemetryCollectorPlugin : ITelemetryCollector, IAgentPlugin
    {
        private const string Name = "Telemetry Collector Plugin";
        private const string LogId = "TeleCol";
        /// <summary>
        /// Version fills the Plugin attribute and both PluginVersion and PluginApiVersion in
        /// GetAgentPluginInfo.
        /// </summary>
        private const string Version = "1.0.0.0";
        private const string Description = "Gets the Telemetry data from each diagnostic plugins.";
        /// <summary>
        /// FilterData accepts SearchCriteria only as exact or contains and OperatorName only as
        /// anyof or allof, compared ignoring case. Any other value adds a message and fails that
        /// SearchParam.
        /// </summary>
        private const string Exact = "exact";
        private const string Contains = "contains";
        private const string AnyOf = "anyof";
        private const string AllOf = "allof";

        /// <summary>
        /// Values for the ResultStatus output. FilterData writes one of them at its end whenever at
        /// least one SearchParam is given.
        /// </summary>
        private const string Pass = "Pass";
        private const string Fail = "Fail";
        /// <summary>
        /// SearchPattern values compared ignoring case. An empty SearchPattern is treated as
        /// DepthSearch, and any other value fails the SearchParam.
        /// </summary>
        private const string BreadthSearch = "BreadthSearch";
        private const string DepthSearch = "DepthSearch";

        private readonly IDtpLog _log;
        /// <summary>
        /// Registry of running diagnostic plugins keyed by GUID, changed only by the plugin-manager
        /// event handlers. Every access locks the dictionary itself, because CollectData reads it
        /// from thread-pool tasks.
        /// </summary>
        private readonly Dictionary<Guid, IDiagnostic> _diagPlugins;


        /// <summary>
        /// Only the plugin manager events subscribed here fill the registry, so a plugin can be
        /// collected only after a PluginsStarted event has named it.
        /// </summary>
        public TelemetryCollectorPlugin(IAgent agent)
        {
            _log = DtpLog.Create(LogId);
            _diagPlugins = new Dictionary<Guid, IDiagnostic>();
            agent.PluginManager.PluginsStarted += (sender, args) =>
            {
                // Plugins are keyed by their agent GUID. A plugin started again replaces the
                // earlier entry. The lock keeps a running collection from reading it meanwhile.
                foreach ((Guid pluginGuid, IDiagnostic plugin) in
                    GetDiagnosticPlugins(args)) lock (_diagPlugins) _diagPlugins[pluginGuid] = plugin;
            };
            // Stopped plugins are removed by GUID. Removing a GUID that was never added leaves the
            // dictionary unchanged.
            agent.PluginManager.PluginsStopped += (sender, args) =>
            {
                foreach ((Guid pluginGuid, _) in
                    GetDiagnosticPlugins(args)) lock (_diagPlugins) _diagPlugins.Remove(pluginGuid);
            };
            _log.Trace("TelemetryCollectorPlugin constructed.");
        }

        /// <inheritdoc />
        public async Task<(List<CommodityDataCommonFormat> Telemetry, List<CommodityDataCommonFormat> MatchedTelemetry, string AllInfo, string ResultStatus)> GetTelemetryDataAsync(List<Guid> pluginIDs, List<SearchParam> searchParams,
            CancellationToken cancellationToken)
        {
            _log.Info($"{nameof(TelemetryCollectorPlugin)} Processing {nameof(GetTelemetryDataAsync)}...");
            // This registration only logs, and is released when the call returns. The token itself
            // is passed to each plugin's CollectData.
            using CancellationTokenRegistration registration = cancellationToken.Register(() => _log.Info($"{nameof(GetTelemetryDataAsync)} Cancellation requested."));
            // One AdditionalInfo is shared by all parallel CollectData calls and then by
            // FilterData. The report therefore lists plugin-availability messages first, in
            // whatever order the tasks ran, followed by filter messages in SearchParam order.
            AdditionalInfo addinfo = new AdditionalInfo();

            var ResultStatus = String.Empty;
            if (pluginIDs == null || !pluginIDs.Any())
            {
                _log.Info($"{nameof(TelemetryCollectorPlugin)} {nameof(GetTelemetryDataAsync)} pluginIDs list is empty.");
                // With no IDs given, every currently registered plugin is queried. The keys are
                // copied under the lock, so later registry changes don't disturb the loop below.
                lock (_diagPlugins) pluginIDs = _diagPlugins.Keys.ToList();
            }

            if (searchParams == null)
            {
                // A null list becomes empty. FilterData then returns the unfiltered devices and
                // leaves ResultStatus as the empty string.
                searchParams = new List<SearchParam>();
            }

            List<Task<IEnumerable<CommodityDataCommonFormat>>> tasks = [];
            foreach (Guid pluginId in pluginIDs)
            {
                // Each plugin is collected on its own thread-pool task, so plugins run side by
                // side. CollectData catches its own exceptions, so a failing plugin yields an
                // empty result instead of faulting the batch.
                tasks.Add(Task.Run<IEnumerable<CommodityDataCommonFormat>>(() =>
                {
                    _log.Info(
                        $"{nameof(TelemetryCollectorPlugin)} {nameof(GetTelemetryDataAsync)} Initiating the telemetry collection for PluginID: {pluginId}");
                    return CollectData(pluginId, addinfo, cancellationToken);
                }));
            }

            // Waits for every task, so reading Result below does not block.
            await Task.WhenAll(tasks);
            _log.Info(
                $"{nameof(TelemetryCollectorPlugin)} {nameof(GetTelemetryDataAsync)} completed telemetery data collection.");
            // Results are concatenated in the order of pluginIDs, not in the order the tasks
            // completed.
            var AllDevices = tasks.SelectMany(task =>
            {
                return task.Result;
            }).ToList();

            // Tuple elements are evaluated left to right. FilterData therefore writes its messages
            // and ResultStatus before the report string and the status are read. With no search
            // params, the matched list is the same list object as the full device list.
            return (AllDevices, FilterData(AllDevices, addinfo, searchParams, ref ResultStatus), FormatTelemetryInfoMsg(addinfo._additionalInfo, addinfo._DeviceType), ResultStatus);
        }
        /// <summary>
        /// Queries one plugin synchronously and returns a sequence in every case. The sequence is
        /// empty when the GUID isn't registered (with a message whose device type is empty), when
        /// the plugin returns null or nothing, on cancellation, or on any other exception, which is
        /// logged with its full text.
        /// </summary>
        private IEnumerable<CommodityDataCommonFormat> CollectData(Guid pluginId, AdditionalInfo addinfo,
            CancellationToken cancellationToken)
        {
            try
            {
                IDiagnostic? plugin;
                // The lookup takes the same lock as the event handlers. The plugin call itself
                // runs outside the lock, so a slow plugin holds up neither other lookups nor
                // registration.
                lock (_diagPlugins) _diagPlugins.TryGetValue(pluginId, out plugin);
                if (plugin == null)
                {
                    addinfo.AddMessage($"Plugin ID '{pluginId}' is not available", string.Empty);
                    return Enumerable.Empty<CommodityDataCommonFormat>();
                }

                // The token goes straight to the plugin. Cancellation surfaces here only if the
                // plugin throws OperationCanceledException.
                List<CommodityDataCommonFormat>? collectedData = plugin.CollectData(cancellationToken);
                if (collectedData == null || collectedData.Count == 0)
                {
                    _log.Info($"No devices found for the plugin '{pluginId}'.");
                    return Enumerable.Empty<CommodityDataCommonFormat>();
                }

                _log.Info($"Completed telemetry collection for the plugin {pluginId}.");
                return collectedData;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged as info rather than error and falls through to the same
                // empty result as other failures.
                _log.Info($"Cancellation requested while collecting telemetry for the plugin {pluginId}.");
            }
            catch (Exception ex)
            {
                _log.Error($"Error occurred while collecting telemetry for the plugin {pluginId}. Error: {ex.Message}." + "\n" + ex);
            }

            return Enumerable.Empty<CommodityDataCommonFormat>();
        }

        /// <summary>
        /// Checks every SearchParam in turn against the collected devices, adding messages to
        /// addinfo and matched devices to the returned list. Only depth searches add devices to
        /// that list; device-type-only and breadth checks only decide pass or fail. bResultFlag
        /// turns false on any failure and decides the final ResultStatus, so one failing
        /// SearchParam makes the whole result Fail.
        /// </summary>
        private List<CommodityDataCommonFormat> FilterData(List<CommodityDataCommonFormat> devices, AdditionalInfo addinfo, List<SearchParam> searchParams, ref string ResultStatus)
        {
            bool bResultFlag = true;

            if (searchParams == null || searchParams.Count == 0)
            {
                return devices;
            }
            List<CommodityDataCommonFormat> AllMatchedDevices = new List<CommodityDataCommonFormat>();
            int matchedDeviceCount = 0;
            foreach (SearchParam searchParam in searchParams)
            {
                // Taken when no group has a non-blank PropertyName, including when AllParameters
                // is empty, since All is true on an empty sequence. Only the count of devices of
                // the given type is then checked against Instance.
                if (searchParam.AllParameters.All(par => par.Parameters.All(p => string.IsNullOrWhiteSpace(p.PropertyName))))
                {
                    matchedDeviceCount = 0;


                    if (!string.IsNullOrEmpty(searchParam.DeviceType))
                    {
                        // DeviceType is compared with the text of the device's DeviceType,
                        // ignoring case.
                        IEnumerable<CommodityDataCommonFormat>? matchedDeviceType = devices.Where(device =>
                            device.DeviceType.ToString().Equals(searchParam.DeviceType, StringComparison.OrdinalIgnoreCase));
                        matchedDeviceCount = matchedDeviceType.Count();

                        if (!matchedDeviceType.Any())
                        {
                            ResultStatus = Fail;
                            bResultFlag = false;
                            addinfo.AddMessage("Incorrect value provided for DeviceType or Device not present.", searchParam.DeviceType);
                        }
                        else if (searchParam.Instance <= 0 || string.IsNullOrEmpty(searchParam.Instance.ToString()))
                        {
                            addinfo.AddMessage("Empty, zero and negative instance value is not accepted as parameter for matching ", searchParam.DeviceType);
                            ResultStatus = Fail;
                            bResultFlag = false;
                            continue;
                        }
                        else
                        {
                            // Example: three devices of the type and Instance 2 add "Matched
                            // commodities are 3" with no failure, while Instance 4 adds the
                            // mismatch message and fails.
                            if (matchedDeviceCount < searchParam.Instance)
                            {
                                ResultStatus = Fail;
                                bResultFlag = false;
                                addinfo.AddMessage($"Matched commodities are {matchedDeviceCount} and requested Instances are {searchParam.Instance}", searchParam.DeviceType);
                            }
                            else if (matchedDeviceCount >= searchParam.Instance)
                            {
                                addinfo.AddMessage($"Matched commodities are {matchedDeviceCount}", searchParam.DeviceType);
                            }
                        }
                    }
                    else
                    {
                        addinfo.AddMessage("DeviceType is Null or Empty", searchParam.DeviceType);
                        ResultStatus = Fail;
                        bResultFlag = false;
                    }
                }
                else if (string.IsNullOrEmpty(searchParam.DeviceType) || string.IsNullOrWhiteSpace(searchParam.SearchCriteria) || string.IsNullOrEmpty(searchParam.OperatorName) || searchParam.AllParameters.Any(par => par.Parameters.Any(p => string.IsNullOrWhiteSpace(p.PropertyName))))
                {
                    addinfo.AddMessage("Provided Value(s) are incorrect for either of the fields: DeviceType, SearchCriteria, OperatorName, PropertyName. " +
                        "Expected format/values for respective fields are DeviceType, " +
                        "SearchCriteria: 'contains' or 'exact', OperatorName: 'anyof' or 'allof', " +
                        "PropertyName: empty and spaces are not accepted values.", searchParam.DeviceType);
                    ResultStatus = Fail;
                    bResultFlag = false;
                }
                else
                {
                    // Property searches start from the devices of the requested type. The checks
                    // below run in order and stop at the first failure, so this chain adds at most
                    // one validation message per SearchParam.
                    IEnumerable<CommodityDataCommonFormat>? devicesByDataTypeId = devices.Where(device =>
                        device.DeviceType.ToString().Equals(searchParam.DeviceType, StringComparison.OrdinalIgnoreCase));

                    if (!devicesByDataTypeId.Any())
                    {
                        addinfo.AddMessage("Incorrect value provided for DeviceType or Device not present", searchParam.DeviceType);
                        ResultStatus = Fail;
                        bResultFlag = false;
                    }

                    else if (searchParam.Instance <= 0 || string.IsNullOrEmpty(searchParam.Instance.ToString()))
                    {
                        addinfo.AddMessage("Empty, zero and negative instance value is not accepted as parameter for matching ", searchParam.DeviceType);
                        ResultStatus = Fail;
                        bResultFlag = false;
                        continue;
                    }

                    else if (!(searchParam.SearchCriteria.Equals(Exact, StringComparison.OrdinalIgnoreCase) ||
                               (searchParam.SearchCriteria.Equals(Contains, StringComparison.OrdinalIgnoreCase))))
                    {
                        addinfo.AddMessage("Incorrect value provided for SearchCriteria: " + searchParam.SearchCriteria + ", Expected values are 'contains' or 'exact'", searchParam.DeviceType);
                        ResultStatus = Fail;
                        bResultFlag = false;
                    }
                    else if (!(searchParam.OperatorName.Equals(AnyOf, StringComparison.OrdinalIgnoreCase) || searchParam.OperatorName.Equals(AllOf, StringComparison.OrdinalIgnoreCase)))
                    {
                        addinfo.AddMessage("OperatorName: '" + searchParam.OperatorName + "' is not a qualified value. Accepted values are 'anyof' or 'allof'", searchParam.DeviceType);
                        ResultStatus = Fail;
                        bResultFlag = false;
                    }
                    else
                    {
                        // Materialized once, so the matchers work on a fixed list and can rely on
                        // IndexOf positions within it.
                        IEnumerable<CommodityDataCommonFormat>? devicesPropertyList = devicesByDataTypeId.ToList().AsEnumerable();

                        // An empty SearchPattern defaults to depth search.
                        if (string.IsNullOrEmpty(searchParam.SearchPattern) || searchParam.SearchPattern.Equals(DepthSearch, StringComparison.OrdinalIgnoreCase))
                        {
                            bool duplicateProperty = false;
                            bool isPropertyIncorrect = false;
                            // Created fresh for each SearchParam. The depth matcher fills it with
                            // unmatched properties per group number, or with only the duplicated
                            // group when it finds a repeated name.
                            Dictionary<int, List<SearchProperty>> groupIndexUnmatchedProperties = new Dictionary<int, List<SearchProperty>>();
                            List<CommodityDataCommonFormat> DevicesToBeReturned = new List<CommodityDataCommonFormat>();
                            matchedDeviceCount = MatchSearchCriteriaForDepthSearch(searchParam, devicesPropertyList.ToList(), ref addinfo, ref duplicateProperty, ref isPropertyIncorrect, ref groupIndexUnmatchedProperties, ref DevicesToBeReturned);

                            // Devices found by the depth search are added whether or not the
                            // Instance requirement below is met.
                            AllMatchedDevices.AddRange(DevicesToBeReturned);
                            // This Pass, like every interim status, is replaced at the end by the
                            // value derived from bResultFlag. Example: anyof with Instance 2 and a
                            // group matching 3 devices returns 3, so this branch is taken.
                            if (searchParam.Instance <= matchedDeviceCount)
                            {
                                addinfo.AddMessage($"Matched values for DeviceType are {matchedDeviceCount}", searchParam.DeviceType);
                                ResultStatus = Pass;
                            }
                            else if (searchParam.Instance > matchedDeviceCount && !duplicateProperty)
                            {

                                // A short count is reported together with the requested Instance.
                                // A zero count gets an operator-dependent message instead; an
                                // anyof search that stopped on a missing property name adds
                                // nothing here, because that name was already reported.
                                if (matchedDeviceCount != 0)
                                {
                                    addinfo.AddMessage($"Matched values for DeviceType are {matchedDeviceCount} and requested Instances are {searchParam.Instance}.", searchParam.DeviceType);
                                }
                                else if (matchedDeviceCount == 0)
                                {
                                    if (searchParam.OperatorName.Equals(AllOf))
                                    {
                                        addinfo.AddMessage($"1 or more parameter Groups did not match", searchParam.DeviceType);
                                    }
                                    else if (!isPropertyIncorrect)
                                    {
                                        addinfo.AddMessage($"Matched Devices count for none of the groups is greater than the requested instances {searchParam.Instance}.", searchParam.DeviceType);
                                    }
                                }


                                // Only the first unmatched property of each group is reported; the
                                // break ends the inner loop after one message.
                                foreach (KeyValuePair<int, List<SearchProperty>> group in groupIndexUnmatchedProperties)
                                {
                                    if (group.Value.Count > 0)
                                    {
                                        foreach (SearchProperty unmatchedProperty in group.Value)
                                        {
                                            addinfo.AddMessage($"'PropertyName: {unmatchedProperty.PropertyName} and PropertyValue: {unmatchedProperty.Value}' are not matched for all the devices in GroupNo:{group.Key}." +
                                                $"In addition, some other properties also might not be matching for this group"
                                                , searchParam.DeviceType);
                                            break;
                                        }
                                    }
                                }

                                ResultStatus = Fail;
                                bResultFlag = false;
                            }
                            else if (duplicateProperty)
                            {
                                // After a duplicate is found, the dictionary holds only the
                                // offending group with the properties of its first duplicated
                                // name. That name is reported once.
                                foreach (KeyValuePair<int, List<SearchProperty>> group in groupIndexUnmatchedProperties)
                                {
                                    foreach (SearchProperty searchProperty in group.Value)
                                    {
                                        addinfo.AddMessage($" GroupNo: {group.Key}. The PropertyName: {searchProperty.PropertyName} is duplicated.  \nPlease check and correct."
                                            , searchParam.DeviceType);
                                        break;
                                    }
                                }
                                ResultStatus = Fail;
                                bResultFlag = false;
                            }
                        }
                        else if (searchParam.SearchPattern.Equals(BreadthSearch, StringComparison.OrdinalIgnoreCase))
                        {
                            // Receives the unmatched properties of the group the breadth search
                            // was in when it stopped, since the list is cleared at the start of
                            // each group.
                            List<SearchProperty> unMatchedPropertyList = new List<SearchProperty>();
                            bool isSearchPatternMatched = MatchSearchCriteriaForBreadthSearch(searchParam, devicesPropertyList.ToList(), ref addinfo, ref unMatchedPropertyList);
                            if (isSearchPatternMatched)
                            {
                                addinfo.AddMessage("Matches were found", searchParam.DeviceType);
                            }
                            else
                            {
                                addinfo.AddMessage("Matches were not found", searchParam.DeviceType);
                                foreach (SearchProperty unMatched in unMatchedPropertyList)
                                {
                                    addinfo.AddMessage($"The 'PropertyName:{unMatched.PropertyName} and PropertyValue:{unMatched.Value}'did not match.", searchParam.DeviceType);
                                }
                                ResultStatus = Fail;
                                bResultFlag = false;
                            }
                        }
                        else
                        {
                            addinfo.AddMessage("SearchPattern:'" + searchParam.SearchPattern + "' is not a qualified value. Accepted values are 'DepthSearch'or'BreadthSearch'", searchParam.DeviceType);
                            ResultStatus = Fail;
                            bResultFlag = false;
                        }

                    }
                }
            }
            // Example: with two SearchParams, where the first passes and the second has an unknown
            // OperatorName, the result is Fail even though a Pass was written earlier.
            if (!bResultFlag)
            {
                ResultStatus = Fail;
            }
            else
            {
                ResultStatus = Pass;
            }
            return AllMatchedDevices;
        }

        /// <summary>
        /// Treats each Parameter as an independent group numbered from 1. Within a group the
        /// devices of the type are narrowed property by property, so a device survives only if it
        /// matches every property. groupIndexCount stores the survivors per group. anyof returns
        /// the count of the first group that reaches Instance; allof returns 0 if any group has no
        /// survivor and otherwise the sum of all group counts, so a device surviving two groups
        /// counts twice.
        /// </summary>
        private static int MatchSearchCriteriaForDepthSearch(SearchParam searchParam, List<CommodityDataCommonFormat> devicesByDatatypeId, ref AdditionalInfo addinfo, ref bool duplicateProperty,
            ref bool isPropertyIncorrect, ref Dictionary<int, List<SearchProperty>> groupIndexUnmatchedProperties, ref List<CommodityDataCommonFormat> filteredDevices)
        {
            int matchedDevicesCount = 0;
            bool IsSearchMatched = true;
            int j = 0;
            Dictionary<int, int> groupIndexCount = [];

            var originalDevices = devicesByDatatypeId;
            if (searchParam.AllParameters != null)
            {
                foreach (var parameter in searchParam.AllParameters)
                {
                    if (j != 0)
                    {
                        // Each group after the first starts again from all devices of the type, so
                        // groups do not narrow each other.
                        devicesByDatatypeId = originalDevices;
                    }
                    j++;
                    groupIndexCount[j] = 0;
                    groupIndexUnmatchedProperties.Add(j, new List<SearchProperty>());


                    // Duplicate names are found by exact PropertyName. For the first group with
                    // one, the unmatched map is replaced by that group's entries of the first
                    // duplicated name and the search stops with 0.
                    var duplicatedNames = parameter.Parameters
                        .GroupBy(x => x.PropertyName)
                        .Where(g => g.Count() > 1).ToList();
                    if (duplicatedNames.Count > 0)
                    {
                        groupIndexUnmatchedProperties.Clear();
                        groupIndexUnmatchedProperties[j] = duplicatedNames[0].ToList();
                        duplicateProperty = true;
                        return 0;
                    }
                    List<CommodityDataCommonFormat> devicesMatchingProperty = new List<CommodityDataCommonFormat>();

                    foreach (SearchProperty prop in parameter.Parameters)
                    {
                        foreach (var deviceByDatatypeId in devicesByDatatypeId)
                        {

                            // Sets IsSearchMatched for this device and property, or sets
                            // isPropertyIncorrect when a custom property name is absent from the
                            // device's property tree.
                            FilterByProperties(deviceByDatatypeId, searchParam, prop, ref IsSearchMatched, ref addinfo, ref isPropertyIncorrect);

                            // A property name missing on any device ends the whole search with 0;
                            // FilterByProperties has already added the message.
                            if (isPropertyIncorrect)
                            {
                                return 0;
                            }
                            if (!IsSearchMatched)
                            {
                                if (searchParam.OperatorName.Equals(AllOf, StringComparison.OrdinalIgnoreCase)
                                    || (searchParam.OperatorName.Equals(AnyOf, StringComparison.OrdinalIgnoreCase)))
                                {
                                    // A property that misses on several devices is recorded once
                                    // per group, compared by name and value.
                                    if (!groupIndexUnmatchedProperties[j].Any(p => p.PropertyName.Equals(prop.PropertyName) && p.Value.Equals(prop.Value)))
                                    {
                                        groupIndexUnmatchedProperties[j].Add(prop);
                                    }

                                }
                            }
                            if (IsSearchMatched)
                            {
                                if (searchParam.OperatorName.Equals(AllOf, StringComparison.OrdinalIgnoreCase)
                                    || (searchParam.OperatorName.Equals(AnyOf, StringComparison.OrdinalIgnoreCase)))
                                {
                                    devicesMatchingProperty.Add(deviceByDatatypeId);
                                }
                            }

                            // On the group's last property, the count is written as survivors
                            // accumulate, so after the final device it holds the group total. It
                            // stays 0 when nothing survives.
                            if (parameter.Parameters.IndexOf(prop) == parameter.Parameters.Count - 1)
                            {
                                if (devicesMatchingProperty.Count > 0)
                                {
                                    groupIndexCount[j] = devicesMatchingProperty.Count;
                                }
                            }
                        }
                        // The survivors become the input for the next property. Copying before
                        // Clear keeps them from being emptied along with the working list.
                        // Example: A matches d1 and d2, then B matches only d2, leaving one
                        // survivor.
                        devicesByDatatypeId = devicesMatchingProperty.ToList();
                        devicesMatchingProperty.Clear();
                    }

                    // Survivors of every processed group are appended here, including groups that
                    // fell short of Instance under anyof, so the result can hold devices from
                    // earlier groups.
                    filteredDevices = filteredDevices.Concat(devicesByDatatypeId).ToList();
                    if (searchParam.Instance > 0 && groupIndexCount[j] >= searchParam.Instance && searchParam.OperatorName.Equals(AnyOf, StringComparison.OrdinalIgnoreCase))
                    {
                        return groupIndexCount[j];
                    }
                }
            }


            // Example: allof with group counts 2 and 3 returns 5, while counts 2 and 0 return 0.
            if (searchParam.OperatorName.Equals(AllOf, StringComparison.OrdinalIgnoreCase))
            {
                foreach (int value in groupIndexCount.Values)
                {
                    if (value == 0)
                    {
                        return 0;
                    }
                }
                return groupIndexCount.Sum(p => p.Value);
            }
            // Reached by anyof when no group reached Instance. The variable is never changed, so
            // this returns 0.
            return matchedDevicesCount;
        }

        /// <summary>
        /// Tests each property against the devices of the type as a whole, without narrowing per
        /// device. Under allof a property passes if any one device matches it; a property that no
        /// device matches is recorded as unmatched and makes the result false. Under anyof the
        /// first device matching any property returns true. A miss on the last device of the last
        /// property of the last group returns false. A missing custom property name returns false
        /// at once.
        /// </summary>
        private static bool MatchSearchCriteriaForBreadthSearch(SearchParam searchParam, List<CommodityDataCommonFormat> devicesByDatatypeId, ref AdditionalInfo addinfo, ref List<SearchProperty> unMatchedPropertyList)
        {
            bool IsSearchMatched = true;
            bool IsSearchMatchedForAll = true;
            bool IsPropertyIncorrect = false;

            foreach (Parameter parameter in searchParam.AllParameters)
            {
                unMatchedPropertyList.Clear();
                foreach (SearchProperty prop in parameter.Parameters)
                {
                    foreach (var deviceByDatatypeId in devicesByDatatypeId)
                    {
                        FilterByProperties(deviceByDatatypeId, searchParam, prop, ref IsSearchMatched, ref addinfo, ref IsPropertyIncorrect);
                        if (IsPropertyIncorrect)
                        {
                            return false;
                        }

                        // The last device of a property is reached only when no earlier device
                        // matched it, because a match breaks or returns first. That miss is
                        // recorded there once.
                        if ((!IsSearchMatched && searchParam.OperatorName.Equals(AllOf, StringComparison.OrdinalIgnoreCase)) ||
                       (searchParam.OperatorName.Equals(AnyOf, StringComparison.OrdinalIgnoreCase)))
                        {
                            if (devicesByDatatypeId.IndexOf(deviceByDatatypeId) == devicesByDatatypeId.Count - 1 && !unMatchedPropertyList.Contains(prop))
                            {
                                IsSearchMatchedForAll = false;
                                unMatchedPropertyList.Add(prop);
                            }
                        }

                        // Under allof, finishing a group's last property on its last device with
                        // any unmatched entry ends the search with false.
                        if (parameter.Parameters.IndexOf(prop) == parameter.Parameters.Count - 1 &&
                            devicesByDatatypeId.IndexOf(deviceByDatatypeId) == devicesByDatatypeId.Count - 1 &&
                            unMatchedPropertyList.Count > 0 && searchParam.OperatorName.Equals(AllOf, StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }
                        // Under allof, one matching device is enough for this property, so the
                        // remaining devices are skipped.
                        if (IsSearchMatched && searchParam.OperatorName.Equals(AllOf, StringComparison.OrdinalIgnoreCase))
                        {
                            break;
                        }
                        else if (IsSearchMatched && searchParam.OperatorName.Equals(AnyOf, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                        if (!IsSearchMatched && searchParam.OperatorName.Equals(AnyOf, StringComparison.OrdinalIgnoreCase)
                            && searchParam.AllParameters.IndexOf(parameter) == searchParam.AllParameters.Count - 1
                            && parameter.Parameters.IndexOf(prop) == parameter.Parameters.Count - 1
                            && devicesByDatatypeId.IndexOf(deviceByDatatypeId) == devicesByDatatypeId.Count - 1)
                        {
                            return false;
                        }
                    }
                }
            }
            return IsSearchMatchedForAll;
        }

        /// <summary>
        /// Matches a custom property against the device's nested Properties tree. exact needs some
        /// non-blank value equal to the search value, and contains needs one that contains it; both
        /// comparisons are case-sensitive. An empty search value never matches.
        /// </summary>
        private static void FilterByProperty(CommodityDataCommonFormat deviceByDatatypeId, string SearchCriteria, SearchProperty param, ref bool IsSearchMatched)
        {
            if (string.IsNullOrEmpty(param.Value))
            {
                IsSearchMatched = false;
                return;
            }
            if (SearchCriteria.Equals(Exact, StringComparison.OrdinalIgnoreCase))
            {
                if (CheckIfPropertyNameValueIsExact(deviceByDatatypeId.Properties, param))
                {
                    IsSearchMatched = true;
                    return;
                }
                IsSearchMatched = false;
                return;
            }

            if (SearchCriteria.Equals(Contains, StringComparison.OrdinalIgnoreCase))
            {
                if (CheckIfPropertyNameValueIsContained(deviceByDatatypeId.Properties, param))
                {
                    IsSearchMatched = true;
                    return;
                }
                IsSearchMatched = false;
            }
        }

        /// <summary>
        /// Routes the eight names that exist as members of CommodityDataCommonFormat to
        /// reflection-based matching. Any other name is looked up in the device's Properties tree;
        /// if it is absent, a message is added and IsPropertyIncorrect is set without changing
        /// IsSearchMatched.
        /// </summary>
        private static void FilterByProperties(CommodityDataCommonFormat deviceByDatatypeId, SearchParam searchParam, SearchProperty prop, ref bool IsSearchMatched, ref AdditionalInfo addinfo, ref bool IsPropertyIncorrect)
        {
            switch (prop.PropertyName)
            {
                case nameof(CommodityDataCommonFormat.Name):
                case nameof(CommodityDataCommonFormat.PPID):
                case nameof(CommodityDataCommonFormat.DeviceItemId):
                case nameof(CommodityDataCommonFormat.Manufacturer):
                case nameof(CommodityDataCommonFormat.Description):
                case nameof(CommodityDataCommonFormat.Model):
                case nameof(CommodityDataCommonFormat.IsTestable):
                case nameof(CommodityDataCommonFormat.Capability):

                    FilterByDeviceProperty(deviceByDatatypeId, searchParam.SearchCriteria, prop, ref IsSearchMatched);
                    break;
                default:
                    if (CheckIfPropertyNameIsPresent(deviceByDatatypeId.Properties, prop))
                    {
                        FilterByProperty(deviceByDatatypeId, searchParam.SearchCriteria, prop, ref IsSearchMatched);
                    }
                    else
                    {
                        addinfo.AddMessage("Property Name: " + prop.PropertyName + " does not match with any Value", searchParam.DeviceType);
                        IsPropertyIncorrect = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Depth-first search of the property tree for a Key equal to the name, compared
        /// case-sensitively. A null or empty level ends that branch with false.
        /// </summary>
        private static bool CheckIfPropertyNameIsPresent(List<Property> properties, SearchProperty prop)
        {
            if (properties == null || properties.Count == 0)
            {
                return false;
            }
            if (properties.Any(p => p.Key!.Equals(prop.PropertyName)))
            {
                return true;
            }
            return properties.Any(p => CheckIfPropertyNameIsPresent(p.Properties, prop));
        }

        /// <summary>
        /// Matches when a property at any nesting level has the name and at least one non-blank
        /// value equal to the search value. Each level is checked before its children.
        /// </summary>
        private static bool CheckIfPropertyNameValueIsExact(List<Property> properties, SearchProperty prop)
        {
            if (properties == null || properties.Count == 0)
            {
                return false;
            }
            if (properties.Any(p => p.Key!.Equals(prop.PropertyName) &&
                        p.Value.Any(t => !string.IsNullOrWhiteSpace(t) && t.Equals(prop.Value))))
            {
                return true;
            }
            return properties.Any(p => CheckIfPropertyNameValueIsExact(p.Properties, prop));
        }

        /// <summary>
        /// The same walk as the exact check, but a value only has to contain the search value as an
        /// ordinal substring. Example: the value "Model X200" contains "X2".
        /// </summary>
        private static bool CheckIfPropertyNameValueIsContained(List<Property> properties, SearchProperty prop)
        {
            if (properties == null || properties.Count == 0)
            {
                return false;
            }
            if (properties.Any(p => p.Key!.Equals(prop.PropertyName) &&
                        p.Value.Any(t => !string.IsNullOrWhiteSpace(t) && t.Contains(prop.Value))))
            {
                return true;
            }
            return properties.Any(p => CheckIfPropertyNameValueIsContained(p.Properties, prop));
        }

        /// <summary>
        /// Reads the named top-level member of the device by reflection and compares its text with
        /// the search value. A null member never matches.
        /// </summary>
        private static void FilterByDeviceProperty(CommodityDataCommonFormat deviceByDatatypeId, string SearchCriteria, SearchProperty param, ref bool IsSearchMatched)
        {
            if (string.IsNullOrEmpty(param.Value))
            {
                IsSearchMatched = false;
                return;
            }
            object? propValue = typeof(CommodityDataCommonFormat).GetProperty(param.PropertyName)?.GetValue(deviceByDatatypeId, null);
            if (propValue == null)
            {
                IsSearchMatched = false;
                return;
            }
            // Booleans become "true" or "false" in lowercase, so an IsTestable search must use
            // lowercase; "True" with exact does not match.
            if (propValue.GetType() == typeof(bool))
            {
                propValue = propValue.ToString()!.ToLower();
            }
            // A List<string> member matches when any element meets the criterion. For example,
            // contains "ab" matches the list ["xaby", "z"].
            if (propValue.GetType() == typeof(List<string>))
            {
                List<string> values = (List<string>)propValue;
                if (SearchCriteria.Equals(Contains, StringComparison.OrdinalIgnoreCase) &&

                    values.Any(p => p.Contains(param.Value)))
                {
                    IsSearchMatched = true;
                    return;
                }
                else if (SearchCriteria.Equals(Exact, StringComparison.OrdinalIgnoreCase) &&

                    values.Any(p => p.Equals(param.Value)))
                {
                    IsSearchMatched = true;
                    return;
                }

                IsSearchMatched = false;
                return;
            }

            if (SearchCriteria.Equals(Contains, StringComparison.OrdinalIgnoreCase) &&

                propValue.ToString()!.Contains(param.Value))
            {
                IsSearchMatched = true;
                return;
            }
            if (SearchCriteria.Equals(Exact, StringComparison.OrdinalIgnoreCase) &&

                propValue.ToString()!.Equals(param.Value))
            {
                IsSearchMatched = true;
                return;
            }

            IsSearchMatched = false;

        }

        /// <summary>
        /// Keeps only changed plugins that are both IDiagnostic and IAgentPlugin, and pairs each
        /// one with the GUID from its own plugin info.
        /// </summary>
        private static IEnumerable<(Guid, IDiagnostic)> GetDiagnosticPlugins(PluginStateChangedEventArgs args) =>
            args.ChangedPlugins.Where(plugin => plugin is IDiagnostic && plugin is IAgentPlugin)
                .Select(plugin => ((plugin as IAgentPlugin)!.GetAgentPluginInfo().PluginGuid, (IDiagnostic)plugin));

        /// <summary>
        /// Obtain AgentPluginInfo structure
        /// </summary>
        /// <returns>The structure filled with all the required info</returns>
        public AgentPluginInfo GetAgentPluginInfo() =>
            new AgentPluginInfo()
            {
                PluginName = Name,
                PluginGuid = global::Torritix.TechHub.Common.Diagnostics.PluginInformation.Diagnostics.TelemetryCollectorPlugin.Guid,
                PluginVersion = Version,
                PluginDescription = Description,
                PluginEnabled = true,
                PluginApiVersion = Version
            };

        /// <inheritdoc />
        public void OnStartPlugin()
        {
            // The empty using block disposes the Disposable right after this trace.
            _log?.Trace("Starting TelemetryCollectorPlugin...");
            using (new Disposable(() => _log?.Trace("Started TelemetryCollectorPlugin"), _log!))
            {
            }
        }

        /// <inheritdoc />
        public void OnStopPlugin()
        {
            _log?.Trace("Stopping TelemetryCollectorPlugin...");
            using (new Disposable(() => _log?.Trace("Stopped TelemetryCollectorPlugin"), _log!))
            {
            }
        }

        /// <summary>
        /// Pairs each message with the device type at the same index, producing one two-line entry
        /// per message followed by a blank line, e.g. "DeviceType:Disk\r\nAddInfo:Matched
        /// commodities are 3\r\n\r\n". Messages added for unregistered plugins carry an empty
        /// device type.
        /// </summary>
        public static string FormatTelemetryInfoMsg(List<string> AddInfo, List<string> deviceType)
        {
            string message = string.Empty;
            for (int i = 0; i < AddInfo.Count; i++)
            {
                message += "DeviceType:" + deviceType[i] + "\r\n";
                message += "AddInfo:" + AddInfo[i] + "\r\n\r\n";


            }
            return message;
        }
        /// <summary>
        /// Accumulates the report messages for one GetTelemetryDataAsync call. It is created per
        /// call and passed down into CollectData, FilterData and the matchers.
        /// </summary>
        internal class AdditionalInfo
        {
            /// <summary>
            /// Besides holding messages, this list is the object AddMessage locks on.
            /// </summary>
            public List<string> _additionalInfo = new List<string>();
            public List<string> _DeviceType = new List<string>();
            public AdditionalInfo() { }


            /// <summary>
            /// Both lists are always appended together under one lock, because the collection
            /// tasks call this in parallel, so their lengths stay equal, as
            /// FormatTelemetryInfoMsg relies on.
            /// </summary>
            public void AddMessage(string message, string deviceType)
            {
                lock (_additionalInfo)
                {
                    _additionalInfo.Add(message);
                    _DeviceType.Add(deviceType);
                }
            }
        }
    }
}
