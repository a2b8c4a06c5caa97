/*
 * Plugin that, once given the analyzer commands, publishes them for network remote control.
 */
using Pelrivia.AnalysisPlatform.Api.RemoteControl;
using Pelrivia.Platform.NetworkRemoteControl.Analyzer;
using Pelrivia.Platform.NetworkRemoteControl.Core;
using Pelrivia.Platform.RemoteControl;

namespace Pelrivia.Platform.NetworkRemoteControl.Plugins
{
    public class AnalyzerNetworkRemoteController : NetworkRemoteControllerPluginBase, IAnalyzerController<IAnalyzerCommands>
    {
        public virtual void InitializeController(IAnalyzerCommands commands)
        {
            // Wraps the servant in the tie class and registers it under this fixed name.
            AddController(new AnalyzerRemoteControlTie_(new AnalyzerRemoteControlServant(commands)), "Pelrivia.AnalyzerRemoteControl");
        }
    }
}
