using System;
using System.Collections.Concurrent;
using Melmedex.Tools.Common;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Bson.Serialization.Serializers;

namespace Melmedex.DataModel.Core
{
    public class DataStoreServiceSettings : ServiceSettings
    {
        public DataStoreServiceSettings()
        {
            Type = typeof(DataStoreService).GetTypeAndAssemblyName();
            ServiceType = Type;
        }
    }

    /// <summary>
    /// Makes data stores from their settings' Type; a store asked for again by the same id is the
    /// one made first.
    /// </summary>
    public class DataStoreService : Service
    {
        private ConcurrentDictionary<string, DataStore> _stores = new ConcurrentDictionary<string, DataStore>();

        /// <summary>
        /// Stores serialize the platform's objects through BSON: its own types are allowed beside
        /// the driver's defaults, and enums are kept as their names.
        /// </summary>
        static DataStoreService()
        {
            BsonSerializer.RegisterSerializer(new ObjectSerializer(type => ObjectSerializer.DefaultAllowedTypes(type) || !(type.Namespace ?? "").StartsWith("System")));
            ConventionRegistry.Register("EnumsAsNames", new ConventionPack() { new EnumRepresentationConvention(BsonType.String) }, type => true);
        }

        public DataStoreService(DataStoreServiceSettings settings) : base(settings)
        {
        }

        public DataStore Create(string id, DataStoreSettings settings)
        {
            return _stores.GetOrAdd(id, _ => (DataStore)Activator.CreateInstance(System.Type.GetType(settings.Type, true), settings));
        }
    }
}
