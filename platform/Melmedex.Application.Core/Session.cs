using System.Collections.Generic;
using System.Threading.Tasks;
using Melmedex.Monitoring.Core;
using Newtonsoft.Json;

namespace Melmedex.Application.Core
{
    /// <summary>
    /// A run of an application for a user; the session manager's SessionType gives the concrete
    /// class.
    /// </summary>
    public class Session
    {
        public string _id { get; set; }
        public string _ownerId { get; set; }
        public string Name { get; set; }
        public string ApplicationId { get; set; }
        public string ApplicationName { get; set; }
        public string Submitter { get; set; }
        public string State { get; set; }
        public Dictionary<string, object> Inputs { get; set; }
        public ThreadReference DebugThread { get; set; }

        public string GetId()
        {
            return _id;
        }

        public Task LogDebugMessageAsync(string message)
        {
            return Monitor.Instance?.LogDebugMessageAsync(DebugThread, message) ?? Task.CompletedTask;
        }

        /// <summary>
        /// Reads a session from its JSON; the "$type" it carries gives back the concrete session
        /// type.
        /// </summary>
        public static Session FromText(string text)
        {
            return JsonConvert.DeserializeObject<Session>(text, new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.Auto });
        }
    }
}
