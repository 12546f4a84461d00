/*
 * Pairs a settings class with a session manager. The settings constructor records
 * AzureClientSessionManager as its Type. The manager sets SessionType to AzureSession, and
 * InitializeAsync simply defers to the base SessionManager.
 */
using System;
using System.Threading.Tasks;
using Melmedex.Application.Azure;
using Melmedex.Application.Core;
using Melmedex.Tools.Common;

namespace Melmedex.Application.Azure
{
    public class AzureClientSessionManagerSettings : SessionManagerSettings
    {
        public AzureClientSessionManagerSettings()
        {
            this.Type = typeof(AzureClientSessionManager).GetTypeAndAssemblyName();
        }
    }
    public class AzureClientSessionManager : SessionManager 
    {
        public AzureClientSessionManager(AzureClientSessionManagerSettings settings) : base(settings)
        {
            // Sets the session class the base SessionManager will work with.
            SessionType = typeof(AzureSession);
        }

        public override Task InitializeAsync()
        {
            return base.InitializeAsync();
        }
    }
}
