using StandIns;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Diagnostics.PluginInformation;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Diagnostics.TelemetryCollector.Interfaces;
using Torritix.TechHub.Diagnostics.TelemetryCollectorPlugin;

namespace TelemetryCollectorTests;

// One class, so that the test that reads standard error runs alone.
public class TelemetryCollectorTests
{
    /// <summary>
    /// These GUIDs are fixed so that tests can name the plugins in pluginIDs and write them into
    /// expected AllInfo messages.
    /// </summary>
    private static readonly Guid BatteryPluginId = new("11111111-0000-0000-0000-000000000001");
    private static readonly Guid ProcessorPluginId = new("11111111-0000-0000-0000-000000000002");

    /// <summary>
    /// Builds a property with exactly one value and any nested children; the batteries nest
    /// Chemistry, then Cell, then Voltage, so that searches must reach three levels down to match
    /// Voltage.
    /// </summary>
    private static Property Prop(string key, string value, params Property[] nested) =>
        new() { Key = key, Value = [value], Properties = [.. nested] };

    // Two batteries and one processor, from two diagnostic plugins.
    private static DiagnosticPlugin BatteryPlugin() => new(BatteryPluginId,
    [
        new() { DeviceType = DeviceType.Battery, Name = "Primary Battery", Manufacturer = "Acme",
            Properties = [Prop("Health", "Good"), Prop("Chemistry", "LiIon", Prop("Cell", "3S", Prop("Voltage", "11.4")))] },
        new() { DeviceType = DeviceType.Battery, Name = "Spare Battery", Manufacturer = "Acme",
            Properties = [Prop("Health", "Fair"), Prop("Chemistry", "LiPo", Prop("Cell", "2S", Prop("Voltage", "7.6")))] },
    ]);

    /// <summary>
    /// CPU0 is the only device with IsTestable true and a Capability list, which the tests on
    /// booleans and list elements use.
    /// </summary>
    private static DiagnosticPlugin ProcessorPlugin() => new(ProcessorPluginId,
    [
        new() { DeviceType = DeviceType.Processor, Name = "CPU0", IsTestable = true, Capability = ["AVX2", "SSE4"], Properties = [Prop("Cores", "8")] },
    ]);

    /// <summary>
    /// The collector is listed ahead of the diagnostics, and all of them start in one StartPlugins
    /// call, so a single PluginsStarted event carries every plugin.
    /// </summary>
    private static (Agent Agent, ITelemetryCollector Collector) Start(params IAgentPlugin[] diagnostics)
    {
        var agent = new Agent();
        var collector = new TelemetryCollectorPlugin(agent);
        agent.PluginManager.StartPlugins([collector, .. diagnostics]);
        return (agent, collector);
    }

    /// <summary>
    /// Passing null for pluginIDs selects all started plugins, so Telemetry always holds the same
    /// three devices and only MatchedTelemetry, AllInfo and ResultStatus change from search to
    /// search.
    /// </summary>
    private static Task<(List<CommodityDataCommonFormat> Telemetry, List<CommodityDataCommonFormat> MatchedTelemetry, string AllInfo, string ResultStatus)> Search(params SearchParam[] searchParams) =>
        Start(BatteryPlugin(), ProcessorPlugin()).Collector.GetTelemetryDataAsync(null!, [.. searchParams], CancellationToken.None);

    /// <summary>
    /// Each tuple becomes one SearchProperty of the group, and a device must match all of them.
    /// </summary>
    private static Parameter Group(params (string Name, string Value)[] properties) =>
        new() { Parameters = [.. properties.Select(p => new SearchProperty { PropertyName = p.Name, Value = p.Value })] };

    /// <summary>
    /// SearchPattern is left null here, which the tests treat as a depth search; breadth tests set
    /// it afterwards.
    /// </summary>
    private static SearchParam Param(string deviceType, int? instance, string criteria, string op, params Parameter[] groups) =>
        new() { DeviceType = deviceType, Instance = instance, SearchCriteria = criteria, OperatorName = op, AllParameters = [.. groups] };

    /// <summary>
    /// The tests compare this list by position, so it also checks the order in which devices are
    /// returned.
    /// </summary>
    private static List<string> Names(List<CommodityDataCommonFormat> devices) => devices.Select(d => d.Name).ToList();

    [Fact]
    public void Lifecycle_StartsAndStopsWithTraceLinesAndReportsItsInfo()
    {
        // The stub DtpLog writes every line to Console.Error, so swapping in a StringWriter
        // captures the Started and Stopped trace lines.
        var error = new StringWriter();
        TextWriter original = Console.Error;
        Console.SetError(error);
        try
        {
            var agent = new Agent();
            var collector = new TelemetryCollectorPlugin(agent);
            agent.PluginManager.StartPlugins(collector);
            agent.PluginManager.StopPlugins(collector);

            AgentPluginInfo info = collector.GetAgentPluginInfo();
            Assert.Equal("Telemetry Collector Plugin", info.PluginName);
            // This is the GUID held in Diagnostics.TelemetryCollectorPlugin.Guid.
            Assert.Equal(Guid.Parse("6b30d5eb-1856-43a6-850d-cef696069739"), info.PluginGuid);
            Assert.Equal("1.0.0.0", info.PluginVersion);
        }
        finally
        {
            // This is restored in finally, so a failed assertion above cannot leave standard error
            // redirected for later tests.
            Console.SetError(original);
        }
        // These checks read the captured text only after the real writer has been put back.
        Assert.Contains("Started TelemetryCollectorPlugin", error.ToString());
        Assert.Contains("Stopped TelemetryCollectorPlugin", error.ToString());
    }

    [Fact]
    public async Task Tracking_KeepsStartedDiagnosticPluginsAndDropsStoppedOnes()
    {
        DiagnosticPlugin battery = BatteryPlugin();
        var (agent, collector) = Start(battery, ProcessorPlugin());
        // An empty ID list acts like null and selects all started plugins: 2 batteries + 1
        // processor = 3 devices.
        Assert.Equal(3, (await collector.GetTelemetryDataAsync([], [], CancellationToken.None)).Telemetry.Count);

        // Only the battery plugin is stopped, so afterwards only CPU0 is returned, and asking for
        // the battery by its ID gives a "not available" message.
        agent.PluginManager.StopPlugins(battery);
        var result = await collector.GetTelemetryDataAsync(null!, [], CancellationToken.None);
        Assert.Equal(["CPU0"], Names(result.Telemetry));
        Assert.Contains($"Plugin ID '{BatteryPluginId}' is not available",
            (await collector.GetTelemetryDataAsync([BatteryPluginId], [], CancellationToken.None)).AllInfo);
    }

    [Fact]
    public async Task Collection_GathersTheNamedPluginsAndReportsUnknownOnes()
    {
        var (_, collector) = Start(BatteryPlugin(), ProcessorPlugin());
        Guid unknown = Guid.NewGuid();
        var result = await collector.GetTelemetryDataAsync([ProcessorPluginId, unknown], [], CancellationToken.None);

        Assert.Equal(["CPU0"], Names(result.Telemetry));
        // With no search params, the device type is empty. Each entry ends with CRLF and a blank
        // line, whatever the platform's newline is.
        Assert.Equal($"DeviceType:\r\nAddInfo:Plugin ID '{unknown}' is not available\r\n\r\n", result.AllInfo);

        // Many unknown plugins at once, each on its own pool task: no message is lost. The log is
        // silenced here, because its writes to standard error would keep the tasks apart.
        TextWriter original = Console.Error;
        Console.SetError(TextWriter.Null);
        try
        {
            for (int round = 0; round < 50; round++)
            {
                // 1000 new GUIDs, none of them started, so each one must add exactly one message
                // to AllInfo.
                List<Guid> unknowns = [.. Enumerable.Range(0, 1000).Select(_ => Guid.NewGuid())];
                string allInfo = (await collector.GetTelemetryDataAsync(unknowns, [], CancellationToken.None)).AllInfo;
                // Splitting on the phrase gives one more piece than it has occurrences: 1000
                // messages give 1001 pieces.
                Assert.Equal(unknowns.Count, allInfo.Split("' is not available").Length - 1);
            }
        }
        finally
        {
            Console.SetError(original);
        }
    }

    private class ThrowingPlugin : IDiagnostic, IAgentPlugin
    {
        /// <summary>
        /// The exception comes from CollectData, so collection fails while starting and tracking
        /// the plugin still work.
        /// </summary>
        public List<CommodityDataCommonFormat>? CollectData(CancellationToken cancellationToken) => throw new InvalidOperationException("scan failed");
        public AgentPluginInfo GetAgentPluginInfo() => new() { PluginGuid = Guid.NewGuid() };
        public void OnStartPlugin() { }
        public void OnStopPlugin() { }
    }

    [Fact]
    public async Task Collection_APluginThatThrowsOrIsCancelledAddsNoDevicesAndDoesNotFailTheCall()
    {
        var (_, collector) = Start(new ThrowingPlugin(), ProcessorPlugin());
        // An empty SearchCriteria and OperatorName make this a plain count check, and it still
        // passes on CPU0 alone.
        var result = await collector.GetTelemetryDataAsync(null!, [Param("Processor", 1, "", "")], CancellationToken.None);
        Assert.Equal(["CPU0"], Names(result.Telemetry));
        Assert.Equal("Pass", result.ResultStatus);

        // The token is already cancelled, so DiagnosticPlugin.CollectData throws at
        // ThrowIfCancellationRequested; the call still returns, with no devices.
        var cancelled = await collector.GetTelemetryDataAsync(null!, [], new CancellationToken(canceled: true));
        Assert.Empty(cancelled.Telemetry);
    }

    [Fact]
    public async Task CountCheck_PassesWhenAtLeastInstanceDevicesOfTheTypeExist()
    {
        // Lower-case "battery" still finds the Battery devices, and instance 2 passes with exactly
        // 2 of them, so Instance is a minimum.
        var enough = await Search(Param("battery", 2, "", ""));
        Assert.Equal("Pass", enough.ResultStatus);
        Assert.Contains("AddInfo:Matched commodities are 2\r\n", enough.AllInfo);

        // 3 requested against 2 present fails, and the message gives both numbers.
        var tooFew = await Search(Param("Battery", 3, "", ""));
        Assert.Equal("Fail", tooFew.ResultStatus);
        Assert.Contains("Matched commodities are 2 and requested Instances are 3", tooFew.AllInfo);
    }

    [Fact]
    public async Task DepthSearch_ReturnsTheDevicesThatMatchEveryPropertyOfAGroup()
    {
        // The group mixes Manufacturer, a field of the device, with Health, an entry of
        // Properties; only Primary Battery has both, while Telemetry keeps all 3 devices.
        var result = await Search(Param("Battery", 1, "exact", "allof", Group(("Manufacturer", "Acme"), ("Health", "Good"))));

        Assert.Equal("Pass", result.ResultStatus);
        Assert.Equal(3, result.Telemetry.Count);
        Assert.Equal(["Primary Battery"], Names(result.MatchedTelemetry));
        Assert.Contains("Matched values for DeviceType are 1", result.AllInfo);

        // A device whose searched property is null is not matched, and the call still answers.
        DiagnosticPlugin unbranded = new(Guid.NewGuid(), [new() { DeviceType = DeviceType.Battery, Name = "Unbranded", Manufacturer = null! }]);
        // The unbranded battery has a null Manufacturer and is skipped, so the two Acme batteries
        // still reach instance 2.
        var withNull = await Start(BatteryPlugin(), unbranded).Collector.GetTelemetryDataAsync(null!,
            [Param("Battery", 2, "exact", "allof", Group(("Manufacturer", "Acme")))], CancellationToken.None);
        Assert.Equal("Pass", withNull.ResultStatus);
        Assert.Equal(["Primary Battery", "Spare Battery"], Names(withNull.MatchedTelemetry));
    }

    [Fact]
    public async Task BreadthSearch_AnswersYesOrNo()
    {
        // Neither battery has Health "Poor", but "Fa" is contained in "Fair", so the second group
        // matches; a breadth search reports yes or no and leaves MatchedTelemetry empty.
        SearchParam found = Param("Battery", 1, "contains", "anyof", Group(("Health", "Poor")), Group(("Health", "Fa")));
        found.SearchPattern = "BreadthSearch";
        var yes = await Search(found);
        Assert.Equal("Pass", yes.ResultStatus);
        Assert.Contains("Matches were found", yes.AllInfo);
        Assert.Empty(yes.MatchedTelemetry);

        SearchParam missing = Param("Battery", 1, "exact", "allof", Group(("Health", "Good"), ("Chemistry", "NiMH")));
        // The lower-case pattern is still read as a breadth search. Health Good is found and
        // Chemistry NiMH is not, and the message names only the property that did not match.
        missing.SearchPattern = "breadthsearch";
        var no = await Search(missing);
        Assert.Equal("Fail", no.ResultStatus);
        Assert.Contains("Matches were not found", no.AllInfo);
        Assert.Contains("The 'PropertyName:Chemistry and PropertyValue:NiMH'did not match.", no.AllInfo);
    }

    [Fact]
    public void Report_PairsEachDeviceTypeWithItsMessage()
    {
        // Message i is paired with device type i, and the method is static, so it runs without an
        // agent.
        Assert.Equal("DeviceType:Battery\r\nAddInfo:first\r\n\r\nDeviceType:Processor\r\nAddInfo:second\r\n\r\n",
            TelemetryCollectorPlugin.FormatTelemetryInfoMsg(["first", "second"], ["Battery", "Processor"]));
    }

    // The rules that the depth search rests on.

    [Theory]
    [InlineData("exact", "Health", "Goo", null)]
    [InlineData("contains", "Health", "Goo", "Primary Battery")]
    [InlineData("contains", "Name", "Spare", "Spare Battery")]
    [InlineData("exact", "Name", "Spare", null)]
    [InlineData("exact", "Voltage", "11.4", "Primary Battery")]
    public async Task DepthSearch_ExactNeedsTheWholeValueAndContainsAPart(string criteria, string name, string value, string? matched)
    {
        // Exact "Goo" misses "Good" while contains finds it. Exact "Spare" misses the Name "Spare
        // Battery". Voltage 11.4 is found three levels deep.
        var result = await Search(Param("Battery", 1, criteria, "allof", Group((name, value))));

        Assert.Equal(matched == null ? "Fail" : "Pass", result.ResultStatus);
        Assert.Equal(matched == null ? [] : [matched], Names(result.MatchedTelemetry));
    }

    [Theory]
    [InlineData("IsTestable", "true", "Pass")]
    [InlineData("IsTestable", "True", "Fail")]
    [InlineData("Capability", "SSE4", "Pass")]
    [InlineData("Capability", "SSE", "Fail")]
    public async Task DepthSearch_ReadsBoolsLoweredAndListsByElement(string name, string value, string status)
    {
        // IsTestable is compared as "true" in lower case, so "True" fails under exact. Capability
        // is matched element by element, so "SSE" does not exactly match "SSE4".
        var result = await Search(Param("Processor", 1, "exact", "allof", Group((name, value))));
        Assert.Equal(status, result.ResultStatus);
    }

    [Fact]
    public async Task DepthSearch_AllOfAddsTheGroupsAndAnyOfTakesTheFirstThatReachesInstance()
    {
        // With allof, each group adds its own matches: Good finds Primary and Fair finds Spare, so
        // 1 + 1 = 2 reaches instance 2.
        var allOf = await Search(Param("Battery", 2, "exact", "allof", Group(("Health", "Good")), Group(("Health", "Fair"))));
        Assert.Equal("Pass", allOf.ResultStatus);
        Assert.Equal(["Primary Battery", "Spare Battery"], Names(allOf.MatchedTelemetry));

        // With anyof, the first group already reaches instance 1, so Spare Battery from the second
        // group is not added.
        var anyOf = await Search(Param("Battery", 1, "exact", "anyof", Group(("Health", "Good")), Group(("Health", "Fair"))));
        Assert.Equal("Pass", anyOf.ResultStatus);
        Assert.Equal(["Primary Battery"], Names(anyOf.MatchedTelemetry));

        // With allof, a group that matches nothing fails the search, even though group 1 alone
        // reaches instance 1; groups are numbered from 1 in the message.
        var allOfMissingGroup = await Search(Param("Battery", 1, "exact", "allof", Group(("Health", "Good")), Group(("Health", "Poor"))));
        Assert.Equal("Fail", allOfMissingGroup.ResultStatus);
        Assert.Contains("1 or more parameter Groups did not match", allOfMissingGroup.AllInfo);
        Assert.Contains("'PropertyName: Health and PropertyValue: Poor' are not matched for all the devices in GroupNo:2.", allOfMissingGroup.AllInfo);

        var anyOfNone = await Search(Param("Battery", 1, "exact", "anyof", Group(("Health", "Poor"))));
        Assert.Equal("Fail", anyOfNone.ResultStatus);
        Assert.Contains("Matched Devices count for none of the groups is greater than the requested instances 1.", anyOfNone.AllInfo);
    }

    [Fact]
    public async Task DepthSearch_FailsOnADuplicateOrUnknownPropertyName()
    {
        // The same PropertyName twice in one group fails, and the message names the group.
        var duplicate = await Search(Param("Battery", 1, "exact", "allof", Group(("Health", "Good"), ("Health", "Fair"))));
        Assert.Equal("Fail", duplicate.ResultStatus);
        Assert.Contains("GroupNo: 1. The PropertyName: Health is duplicated.", duplicate.AllInfo);

        // A property name that no device has fails, also under anyof.
        var unknown = await Search(Param("Battery", 1, "exact", "anyof", Group(("Colour", "Red"))));
        Assert.Equal("Fail", unknown.ResultStatus);
        Assert.Contains("Property Name: Colour does not match with any Value", unknown.AllInfo);
    }

    // Wrong input ends in Fail with its message.
    public static TheoryData<SearchParam, string> BadInput => new()
    {
        { Param("", 1, "", "", Group(("", ""))), "DeviceType is Null or Empty" },
        { Param("Battery", null, "", ""), "Empty, zero and negative instance value" },
        { Param("Battery", 0, "exact", "allof", Group(("Health", "Good"))), "Empty, zero and negative instance value" },
        { Param("", 1, "exact", "allof", Group(("Health", "Good"))), "Provided Value(s) are incorrect for either of the fields" },
        { Param("Battery", 1, "exact", "allof", Group(("Health", "Good"), (" ", "Good"))), "Provided Value(s) are incorrect for either of the fields" },
        { Param("Battery", 1, "like", "allof", Group(("Health", "Good"))), "Incorrect value provided for SearchCriteria: like" },
        { Param("Battery", 1, "exact", "oneof", Group(("Health", "Good"))), "OperatorName: 'oneof' is not a qualified value" },
        { new() { DeviceType = "Battery", Instance = 1, SearchCriteria = "exact", OperatorName = "allof", SearchPattern = "Wide", AllParameters = [Group(("Health", "Good"))] },
            "SearchPattern:'Wide' is not a qualified value" },
        { Param("Fan", 1, "", ""), "Incorrect value provided for DeviceType or Device not present" },
    };

    /// <summary>
    /// Each BadInput row only needs its message to appear somewhere in AllInfo. A null Instance and
    /// an Instance of 0 give the same message, a blank property name counts as incorrect, and "Fan"
    /// is not a DeviceType value.
    /// </summary>
    [Theory]
    [MemberData(nameof(BadInput))]
    public async Task WrongInput_FailsWithItsMessage(SearchParam searchParam, string message)
    {
        var result = await Search(searchParam);
        Assert.Equal("Fail", result.ResultStatus);
        Assert.Contains(message, result.AllInfo);
    }

    [Fact]
    public async Task OneFailingSearchParamMakesTheWholeCallFail()
    {
        // The first param fails for want of a third battery and the second passes, so the call
        // fails while MatchedTelemetry still holds the second param's match.
        var result = await Search(Param("Battery", 3, "", ""), Param("Battery", 1, "exact", "allof", Group(("Health", "Good"))));

        Assert.Equal("Fail", result.ResultStatus);
        Assert.Equal(["Primary Battery"], Names(result.MatchedTelemetry));
    }
}
