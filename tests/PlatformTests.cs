/*
 * Tests the platform's core pieces that need no Azure service. These are the registration rules of
 * ServiceCollection, searching, paging and in-place updates in MemoryDataStore, and the directory
 * and file-list iterators. Item and Tag are plain models. Item's nested Tag, list, label list and
 * dictionary give the data store tests paths such as "Tags.Key", "Main.Key" and "Props".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Melmedex.Application.Core;
using Melmedex.DataModel.Core;
using Melmedex.DataModel.Core.SearchFilterNodes;
using Melmedex.Tools.Common;
using Xunit;

namespace Melmedex.Application.Azure.Tests
{
    public class Tag
    {
        public string Key { get; set; }
        public int Level { get; set; }
        public Phase Phase { get; set; }
    }

    public enum Phase { Mesh, Solve }

    /// <summary>
    /// Item's collections and Main start non-null, so test initializers like Tags = { ... } add to
    /// them and list pushes have a target.
    /// </summary>
    public class Item
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public Tag Main { get; set; } = new Tag();
        public List<Tag> Tags { get; set; } = new List<Tag>();
        public List<string> Labels { get; set; } = new List<string>();
        public Dictionary<string, string> Props { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Joining the collection guarantees that the fixture has filled ServiceCollection.Instance
    /// before any test here runs.
    /// </summary>
    [Collection("Platform")]
    public class PlatformTests
    {
        private PlatformFixture _platform;

        public PlatformTests(PlatformFixture platform)
        {
            _platform = platform;
        }

        [Fact]
        public async Task ServiceCollection_RefusesMissingRequirement_AndRegistersUnderEveryType()
        {
            // A fresh collection holds no services, so the requirement of ApplicationsService is
            // missing. The next assertion shows nothing is left registered after the refusal.
            var fresh = new ServiceCollection();
            await Assert.ThrowsAsync<InvalidOperationException>(() => fresh.AddServiceAsync(new ApplicationsServiceSettings()));
            Assert.Null(fresh.GetService<ApplicationsService>());

            var manager = ServiceCollection.Instance.GetService<SessionManager>();
            // The manager found under the base type SessionManager is the fixture's
            // AzureSessionManager, so one registration answers for both types.
            Assert.Same(manager, _platform.Sessions);
            Assert.NotNull(manager.SessionStore);
        }

        private static DataStore NewStore(params Item[] items)
        {
            var store = new MemoryDataStore(new MemoryDataStoreSettings());
            // Objects are keyed by their Id, and the store keeps the instances themselves, as the
            // Assert.Same checks below show.
            foreach (var item in items)
                store.StoreObject(item.Id, item);
            return store;
        }

        [Fact]
        public void MemoryStore_SearchesWithValueAndArrayNodes()
        {
            var a = new Item() { Id = "a", Name = "x", Version = "1", Tags = { new Tag() { Key = "k1", Level = 2 } } };
            var b = new Item() { Id = "b", Name = "x", Version = "2", Tags = { new Tag() { Key = "k2", Level = 2 } } };
            var store = NewStore(a, b);

            // Name/value pairs must all match. Both items have Name "x", but only b has Version
            // "2".
            Assert.Same(b, store.Search<Item>("Name", "x", "Version", "2").Single());
            Assert.Empty(store.Search<Item>("Name", "y", "Version", "2"));
            // A dotted path reaches into list elements: "Tags.Key" = "k1" matches a.
            Assert.Same(a, store.Search<Item>("Tags.Key", "k1").Single());

            // Both conditions must hold on the same Tags element. Item a has Level 2 but key "k1",
            // so only b matches.
            var arrayMatch = new SearchFilterNodeArrayMatch("Tags", new SearchFilterNodeOperator(OperatorType.And,
                new SearchFilterNodeValue("Key", "k2"), new SearchFilterNodeValue("Level", 2)));
            Assert.Same(b, store.Search(new SearchFilter(typeof(Item), arrayMatch), typeof(Item)).Single());
            var either = new SearchFilterNodeOperator(OperatorType.Or, new SearchFilterNodeValue("Version", "1"), new SearchFilterNodeValue("Version", "2"));
            Assert.Equal(2, store.Count(new SearchFilter(typeof(Item), either)));

            // A page size of 1 returns one of the two items. Its continuation token then fetches
            // the other.
            var page = store.GetAllObjects(typeof(Item), 1, null);
            Assert.Single(page.Results);
            Assert.Single(store.GetAllObjects(typeof(Item), 1, null, SortOrder.Unordered, page.ContinuationToken).Results);

            // Deleting by filter removes only a, the item with Version "1".
            store.DeleteObjects(new SearchFilter(typeof(Item), new SearchFilterNodeValue("Version", "1")));
            Assert.Null(store.GetObjectById<Item>("a"));
            Assert.Same(b, store.GetObjectById<Item>("b"));
        }

        [Fact]
        public void MemoryStore_UpdatesPropertiesListsAndDictionaries()
        {
            var item = new Item() { Id = "a", Props = { ["p"] = "1", ["q"] = "2" } };
            var store = NewStore(item);
            var t1 = new Tag() { Key = "t1" };

            // The asserts read the original item, so these calls change the stored instance in
            // place.
            store.UpdateProperty("a", "Main.Key", "main");
            store.PushToPropertyList("a", "Tags", t1);
            store.PushToPropertyList("a", "Tags", new Tag() { Key = "t2", Level = 5 });
            store.PushToPropertyList("a", "Tags", new Tag() { Key = "t3", Level = 5 });
            // t1 is pulled by the same instance that was pushed, and the filter removes t2. That
            // leaves t3.
            store.PullFromPropertyList("a", "Tags", t1);
            store.PullFromPropertyListWithFilter<Tag>("a", "Tags", new SearchFilter(typeof(Tag), new SearchFilterNodeValue("Key", "t2")));
            store.PullFromDictionary("a", "Props", "p");

            Assert.Equal("main", item.Main.Key);
            Assert.Equal("t3", item.Tags.Single().Key);
            Assert.Equal(new[] { "q" }, item.Props.Keys);
        }

        [Fact]
        public async Task FileIterators_MatchRelativePaths_AndCountSkipped()
        {
            var dir = new DirectoryInfo(PlatformFixture.NewFolder("a.txt", "b.log", "sub/c.txt", "old.txt"));
            // old.txt is backdated two days, past the one-day cutoff given to the iterator.
            File.SetLastWriteTimeUtc(Path.Combine(dir.FullName, "old.txt"), DateTime.UtcNow.AddDays(-2));

            var seen = new List<string>();
            // Of the four files the test expects only c.txt. a.txt is excluded by the second
            // regex, b.log fails the .txt pattern and old.txt is too old, which gives the 3
            // skipped. f.Name is the bare name, not "sub/c.txt".
            var iterator = new DirectoryFileIterator(dir, DateTime.UtcNow.AddDays(-1), new[] { new Regex(@"^.*\.txt$") }, new[] { new Regex("^a.txt$") })
            {
                DoWork = (f, ct) => { seen.Add(f.Name); return Task.CompletedTask; }
            };
            await iterator.Run(CancellationToken.None);
            Assert.Equal(new[] { "c.txt" }, seen);
            Assert.Equal(3, iterator.SkippedFileCount);

            // One listed file exists and one does not, so one file is processed and one is
            // skipped.
            var list = new FileListIterator(dir, new List<string>() { "sub/c.txt", "missing.txt" }) { DoWork = (f, ct) => Task.CompletedTask };
            await list.Run(CancellationToken.None);
            Assert.Equal((1, 1), (list.ProcessedFileCount, list.SkippedFileCount));
        }
    }
}
