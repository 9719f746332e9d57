/*
 * Exercises library helpers: reading and writing JSON feeds, entries, objects and arrays, an
 * adaptor that builds an entry from an element through selector delegates, ordering a query by a
 * property named at run time, and a file's MD5 checksum. The assembly attribute turns off parallel
 * runs for every test class, as tests share process-wide state such as the environment variables
 * Site sets and the config.ini beside the assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Melvazo.HttpServer.Modules;
using Melvazo.Tools;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class LibraryTests
    {
        [Fact]
        public void JsonFeedReadsAndWritesItsEntries()
        {
            // Fields starting with $ are feed and entry metadata; the rest land in an entry's
            // Specific map, with a nested object, a mixed array and a decimal as samples.
            string text = "{\"$url\":\"http://h/f\",\"$totalResults\":2,\"$startIndex\":1,\"$itemsPerPage\":10,\"$resources\":["
                + "{\"$key\":\"A\",\"name\":\"Ann\",\"address\":{\"city\":\"Liège\"},\"tags\":[\"x\",2]},{\"$key\":\"B\",\"amount\":1.5}]}";
            JsonFeed feed = JsonFeed.Parse(text);
            // Parsing the feed's own output makes each check below cover ToString as well as
            // Parse.
            JsonFeed again = JsonFeed.Parse(feed.ToString());

            foreach (JsonFeed f in new[] { feed, again })
            {
                // The counts are int? because a feed without these fields leaves them null.
                Assert.Equal(new int?[] { 2, 1, 10 }, new[] { f.TotalResults, f.StartIndex, f.ItemsPerPage });
                Assert.Equal(new[] { "A", "B" }, f.Entries.Select(e => e.Key));
                Assert.Equal("Ann", f.Entries[0].Specific["name"]);
                // The accented city name must survive the write and reread.
                Assert.Equal("Liège", ((JsonObject)f.Entries[0].Specific["address"]).GetValue("city"));
                Assert.Equal(new object[] { "x", 2 }, ((JsonArray)f.Entries[0].Specific["tags"]).Objects);
                // The decimal reads back as a double 1.5.
                Assert.Equal(1.5, f.Entries[1].Specific["amount"]);
            }

            // The type made for a nested object follows its fields: $totalResults gives a
            // JsonFeed, $key a JsonEntry, anything else a plain JsonObject.
            JsonObject wrapper = JsonObject.Parse("{\"feed\":{\"$totalResults\":1},\"entry\":{\"$key\":\"K\"},\"plain\":{\"a\":1}}");
            Assert.Equal(1, ((JsonFeed)wrapper.GetValue("feed")).TotalResults);
            Assert.Equal("K", ((JsonEntry)wrapper.GetValue("entry")).Key);
            Assert.IsType<JsonObject>(wrapper.GetValue("plain"));

            // A feed read inside a larger document keeps its own fields and stops at its end.
            var reader = new Newtonsoft.Json.JsonTextReader(new StringReader("[{\"$key\":\"F\",\"extra\":{\"$key\":\"X\",\"$totalResults\":9}},{\"$key\":\"G\"}]"));
            // After this one Read the reader is on the array's start token, and ReadOn goes on
            // from there.
            reader.Read();
            var inner = new JsonFeed();
            inner.ReadOn(reader);
            // The 9 belongs to the nested "extra" object, so the feed's own TotalResults stays
            // null.
            Assert.Equal(("F", (int?)null), (inner.Key, inner.TotalResults));
            // The next token starts the second element, so ReadOn consumed exactly the first
            // object.
            Assert.True(reader.Read() && reader.TokenType == Newtonsoft.Json.JsonToken.StartObject);

            JsonArray nested = JsonArray.Parse("[[1,2],3]");
            Assert.Equal(new object[] { 1, 2 }, ((JsonArray)nested.Objects[0]).Objects);
            Assert.Equal(3, nested.Objects[1]);
            // 4294967297 is 2^32 + 1, outside int's range, and parsing it throws instead of
            // widening.
            Assert.Throws<OverflowException>(() => JsonObject.Parse("{\"id\":4294967297}"));
        }

        [Fact]
        public void JsonAdaptorMapsAnElementThroughItsSelectors()
        {
            var adaptor = new JsonAdaptor<Tuple<string, int>>
            {
                Key = t => t.Item1,
                Descriptor = t => "Item " + t.Item1,
                Specific = t => new System.Collections.Generic.Dictionary<string, object> { { "count", t.Item2 } }
            };
            // GenerateEntry applies each selector to the element; Updated has no selector here and
            // comes out null.
            JsonEntry entry = adaptor.GenerateEntry(Tuple.Create("X1", 4));
            Assert.Equal("X1", entry.Key);
            Assert.Equal("Item X1", entry.Descriptor);
            Assert.Equal(4, entry.Specific["count"]);
            Assert.Null(entry.Updated);
        }

        [Fact]
        public void OrderByPropertySortsByANameGivenAtRunTime()
        {
            // AsQueryable is needed because the ordering extensions work on IQueryable.
            var words = new[] { "ccc", "a", "bb" }.AsQueryable();
            // "Length" is looked up by name at run time, giving lengths 1, 2, 3 in ascending
            // order.
            Assert.Equal(new[] { "a", "bb", "ccc" }, words.OrderByProperty("Length"));
            Assert.Equal(new[] { "ccc", "bb", "a" }, words.OrderByDescendingProperty("Length"));
            // A name with no matching property throws ArgumentException.
            Assert.Throws<ArgumentException>(() => words.OrderByProperty("Missing"));
        }

        [Fact]
        public void CheckSumIsTheLowercaseHexMd5OfTheFile()
        {
            string file = Path.GetTempFileName();
            byte[] bytes = { 0, 1, 2, 250, 255 };
            File.WriteAllBytes(file, bytes);
            // The expected value is computed independently as lowercase two-digit hex per byte.
            string expected = string.Concat(MD5.Create().ComputeHash(bytes).Select(b => b.ToString("x2")));
            Assert.Equal(expected, FileHelper.CheckSum(file));
            Assert.Matches("^[0-9a-f]{32}$", FileHelper.CheckSum(file));
            // Held open by a reader that lets others only read.
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // CheckSum still works while another stream holds the file open for reading with
                // read sharing.
                Assert.Equal(expected, FileHelper.CheckSum(file));
            }
            File.Delete(file);
        }
    }
}
