using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Melmedex.DataModel.Core;
using Melmedex.Monitoring.Core;
using Melmedex.Resource.Core;
using Melmedex.Tools.Common;
using MongoDB.Bson;

namespace Melmedex.Application.Core
{
    /// <summary>
    /// SessionStore and SessionSummaryStore name the stores the manager keeps sessions and their
    /// summaries in; both default to the in-memory store.
    /// </summary>
    public class SessionManagerSettings : ServiceSettings
    {
        public SessionManagerSettings()
        {
            Type = typeof(SessionManager).GetTypeAndAssemblyName();
            ServiceType = typeof(SessionManager).GetTypeAndAssemblyName();
        }

        public DataStoreSettings SessionStore { get; set; } = new MemoryDataStoreSettings();

        public DataStoreSettings SessionSummaryStore { get; set; } = new MemoryDataStoreSettings();
    }

    /// <summary>
    /// Creates sessions of SessionType and keeps them, with their summaries.
    /// </summary>
    public class SessionManager : Service
    {
        private SessionManagerSettings _sessionSettings;

        public SessionManager(SessionManagerSettings settings) : base(settings)
        {
            _sessionSettings = settings;
        }

        public Type SessionType { get; set; } = typeof(Session);

        public DataStore SessionStore { get; private set; }

        public DataStore SessionSummaryStore { get; private set; }

        /// <summary>
        /// The registered ResourceManager, or null when there is none.
        /// </summary>
        public ResourceManager ResourceManager { get; private set; }

        public override IEnumerable<Type> GetServicesRequired()
        {
            yield return typeof(DataStoreService);
        }

        public override Task InitializeAsync()
        {
            var dataStores = ServiceCollection.Instance.GetService<DataStoreService>();
            SessionStore = dataStores.Create(GetType().Name + ".Sessions", _sessionSettings.SessionStore);
            SessionSummaryStore = dataStores.Create(GetType().Name + ".SessionSummaries", _sessionSettings.SessionSummaryStore);
            ResourceManager = ServiceCollection.Instance.GetService<ResourceManager>();
            return Task.CompletedTask;
        }

        public virtual Task<Session> CreateSessionAsync(string name, string applicationId, string applicationName, string userId, string submitter, Dictionary<string, object> options)
        {
            var session = (Session)Activator.CreateInstance(SessionType);
            session._id = ObjectId.GenerateNewId().ToString();
            session._ownerId = userId;
            session.Name = name;
            session.ApplicationId = applicationId;
            session.ApplicationName = applicationName;
            session.Submitter = submitter;
            session.DebugThread = new ThreadReference("session-" + session._id);

            SessionStore.StoreObject(session._id, session);
            SessionSummaryStore.StoreObject(session._id, new SessionSummary() { SessionId = session._id });
            return Task.FromResult(session);
        }

        /// <summary>
        /// Null when no session has that id.
        /// </summary>
        public virtual Session GetSessionById(string sessionId)
        {
            return SessionStore.GetObjectById(sessionId, SessionType) as Session;
        }

        public T GetSessionById<T>(string sessionId) where T : Session
        {
            return GetSessionById(sessionId) as T;
        }

        public virtual Task DeleteSessionAsync(Session session)
        {
            SessionStore.DeleteObject(session.GetId());
            return Task.CompletedTask;
        }

        /// <summary>
        /// Where the session's files are kept.
        /// </summary>
        public virtual string GetStorageId(Session session)
        {
            return session.GetId();
        }

        /// <summary>
        /// A store of the session's own, named within it.
        /// </summary>
        public virtual DataStore CreateDataStore(Session session, string name)
        {
            return ServiceCollection.Instance.GetService<DataStoreService>().Create(session.GetId() + "-" + name, new MemoryDataStoreSettings());
        }

        /// <summary>
        /// Frees what the session holds beyond its files; nothing here.
        /// </summary>
        public virtual Task CleanResourcesAsync(Session session)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Refreshes the storage references among a run's inputs; nothing here.
        /// </summary>
        public virtual void UpdateStorageReferenceInputs(Dictionary<string, object> inputValues)
        {
        }
    }
}
