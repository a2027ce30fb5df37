// Stand-in for the agent framework's plug-in annotations: plain attributes that carry their values.
using System;

namespace Torritix.Client.Framework.Common.Annotations
{
    public class PluginAttribute(string guid, string name) : Attribute
    {
        public string Guid { get; } = guid;
        public string Name { get; } = name;
        public string? Version { get; set; }
        public string? Description { get; set; }
    }

    public class PublisherAttribute : Attribute
    {
        public string? Name { get; set; }
        public string? Website { get; set; }
        public string? Support { get; set; }
    }

    public class PublishedInterfaceAttribute(Type type) : Attribute
    {
        public Type Type { get; } = type;
    }
}
