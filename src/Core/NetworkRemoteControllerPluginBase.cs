using System;
using System.IO;

namespace Pelrivia.Platform.NetworkRemoteControl.Core
{
    /// <summary>
    /// Owns the Ice communicator and the one object adapter that serves the plug-in's controllers.
    /// The adapter's endpoints are the setting NetworkRemoteControl.Endpoints in
    /// NetworkRemoteControl.config beside the assembly.
    /// </summary>
    public abstract class NetworkRemoteControllerPluginBase : IDisposable
    {
        const string AdapterName = "NetworkRemoteControl";
        readonly Ice.Communicator m_communicator;
        readonly Ice.ObjectAdapter m_adapter;

        protected NetworkRemoteControllerPluginBase()
        {
            var initData = new Ice.InitializationData { properties = Ice.Util.createProperties() };
            initData.properties.load(Path.Combine(AppContext.BaseDirectory, AdapterName + ".config"));
            m_communicator = Ice.Util.initialize(initData);
            m_adapter = m_communicator.createObjectAdapter(AdapterName);
        }

        public string Endpoints => m_communicator.getProperties().getProperty(AdapterName + ".Endpoints");

        protected void AddController(Ice.Object servant, string identityName)
        {
            m_adapter.add(servant, Ice.Util.stringToIdentity(identityName));
            m_adapter.activate();
        }

        /// <summary>
        /// Shuts the plug-in down: waits for the calls in progress, then closes the connections.
        /// </summary>
        public void Dispose()
        {
            m_communicator.destroy();
        }
    }
}
