// Stand-ins for the host side: the agent program, which loads and starts the plug-ins, and a
// diagnostic plug-in, which stands in for a device scan. Neither is rebuilt; they only let the
// telemetry collector run.
using System;
using System.Collections.Generic;
using System.Threading;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Diagnostics.PluginInformation;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;

namespace StandIns
{
    /// <summary>The agent: its plug-in manager starts and stops the plug-ins it is given.</summary>
    public class Agent : IAgent
    {
        public PluginManager PluginManager { get; } = new();
        IPluginManager IAgent.PluginManager => PluginManager;
    }

    public class PluginManager : IPluginManager
    {
        public event EventHandler<PluginStateChangedEventArgs>? PluginsStarted;
        public event EventHandler<PluginStateChangedEventArgs>? PluginsStopped;

        public void StartPlugins(params IAgentPlugin[] plugins)
        {
            foreach (IAgentPlugin plugin in plugins) plugin.OnStartPlugin();
            PluginsStarted?.Invoke(this, new PluginStateChangedEventArgs(plugins));
        }

        public void StopPlugins(params IAgentPlugin[] plugins)
        {
            foreach (IAgentPlugin plugin in plugins) plugin.OnStopPlugin();
            PluginsStopped?.Invoke(this, new PluginStateChangedEventArgs(plugins));
        }
    }

    /// <summary>A diagnostic plug-in that reports the devices it is given.</summary>
    public class DiagnosticPlugin(Guid guid, List<CommodityDataCommonFormat> devices) : IDiagnostic, IAgentPlugin
    {
        public List<CommodityDataCommonFormat>? CollectData(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return devices;
        }

        public AgentPluginInfo GetAgentPluginInfo() =>
            new() { PluginName = "Diagnostic Plugin", PluginGuid = guid, PluginEnabled = true };

        public void OnStartPlugin() { }
        public void OnStopPlugin() { }
    }
}
