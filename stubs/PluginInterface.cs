// Stand-in for the outside library PluginInterface: the contract between a host program and
// the plug-ins it loads, with only the members the plug-in and the example host use.
using System;

namespace PluginInterface
{
    /// <summary>The program that loads a plug-in.</summary>
    public interface IPluginHost
    {
    }

    public interface IPlugin : IDisposable
    {
        IPluginHost Host { get; set; }
        string Name { get; }
        string Description { get; }
        string Author { get; }
        string Version { get; }
        void Initialize();
    }
}

namespace PluginInterface.Batch
{
    /// <summary>Base of the settings a host keeps for a plug-in task.</summary>
    public class TaskParametersBase
    {
    }
}
