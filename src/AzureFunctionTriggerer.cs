/*
 * Sends HTTP requests to Azure Functions registered by name in the settings.
 * CreateTriggerAzureFunctionHttpRequest looks up the name and builds the azurewebsites.net URI. It
 * adds the function key header and optionally a JSON body. TriggerAzureFunctionAsync sends that
 * request through the one HttpClient the service creates and disposes.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Melmedex.Tools.Common;
using Newtonsoft.Json;

namespace Melmedex.Application.Azure
{
    /// <summary>
    /// Parts of a function's address and its access key, as used to build a request.
    /// </summary>
    public class AzureFunctionInfo
    {
        public string AppName;
        public string FunctionName;
        public string FunctionKey;
    }

    public class AzureFunctionTriggererServiceSettings : ServiceSettings
    {
        public AzureFunctionTriggererServiceSettings()
        {
            this.Type = typeof(AzureFunctionTriggerer).GetTypeAndAssemblyName();
            this.ServiceType = typeof(AzureFunctionTriggerer).GetTypeAndAssemblyName();
        }
        /// <summary>
        /// Keyed by the name callers pass. Starts empty so lookups work when nothing is configured.
        /// </summary>
        public Dictionary<string, AzureFunctionInfo> AzureFunctions { get; set; } = new Dictionary<string, AzureFunctionInfo>();
    }

    public class AzureFunctionTriggerer : Service
    {
        AzureFunctionTriggererServiceSettings _settings;
        /// <summary>
        /// One client is created per service instance and reused for every request until Dispose.
        /// </summary>
        HttpClient _httpClient;

        public AzureFunctionTriggerer(AzureFunctionTriggererServiceSettings settings) : base(settings)
        {
            _settings = settings;
            _httpClient = new HttpClient();
        }

        public override void Dispose()
        {
            base.Dispose();
            _httpClient?.Dispose();
        }

        public override IEnumerable<Type> GetServicesRequired()
        {
            yield break;
        }

         /// <summary>
         /// Throws InvalidOperationException for an unregistered name before building anything.
         /// </summary>
         public HttpRequestMessage CreateTriggerAzureFunctionHttpRequest(HttpMethod  httpMethod, string name, Object body = null)
        {
            if (!_settings.AzureFunctions.ContainsKey(name))
            {
                throw new InvalidOperationException("App name: " + name + " is not registred.");
            }

            AzureFunctionInfo azureFunction = _settings.AzureFunctions[name];
            string uriForFunction = "https://" + azureFunction.AppName + ".azurewebsites.net/api/" + azureFunction.FunctionName; 
            HttpRequestMessage request = new HttpRequestMessage(httpMethod, uriForFunction);
            string key = azureFunction.FunctionKey;

            // x-functions-key is the header Azure Functions reads for function-level keys.
            request.Headers.Add("x-functions-key", key);

            // With a null body the request has no content. Otherwise the object is serialized with
            // Newtonsoft and sent as UTF-8 application/json.
            if (body != null)
            {
                request.Content = new StringContent(
                    JsonConvert.SerializeObject(body),
                    Encoding.UTF8,
                    "application/json");
            }

            return request;

        }
        /// <summary>
        /// The unregistered-name exception is thrown synchronously, not through the returned task.
        /// The caller receives the response and owns it.
        /// </summary>
        public Task<HttpResponseMessage> TriggerAzureFunctionAsync(HttpMethod httpMethod, string name, Object body = null)
        {
            HttpRequestMessage request = CreateTriggerAzureFunctionHttpRequest(httpMethod, name, body);
            return _httpClient.SendAsync(request);
        }

    }
}
