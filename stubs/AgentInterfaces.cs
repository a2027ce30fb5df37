// Stand-in for the agent framework's interfaces: the agent, its plug-in manager's events and an agent plug-in.
using System;
using System.Collections.Generic;
using Torritix.TechHub.Common.Diagnostics.PluginInformation;

namespace Torritix.Client.Framework.Interfaces
{
    public interface IAgent
    {
        IPluginManager PluginManager { get; }
    }

    public interface IPluginManager
    {
        event EventHandler<PluginStateChangedEventArgs> PluginsStarted;
        event EventHandler<PluginStateChangedEventArgs> PluginsStopped;
    }

    public class PluginStateChangedEventArgs(IReadOnlyList<object> changedPlugins) : EventArgs
    {
        /// <summary>The plug-ins that started or stopped.</summary>
        public IReadOnlyList<object> ChangedPlugins { get; } = changedPlugins;
    }

    public interface IAgentPlugin
    {
        AgentPluginInfo GetAgentPluginInfo();
        void OnStartPlugin();
        void OnStopPlugin();
    }
}
