/*
 * Keeps objects in a concurrent dictionary by id and hands back the stored instances themselves.
 * Searches, counts and bulk deletes all go through Matching, which keeps objects of the asked type
 * that pass the filter tree. Property and list updates reach into the stored instance by a dotted
 * path and change it in place. Because instances are shared, a caller's later changes to an object
 * it stored or read are visible to every reader, which is why SessionSummary.Get clones what it
 * reads.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Tools.Common;

namespace Melmedex.DataModel.Core
{
    public class MemoryDataStoreSettings : DataStoreSettings
    {
        public MemoryDataStoreSettings()
        {
            // DataStoreService passes this name to Type.GetType to build a MemoryDataStore from
            // these settings.
            Type = typeof(MemoryDataStore).GetTypeAndAssemblyName();
        }
    }

    /// <summary>
    /// The platform's general store: objects kept in memory by id, the same instances handed back.
    /// </summary>
    public class MemoryDataStore : DataStore, IDataStoreCanArraySearch
    {
        private ConcurrentDictionary<string, object> _objects = new ConcurrentDictionary<string, object>();

        public MemoryDataStore(MemoryDataStoreSettings settings) : base(settings)
        {
        }

        private IEnumerable<KeyValuePair<string, object>> Matching(SearchFilter filter, Type type)
        {
            // Subclasses of the type match as well. ToList takes a snapshot, so DeleteObjects can
            // remove entries while it walks the result. A null filter or a null tree keeps every
            // object of the type.
            return _objects.Where(kv => type.IsInstanceOfType(kv.Value) && (filter?.Tree == null || filter.Tree.Matches(kv.Value))).ToList();
        }

        public override void Clear()
        {
            _objects.Clear();
        }

        public override object GetObjectById(string objectId, Type type)
        {
            // Gives null both for an unknown id and for an object that is not of the asked type.
            return _objects.TryGetValue(objectId, out var obj) && type.IsInstanceOfType(obj) ? obj : null;
        }

        public override void DeleteObjects(SearchFilter filter)
        {
            // The filter must not be null, because FilterOnType is read from it. A null
            // FilterOnType widens the match to every object.
            foreach (var kv in Matching(filter, filter.FilterOnType ?? typeof(object)))
                _objects.TryRemove(kv.Key, out _);
        }

        public override IEnumerable<object> Search(SearchFilter filter, Type type)
        {
            return Matching(filter, type).Select(kv => kv.Value);
        }

        public override void StoreObject(string objectId, object obj)
        {
            // Stores the caller's instance itself, so later changes the caller makes to it show up
            // in the store.
            _objects[objectId] = obj;
        }

        public override void UpdateObject(string objectId, object obj)
        {
            // Behaves the same as StoreObject: an id that is not present is added, not rejected.
            _objects[objectId] = obj;
        }

        public override void DeleteObject(string objectId)
        {
            // Deleting an unknown id does nothing.
            _objects.TryRemove(objectId, out _);
        }

        public override IEnumerable<object> GetAllObjects(Type type)
        {
            return Matching(null, type).Select(kv => kv.Value);
        }

        /// <summary>
        /// Sets the property at a dotted path ("A.B") on the stored instance.
        /// </summary>
        public override void UpdateProperty(string objectId, string propName, object value)
        {
            var lastDot = propName.LastIndexOf('.');
            // An unknown id throws KeyNotFoundException from the indexer. For "CustomerId",
            // lastDot is -1, so the owner is the stored object and Substring(0) is the whole name.
            // For "A.B", lastDot is 1, the owner is the value at "A" and the property set is "B".
            var owner = lastDot < 0 ? _objects[objectId] : ReflectionUtils.GetNestedPropertyValue(_objects[objectId], propName.Substring(0, lastDot));
            owner.GetType().GetProperty(propName.Substring(lastDot + 1)).SetValue(owner, value);
        }

        public override long Count(SearchFilter filter)
        {
            // A null filter counts every stored object.
            return Matching(filter, filter?.FilterOnType ?? typeof(object)).Count();
        }

        private IList GetList(string objectId, string propName)
        {
            return (IList)ReflectionUtils.GetNestedPropertyValue(_objects[objectId], propName);
        }

        public override void PullFromPropertyList<T>(string objectId, string propName, T value)
        {
            // IList.Remove takes out only the first equal element and does nothing if the value is
            // absent.
            GetList(objectId, propName).Remove(value);
        }

        public override void PushToPropertyList<T>(string objectId, string propName, T value)
        {
            // The value is appended in place, so a duplicate is added again.
            GetList(objectId, propName).Add(value);
        }

        public override void PullFromDictionary(string objectId, string dictionaryPropName, string key)
        {
            ((IDictionary)ReflectionUtils.GetNestedPropertyValue(_objects[objectId], dictionaryPropName)).Remove(key);
        }

        public override void PullFromPropertyListWithFilter<T>(string objectId, string propName, SearchFilter searchFilter)
        {
            var list = GetList(objectId, propName);
            // The matches are copied with ToList before removing, because removing from a List
            // while enumerating it throws InvalidOperationException. Each Remove takes the first
            // equal element.
            foreach (var item in list.Cast<object>().Where(searchFilter.Tree.Matches).ToList())
                list.Remove(item);
        }
    }
}
