/*
 * Stores objects as JSON text blobs in one Azure Blob container, with each object in its own blob
 * named by the configured directory, a slash and the object id. Single-object reads and writes
 * address that blob directly. Search, count, delete-by-filter and clear all go through
 * LoopOnBlobs: it visits every blob under the directory, and each object is matched in memory by
 * CheckFilterNode. Property and list edits load the whole object as a BsonDocument, change it and
 * write the whole blob back through UpdateObject. Every public method blocks on the storage calls
 * with Wait or Result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Melmedex.DataModel.Core;
using Melmedex.DataModel.Core.SearchFilterNodes;
using Melmedex.Tools.Common;

using Microsoft.Azure.Storage.Blob;

using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace Melmedex.Application.Azure
{
  public class BlobSessionDataStore : DataStore, IDataStoreCanArraySearch
  {
    /// <summary>
    /// Built once from the settings' container URI; every blob read, write and listing goes through
    /// this reference.
    /// </summary>
    private CloudBlobContainer _container;

    /// <summary>
    /// Prefix shared by blob names and listings, so an object stored under an id is found again by
    /// both GetObjectById and the scans.
    /// </summary>
    private string _directory;

    public BlobSessionDataStore(BlobSessionDataStoreSettings settings) : base(settings)
    {
      _container = new CloudBlobContainer(new Uri(settings.ContainerUri));
      _directory = settings.Directory;
    }

    /// <summary>
    /// Runs action on every blob under dirPrefix, one listing page at a time, until the service
    /// returns no continuation token.
    /// </summary>
    private async Task LoopOnBlobs(CloudBlobContainer container, string dirPrefix, Func<CloudBlockBlob, Task> action)
    {
      BlobContinuationToken token = null;

      BlobResultSegment blobList;
      do
      {
        string directory = "";
        // With no prefix the whole container is listed; otherwise the trailing slash keeps a
        // directory "data" from also listing blobs under "data2/".
        if (string.IsNullOrEmpty(dirPrefix))
        {
          directory = null;
        }
        else
        {
          directory = dirPrefix + "/";
        }

        // Flat listing (true) returns blobs at any depth under the prefix as items, with no
        // virtual-directory entries, so the cast to CloudBlockBlob below sees only blobs.
        blobList = await container.ListBlobsSegmentedAsync(directory, true, BlobListingDetails.Metadata, null, token,
          null, null);

        foreach (var blobItem in blobList.Results)
        {
          CloudBlockBlob blob = (CloudBlockBlob)blobItem;
          // Each callback is awaited before the next blob starts, so callbacks never overlap. This
          // is why callers can add to a plain List or increment a local counter.
          await action(blob);
        }

        // A null token means the last page has been read and ends the loop.
        token = blobList.ContinuationToken;
      } while (token != null);
    }

    public override void Clear()
    {
      // Deletes every blob under the directory, one at a time, and blocks until the listing is
      // exhausted.
      LoopOnBlobs(_container, _directory, async blob => { await blob.DeleteIfExistsAsync(); }).Wait();
    }

    public override object GetObjectById(string objectId, Type type)
    {
      // Each object is its own blob under the directory, named by its id.
      var blob = _container.GetBlockBlobReference(_directory + "/" + objectId);
      // A missing blob yields null instead of a download error.
      if (blob.ExistsAsync().Result)
      {
        // The blob holds the JSON written by StoreObject, which is parsed back into the requested
        // type.
        return BsonSerializer.Deserialize(blob.DownloadTextAsync().Result, type);
      }

      return null;
    }

    private bool CheckFilterNode(SearchFilterNode node, object obj)
    {
      // A null node matches everything, so a filter without a tree selects every object.
      if (node == null)
      {
        return true;
      }

      if (node is SearchFilterNodeValue)
      {
        var n = node as SearchFilterNodeValue;
        string k = n.Key;
        var o = n.Value;
        if (obj is BsonDocument)
        {
          var bsonDoc = obj as BsonDocument;
          // A dotted key such as "a.b" walks sub-documents, and a missing final field gives null.
          var v = GetNestedBsonValue(bsonDoc, k);

          // Enum filter values are compared as their names, as the platform stores enums.
          object v2 = v == null ? null : BsonTypeMapper.MapToDotNetValue(v);
          if (o is Enum)
            o = o.ToString();
          // Equals compares boxed .NET values. A stored BSON Int32 5 becomes int 5, which matches
          // a filter value of int 5 but not long 5.
          return Equals(v2, o);
        }
        else
        {
          // For plain objects the key may resolve to several values through nested lists, and the
          // node matches if any one of them equals the filter value.
          return ReflectionUtils.GetNestedPropertiesValuesInList(obj, k).Any(v => Equals(v, o));
        }
      }
      else if (node is SearchFilterNodeOperator)
      {
        var n = node as SearchFilterNodeOperator;
        // Only And and Or are handled, both with C# short-circuiting, so Right is skipped once
        // Left decides the result.
        switch (n.Operator)
        {
          case OperatorType.And:
            return CheckFilterNode(n.Left, obj) && CheckFilterNode(n.Right, obj);
          case OperatorType.Or:
            return CheckFilterNode(n.Left, obj) || CheckFilterNode(n.Right, obj);
          default:
            throw new NotImplementedException("That type of Operator is unknown.");
        }
      }
      else if (node is SearchFilterNodeArrayMatch)
      {
        var n = node as SearchFilterNodeArrayMatch;
        if (obj is BsonDocument)
        {
          var bsonDoc = obj as BsonDocument;
          // The array element match succeeds at the first element that satisfies the nested
          // filter.
          var arr = GetNestedBsonValue(bsonDoc, n.ArrayPropertyName).AsBsonArray;
          if (arr == null)
            return false;

          foreach (var v in arr)
          {
            // Each element is checked as a sub-document, so nested keys are relative to the array
            // item and not to the outer object.
            if (CheckFilterNode(n.SearchFilter, v.AsBsonDocument))
              return true;
          }
        }
        else
        {
          // For plain objects the property is read by reflection, and anything that is not
          // enumerable counts as no match.
          var iEnum = ReflectionUtils.GetNestedPropertyValue(obj, n.ArrayPropertyName) as IEnumerable;
          if (iEnum == null)
            return false;

          foreach (var v in iEnum)
          {
            if (CheckFilterNode(n.SearchFilter, v))
              return true;
          }
        }

        return false;
      }

      // Any other node type throws rather than silently matching or failing.
      throw new NotImplementedException("That type of node is unknown.");
    }

    public override IEnumerable<object> Search(SearchFilter filter, Type type)
    {
      var foundObjects = new List<object>();
      // Every blob is downloaded and deserialized as type before filtering, so the cost grows with
      // the directory's size, not with the number of hits.
      LoopOnBlobs(_container, _directory, async blob =>
      {
        var dataObject = BsonSerializer.Deserialize(await blob.DownloadTextAsync(), type);
        if (CheckFilterNode(filter.Tree, dataObject))
        {
          foundObjects.Add(dataObject);
        }
      }).Wait();
      return foundObjects;
    }

    public override void StoreObject(string objectId, object obj)
    {
      var blob = _container.GetBlockBlobReference(_directory + "/" + objectId);
      // The object is converted to a BsonDocument and stored as its JSON text, which GetObjectById
      // and the scans parse back.
      var txt = obj.ToBsonDocument().ToJson();

      // Uploading replaces the whole blob content, so storing under an existing id overwrites that
      // object entirely.
      blob.UploadTextAsync(txt).Wait();
    }

    public override void UpdateObject(string objectId, object obj)
    {
      this.StoreObject(objectId, obj);
    }

    public override void DeleteObject(string objectId)
    {
      var blob = _container.GetBlockBlobReference(_directory + "/" + objectId);

      blob.DeleteIfExistsAsync().Wait();
    }

    public override void DeleteObjects(SearchFilter filter)
    {
      LoopOnBlobs(_container, _directory, async blob =>
      {
        // Objects are deserialized as the filter's FilterOnType, and only blobs whose object
        // matches the tree are deleted.
        var dataObject = BsonSerializer.Deserialize(await blob.DownloadTextAsync(), filter.FilterOnType);
        if (CheckFilterNode(filter.Tree, dataObject))
        {
          await blob.DeleteAsync();
        }
      }).Wait();
    }

    public override IEnumerable<object> GetAllObjects(Type type)
    {
      var foundObjects = new List<object>();
      LoopOnBlobs(_container, _directory, async blob =>
      {
        var dataObject = BsonSerializer.Deserialize(await blob.DownloadTextAsync(), type);
        foundObjects.Add(dataObject);
      }).Wait();
      return foundObjects;
    }

    private BsonDocument GetNestedBsonDocument(BsonDocument obj, string propertyName)
    {
      // An empty path returns the document itself; GetNestedBsonValue passes "" for top-level
      // fields.
      if (propertyName == "")
        return obj;

      var parts = propertyName.Split('.');
      BsonDocument o = obj;
      foreach (var part in parts)
      {
        // Every segment of the path must name a sub-document.
        o = o.GetValue(part).AsBsonDocument;
      }

      return o;
    }

    private BsonValue GetNestedBsonValue(BsonDocument obj, string propertyName)
    {
      var parts = propertyName.Split('.');

      // Splits off the last segment. For "a.b.c" the parent path is "a.b" and the field looked up
      // is "c"; for "c" the parent path is "", which is the document itself.
      var o = GetNestedBsonDocument(obj, string.Join(".", parts.Where((_, i) => i != parts.Length - 1)));
      if (o == null)
        return null;

      if (o.TryGetValue(parts.Last(), out var res))
      {
        return res;
      }
      return null;
    }

    public override void UpdateProperty(string objectId, string propName, object value)
    {
      // Read-modify-write: the whole object is loaded, one field is changed and the whole blob is
      // rewritten.
      var obj = GetObjectById<BsonDocument>(objectId);
      var parts = propName.Split('.');

      // For "address.city" this finds the "address" sub-document and sets "city" to the BSON form
      // of value.
      GetNestedBsonDocument(obj, string.Join(".", parts.Where((_, i) => i != parts.Length - 1)))
        .Set(parts.Last(), BsonValue.Create(value));

      this.UpdateObject(objectId, obj);
    }

    /// <summary>
    /// With a null filter every object is counted.
    /// </summary>
    public override long Count(SearchFilter searchFilter)
    {
      long count = 0;
      // With a null filter each blob is still downloaded, but it is not parsed.
      LoopOnBlobs(_container, _directory, async blob =>
      {
        string data = await blob.DownloadTextAsync();
        if (searchFilter == null)
          count += 1;
        else
        {
          // Parsed as a raw BsonDocument, so matching takes the BSON path of CheckFilterNode with
          // enum values compared by name.
          var bsonDocument = BsonSerializer.Deserialize<BsonDocument>(data);
          if (CheckFilterNode(searchFilter.Tree, bsonDocument))
            count += 1;
        }
      }).Wait();

      return count;
    }

    public override void PullFromPropertyList<T>(string objectId, string propName, T value)
    {
      var obj = GetObjectById<BsonDocument>(objectId);

      var array = obj.GetValue(propName).AsBsonArray;

      // Removes only the first element equal to the BSON form of value.
      array.Remove(BsonValue.Create(value));

      obj.Set(propName, array);

      UpdateObject(objectId, obj);
    }

    public override void PullFromPropertyListWithFilter<T>(string objectId, string propName,
      SearchFilter searchFilter)
    {
      var obj = GetObjectById<BsonDocument>(objectId);

      var arr = obj.GetValue(propName).AsBsonArray;

      var toRemoveIndex = new List<int>();

      // Matching indices are collected in ascending order first, so removals do not disturb the
      // scan.
      for (int i = 0; i < arr.Count; ++i)
      {
        var value = arr[i];
        if (CheckFilterNode(searchFilter.Tree, value))
        {
          toRemoveIndex.Add(i);
        }
      }

      // Removing from the end keeps earlier indices valid. With matches at [1, 3], index 3 goes
      // first, then 1; the other order would remove what was originally index 4.
      for (int i = toRemoveIndex.Count - 1; i >= 0; --i)
      {
        arr.RemoveAt(toRemoveIndex[i]);
      }

      obj.Set(propName, arr);

      UpdateObject(objectId, obj);
    }

    public override void PushToPropertyList<T>(string objectId, string propName, T value)
    {
      var obj = GetObjectById<BsonDocument>(objectId);

      var array = obj.GetValue(propName).AsBsonArray;

      // Appends at the end, and an equal value already in the list is not checked for.
      array.Add(BsonValue.Create(value));

      obj.Set(propName, array);

      UpdateObject(objectId, obj);
    }

    public override void PullFromDictionary(string objectId, string dictionaryPropName, string key)
    {
      var obj = GetObjectById<BsonDocument>(objectId);

      // The dictionary is held as a sub-document, and the key is removed as a field of it.
      GetNestedBsonDocument(obj, dictionaryPropName).Remove(key);

      UpdateObject(objectId, obj);
    }
  }
}
