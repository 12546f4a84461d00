/*
 * Keeps the configured applications in a private in-memory store keyed by Id and starts their
 * sessions through the registered SessionManager. RunSessionAsync then records a run on an
 * existing session. The work is done synchronously, and a completed task is returned. Looking up
 * an application by id and creating its session is the order the example host follows.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Melmedex.DataModel.Core;
using Melmedex.Tools.Common;

namespace Melmedex.Application.Core
{
    /// <summary>
    /// A stored workflow application.
    /// </summary>
    public class Application
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public bool ShouldCheckInternalCredits { get; set; }
    }

    public class NotEnoughCreditException : Exception
    {
        /// <summary>
        /// The solution name is put into the message: "gpu" gives "Not enough gpu credit.".
        /// </summary>
        public NotEnoughCreditException(string solution) : base("Not enough " + solution + " credit.")
        {
        }
    }

    public class ApplicationsServiceSettings : ServiceSettings
    {
        public ApplicationsServiceSettings()
        {
            // Both Type and ServiceType name ApplicationsService, the same pattern the other
            // settings classes in this document use.
            Type = typeof(ApplicationsService).GetTypeAndAssemblyName();
            ServiceType = Type;
        }

        public List<Application> Applications { get; set; } = new List<Application>();
    }

    /// <summary>
    /// Holds the applications and starts their sessions; the workflow engine that runs them is not
    /// part of this module.
    /// </summary>
    public class ApplicationsService : Service
    {
        public ApplicationsService(ApplicationsServiceSettings settings) : base(settings)
        {
            // Each service instance gets its own store. It is not made through DataStoreService,
            // so no other code can reach it by a store id.
            Store = new MemoryDataStore(new MemoryDataStoreSettings());
            // Applications are stored by Id. If two share an Id, the later one replaces the
            // earlier, because StoreObject overwrites.
            foreach (var application in settings.Applications)
                Store.StoreObject(application.Id, application);
        }

        public DataStore Store { get; }

        public override IEnumerable<Type> GetServicesRequired()
        {
            // InitSessionAsync and RunSessionAsync fetch SessionManager from the shared collection
            // when they are called, so it has to be registered as well.
            yield return typeof(SessionManager);
        }

        public Application GetApplication(string applicationId)
        {
            // An unknown id gives null, because GetObjectById<T> returns default for a missing
            // object.
            return Store.GetObjectById<Application>(applicationId);
        }

        public Task<Session> InitSessionAsync(string name, Application application, string userId, string submitter, Dictionary<string, object> options)
        {
            // Only the application's Id and Name are passed on. The options dictionary goes to the
            // session manager untouched, and a null application throws here.
            return ServiceCollection.Instance.GetService<SessionManager>().CreateSessionAsync(name, application.Id, application.Name, userId, submitter, options);
        }

        /// <summary>
        /// Records the run on the session: its inputs, storage references refreshed, and its state.
        /// </summary>
        public Task RunSessionAsync(Session session, Application application, Dictionary<string, object> inputValues)
        {
            var sessionManager = ServiceCollection.Instance.GetService<SessionManager>();
            // The inputs are refreshed before they are put on the session, so the stored session
            // carries the refreshed values. The base manager leaves them as they are.
            sessionManager.UpdateStorageReferenceInputs(inputValues);
            session.Inputs = inputValues;
            session.State = "Running";
            // With the in-memory store this puts back the same instance, so readers already see
            // the changed Inputs and State.
            sessionManager.SessionStore.UpdateObject(session.GetId(), session);
            return Task.CompletedTask;
        }
    }
}
