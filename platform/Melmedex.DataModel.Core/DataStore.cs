using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.DataModel.Core.SearchFilterNodes;

namespace Melmedex.DataModel.Core
{
    public enum SortOrder
    {
        Unordered
    }

    /// <summary>
    /// Marks a store whose searches can match inside arrays (SearchFilterNodeArrayMatch).
    /// </summary>
    public interface IDataStoreCanArraySearch
    {
    }

    /// <summary>
    /// One page of objects; ContinuationToken is null on the last page.
    /// </summary>
    public class EnumerableSegment
    {
        public IEnumerable<object> Results { get; set; }
        public string ContinuationToken { get; set; }
    }

    /// <summary>
    /// Type names the DataStore class that DataStoreService creates from these settings.
    /// </summary>
    public class DataStoreSettings
    {
        public string Type { get; set; }
    }

    /// <summary>
    /// Keeps objects by id.
    /// </summary>
    public abstract class DataStore
    {
        protected DataStoreSettings _settings;

        protected DataStore(DataStoreSettings settings)
        {
            _settings = settings;
        }

        public abstract void Clear();
        public abstract object GetObjectById(string objectId, Type type);
        public abstract void DeleteObjects(SearchFilter filter);
        public abstract IEnumerable<object> Search(SearchFilter filter, Type type);
        public abstract void StoreObject(string objectId, object obj);
        public abstract void UpdateObject(string objectId, object obj);
        public abstract void DeleteObject(string objectId);
        public abstract IEnumerable<object> GetAllObjects(Type type);
        public abstract void UpdateProperty(string objectId, string propName, object value);
        public abstract long Count(SearchFilter filter);
        public abstract void PullFromPropertyList<T>(string objectId, string propName, T value);
        public abstract void PushToPropertyList<T>(string objectId, string propName, T value);
        public abstract void PullFromDictionary(string objectId, string dictionaryPropName, string key);
        public abstract void PullFromPropertyListWithFilter<T>(string objectId, string propName, SearchFilter searchFilter);

        /// <summary>
        /// Pages through the objects that pass the filter (all of them without one); the token is
        /// the offset of the next page.
        /// </summary>
        public virtual EnumerableSegment GetAllObjects(Type type, int? count, SearchFilter filter, SortOrder sortOrder = SortOrder.Unordered, string continuousToken = null)
        {
            var all = (filter == null ? GetAllObjects(type) : Search(filter, type)).ToList();
            int offset = continuousToken == null ? 0 : int.Parse(continuousToken);
            int take = count ?? all.Count - offset;
            return new EnumerableSegment()
            {
                Results = all.Skip(offset).Take(take).ToList(),
                ContinuationToken = offset + take < all.Count ? (offset + take).ToString() : null
            };
        }

        public T GetObjectById<T>(string objectId)
        {
            var obj = GetObjectById(objectId, typeof(T));
            return obj == null ? default(T) : (T)obj;
        }

        /// <summary>
        /// Search&lt;T&gt;("Name", v1, "Version", v2): the objects whose every named property equals
        /// its value.
        /// </summary>
        public IEnumerable<T> Search<T>(params object[] keysAndValues)
        {
            SearchFilterNode tree = null;
            for (int i = 0; i < keysAndValues.Length; i += 2)
            {
                var node = new SearchFilterNodeValue((string)keysAndValues[i], keysAndValues[i + 1]);
                tree = tree == null ? node : new SearchFilterNodeOperator(OperatorType.And, tree, node);
            }
            return Search(new SearchFilter(typeof(T), tree), typeof(T)).Cast<T>();
        }
    }
}
