/*
 * Data store that reads AzureSession objects from a remote HTTP service, sending a bearer token
 * and using a base address, both taken from its settings.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using IdentityModel.Client;
namespace Melmedex.Application.Azure
{
	public class AzureSessionDataStore : DataModel.Core.DataStore
	{
		private string _token;
		private string _uri;
		/// <summary>
		/// Token and Uri are copied once here, so changing the settings object later has no effect
		/// on this store.
		/// </summary>
		public AzureSessionDataStore(AzureSessionDataStoreSettings settings) : base(settings)
		{
			_token = settings.Token;
			_uri = settings.Uri;
		}

		public override void Clear()
		{
			throw new NotImplementedException();
		}

		public override object GetObjectById(string objectId, Type type)
		{
			_clientApps.SetBearerToken(_token);
			try
			{
				// Issues a GET to the base address plus "/session/" plus the id (for example Uri
				// "X" and id "42" give "X/session/42"), blocks for the body and parses it with
				// Session.FromText. Any exception, such as a failed request or unparsable text,
				// yields null, and so does parsed text that is not an AzureSession, because of the
				// "as" cast.
				return Application.Core.Session.FromText(_clientApps.GetAsync(_uri + "/session/" + objectId).Result.Content.ReadAsStringAsync().Result) as AzureSession;
			}
			catch
			{
				return null;
			}
		}

		public override void DeleteObjects(DataModel.Core.SearchFilter filter)
		{
			throw new NotImplementedException();
		}

		public override IEnumerable<object> Search(DataModel.Core.SearchFilter filter, Type type)
		{
			throw new NotImplementedException();
		}

		public override void StoreObject(string objectId, object obj)
		{
			throw new NotImplementedException();
		}

		public override void UpdateObject(string objectId, object obj)
		{
			throw new NotImplementedException();
		}
		public override void DeleteObject(string objectId)
		{
			throw new NotImplementedException();
		}

		public override IEnumerable<object> GetAllObjects(Type type)
		{
			throw new NotImplementedException();
		}
		public override void UpdateProperty(string objectId, string propName, object value)
		{
			throw new NotImplementedException();
		}

		public override DataModel.Core.EnumerableSegment GetAllObjects(Type type, int? count, DataModel.Core.SearchFilter filter, DataModel.Core.SortOrder sortOrder = DataModel.Core.SortOrder.Unordered, string continuousToken = null)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// One HttpClient is shared by every instance of this store; each lookup sets the bearer
		/// token on it just before sending.
		/// </summary>
		private static HttpClient _clientApps = new HttpClient();

		public override long Count(DataModel.Core.SearchFilter filter)
		{
			throw new NotImplementedException();
		}

		public override void PullFromPropertyList<T>(string objectId, string propName, T value)
		{
			throw new NotImplementedException();
		}

		public override void PushToPropertyList<T>(string objectId, string propName, T value)
		{
			throw new NotImplementedException();
		}

		public override void PullFromDictionary(string objectId, string dictionaryPropName, string key)
		{
			throw new NotImplementedException();
		}

		public override void PullFromPropertyListWithFilter<T>(string objectId, string propName, DataModel.Core.SearchFilter searchFilter)
		{
			throw new NotImplementedException();
		}
	}
}
