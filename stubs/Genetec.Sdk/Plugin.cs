// Stand-in for the Genetec Security Center SDK role plug-in base: the host hands the plug-in its engine and
// role, then calls OnPluginLoaded and OnPluginStart; it disposes the plug-in when the role stops.
using System;

namespace Genetec.Sdk.Plugin
{
    public abstract class Plugin : IDisposable
    {
        private bool m_disposed;

        public Engine Engine { get; private set; }

        /// <summary>The Guid of the plug-in's role.</summary>
        public Guid PluginGuid { get; private set; }

        /// <summary>Set by the host: the connection string of the plug-in's database.</summary>
        public string DatabaseConnectionString { get; set; }

        /// <summary>Host side: loads the plug-in for its role and starts it.</summary>
        public void Start(Engine engine, Guid roleGuid)
        {
            Engine = engine;
            PluginGuid = roleGuid;
            OnPluginLoaded();
            OnPluginStart();
        }

        public void Dispose()
        {
            if (!m_disposed)
            {
                m_disposed = true;
                Dispose(true);
            }
        }

        protected abstract void OnPluginLoaded();

        protected abstract void OnPluginStart();

        protected abstract void Dispose(bool disposing);
    }
}
