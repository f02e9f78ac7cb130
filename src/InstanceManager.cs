/*
 * Gives each namespace string one SdkEnvironment, made by the indexer on first lookup and reused
 * after that. Every controller, model and AdManager built with the same namespace therefore shares
 * one config, network manager, database and table cache. The constructor builds the network
 * manager and persistent settings at once. The token controller is only built on the first read of
 * SdkTokenApiController. PersistentSettings keeps the suspend timestamp as text in a file of the
 * namespace's folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DraleRel.shared.Controllers;
using DraleRel.shared.Controllers._6._9.x;
using System.Threading.Tasks;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.shared.Models;
using DraleRel.shared.Network;

namespace DraleRel.shared
{
    /// <summary>
    /// Holds one environment for each namespace, made on first use.
    /// </summary>
    internal static class InstanceManager
    {
        public static readonly EnvironmentSet Environemnt = new EnvironmentSet();

        internal class EnvironmentSet
        {
            private readonly ConcurrentDictionary<string, SdkEnvironment> m_environments = new ConcurrentDictionary<string, SdkEnvironment>();

            /// <summary>
            /// Under a race, GetOrAdd may run the factory more than once, but every caller gets
            /// back the one stored environment.
            /// </summary>
            public SdkEnvironment this[string nameSpace] => m_environments.GetOrAdd(nameSpace, ns => new SdkEnvironment(ns));
        }
    }

    /// <summary>
    /// What the controllers and models of one namespace share: settings, network, storage and
    /// logging.
    /// </summary>
    internal class SdkEnvironment
    {
        private readonly string m_nameSpace;
        private readonly DbInstance m_db = new DbInstance();
        /// <summary>
        /// Keyed by row type, so all GetTableSafe calls for one type share one table and its loaded
        /// rows.
        /// </summary>
        private readonly ConcurrentDictionary<Type, object> m_tables = new ConcurrentDictionary<Type, object>();

        public SdkEnvironment(string nameSpace)
        {
            m_nameSpace = nameSpace;
            NetworkManager = new NetworkManager(GetLogger<NetworkManager>());
            PersistentSettings = new PersistentSettings(nameSpace);
            // Lazy in its default mode creates one controller even if threads read it at the same
            // time.
            m_sdkTokenApiController = new Lazy<ISdkTokenApiController>(() => new SdkTokenApiController(nameSpace));
        }

        private readonly Lazy<ISdkTokenApiController> m_sdkTokenApiController;
        public ISdkTokenApiController SdkTokenApiController => m_sdkTokenApiController.Value;
        /// <summary>The AdManager of each placement, by placement id.</summary>
        public Dictionary<string, AdManager> AdManagers { get; } = new Dictionary<string, AdManager>();
        public PersistentSettings PersistentSettings { get; }

        public NetworkRequest SetDefaultUserAgent(NetworkRequest request)
        {
            // Returns the same request so calls can chain, as AdManager.RequestAd does.
            request.UserAgent = SDKUserAgent;
            return request;
        }

        /// <summary>
        /// One instance for the environment's life, so endpoints set on it are seen by every
        /// AdManager that reads it later.
        /// </summary>
        public SharedConfig Config { get; } = new SharedConfig();
        public int RetryAttemptCritical { get; set; } = 3;
        public TimeSpan DelayForSoftError { get; set; } = TimeSpan.FromSeconds(2);
        public NetworkManager NetworkManager { get; }
        public string SDKUserAgent { get; set; } = "DraleRel/6.11 (Windows; net10.0)";

        /// <summary>
        /// A new request on each read.
        /// </summary>
        public NetworkRequest NetworkRequest => new NetworkRequest();

        /// <summary>
        /// Example: GetLogger&lt;AdManager&gt;() in namespace "app" writes lines tagged
        /// "app.AdManager".
        /// </summary>
        public Logger GetLogger<T>() => new Logger($"{m_nameSpace}.{typeof(T).Name}");

        /// <summary>
        /// The database already exists, so the task is complete when returned.
        /// </summary>
        public Task<DbInstance> GetDbSafeAsync() => Task.FromResult(m_db);

        public DbTable<T> GetTableSafe<T>() where T : DBEntity
        {
            // The cast holds because each key is typeof(T) and its factory makes a DbTable<T>.
            return (DbTable<T>)m_tables.GetOrAdd(typeof(T), _ => new DbTable<T>(m_nameSpace));
        }
    }

    internal class SharedConfig
    {
        /// <summary>Where session data reports are posted; no report is sent while it is empty.</summary>
        public string EndpointSdkBi { get; set; }
        /// <summary>Where ads are requested.</summary>
        public string EndpointAds { get; set; }
    }

    /// <summary>Settings of one namespace that are kept on disk.</summary>
    internal class PersistentSettings
    {
        private readonly string m_suspendTimestampPath;

        public PersistentSettings(string nameSpace)
        {
            m_suspendTimestampPath = Models.Storage.LocalStorage.PathOf(nameSpace, nameof(SdkTokenApiSuspendTimestamp));
        }

        public long SdkTokenApiSuspendTimestamp
        {
            get
            {
                // A missing file, or text that is not a whole number, reads as 0.
                return System.IO.File.Exists(m_suspendTimestampPath) && long.TryParse(System.IO.File.ReadAllText(m_suspendTimestampPath), out long ticks) ? ticks : 0;
            }
            // Each set overwrites the file with the ticks as decimal text.
            set => System.IO.File.WriteAllText(m_suspendTimestampPath, value.ToString());
        }
    }
}
