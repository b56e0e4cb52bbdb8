/*
 * Exercises WildMetadata, which stores a link record on a 3D view as an extensible-storage entity:
 * team, space, add-in version, and created and updated times. It also exercises the entity
 * conversion of attribute-marked classes. Rewrite plants an old version and UpdatedAt so that a
 * later SetMetadata can be seen to refresh them. Other tests cover a workshared view owned by
 * others, team lookup and stale-link removal over a list of views, an updater that strips the link
 * from a duplicated view, and a round trip of lists, dictionaries and nested entities.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using CyviVex.Metadata;
using Revit.ES.Extension;
using Revit.ES.Extension.Attributes;
using Revit.ES.Extension.ElementExtensions;
using Xunit;

namespace CyviVex.Tests
{
    /// <summary>
    /// xUnit runs tests in one collection one after another, so the updater registered in
    /// DuplicatedViewLosesItsLink cannot act during the other tests here.
    /// </summary>
    [Collection("Metadata")]
    public class MetadataTests
    {
        /// <summary>
        /// EntityRoundTrip reads back this schema's GUID, name and field documentation. Unset is
        /// never assigned, so its null must survive the round trip.
        /// </summary>
        [Schema("5C1B5F0E-7F0B-4C43-9E55-2B8A64C2C0A1", "ConverterTest")]
        public class Sample : IRevitEntity
        {
            [Field(Documentation = "Names in order")]
            public List<string> Names { get; set; }

            [Field]
            public Dictionary<string, int> Counts { get; set; }

            [Field]
            public Part Part { get; set; }

            [Field]
            public List<Part> Parts { get; set; }

            [Field]
            public Dictionary<int, Part> PartMap { get; set; }

            [Field]
            public IList<int> Ids { get; set; }

            [Field]
            public IDictionary<string, string> Tags { get; set; }

            [Field]
            public string Unset { get; set; }
        }

        /// <summary>
        /// A nested entity, used by Sample as a single field, as list elements and as dictionary
        /// values.
        /// </summary>
        [Schema("0E2D7C5A-6B8B-4F0E-8D1A-3C9B5E7F2A40", "ConverterTestPart")]
        public class Part : IRevitEntity
        {
            [Field]
            public string Name { get; set; }

            [Field]
            public int Count { get; set; }
        }

        /// <summary>Overwrites fields of the stored link, so a later write shows what it changed.</summary>
        static void Rewrite(Document doc, View3D view, string version, string updatedAt)
        {
            var linking = WildMetadata.GetMetadata(view);
            linking.AddInVersion = version;
            linking.UpdatedAt = updatedAt;
            // Revit accepts document changes such as SetEntity only inside a started transaction,
            // so the write is committed here.
            using (var t = new Transaction(doc, "test"))
            {
                t.Start();
                view.SetEntity(linking);
                t.Commit();
            }
        }

        [Fact]
        public void SetGetAndDeleteMetadata()
        {
            var view = TestModel.NewView(out var doc);

            WildMetadata.SetMetadata(doc, view, "t.1", "s.1");
            var linking = WildMetadata.GetMetadata(view);
            // Team and space come from the arguments, and the version comes from
            // Utility.GetVersion at the time of writing.
            Assert.Equal(("t.1", "s.1", Utility.GetVersion()), (linking.TeamId, linking.SpaceId, linking.AddInVersion));
            // Both timestamps must parse as dates and fall within a minute of now, which allows
            // for the time the test takes.
            Assert.True(DateTime.UtcNow - DateTime.Parse(linking.CreatedAt).ToUniversalTime() < TimeSpan.FromMinutes(1));
            Assert.True(DateTime.UtcNow - DateTime.Parse(linking.UpdatedAt).ToUniversalTime() < TimeSpan.FromMinutes(1));

            // A linked view keeps its team and space: only the version and UpdatedAt change.
            Rewrite(doc, view, "0.0.1", "old");
            WildMetadata.SetMetadata(doc, view, "t.2", "s.2");
            var updated = WildMetadata.GetMetadata(view);
            // The version is back to the current one after Rewrite set it to 0.0.1, and CreatedAt
            // is still the value from the first write.
            Assert.Equal(("t.1", "s.1", linking.CreatedAt, Utility.GetVersion()),
                (updated.TeamId, updated.SpaceId, updated.CreatedAt, updated.AddInVersion));
            Assert.NotEqual("old", updated.UpdatedAt);

            Rewrite(doc, view, "0.0.1", "old");
            // Called without team and space, SetMetadata still refreshes UpdatedAt on an existing
            // link.
            WildMetadata.SetMetadata(doc, view);
            Assert.NotEqual("old", WildMetadata.GetMetadata(view).UpdatedAt);

            WildMetadata.DeleteMetadata(doc, view);
            Assert.Null(WildMetadata.GetMetadata(view));
        }

        [Fact]
        public void WorksharedViewOwnedByOthersIsNotWritten()
        {
            var view = TestModel.NewView(out var doc);
            WildMetadata.SetMetadata(doc, view, "t.1", "s.1");
            Rewrite(doc, view, "0.0.1", "old");
            doc.IsWorkshared = true;
            doc.OwnedByOthers.Add(view.Id);

            WildMetadata.SetMetadata(doc, view);
            WildMetadata.DeleteMetadata(doc, view);

            // With the view owned by others, neither SetMetadata nor DeleteMetadata may change it:
            // the link survives and UpdatedAt stays "old".
            Assert.Equal("old", WildMetadata.GetMetadata(view).UpdatedAt);
        }

        [Fact]
        public void FindTeamAndRemoveInvalidLink()
        {
            var unlinked = TestModel.NewView(out var doc);
            var views = new List<View3D> { unlinked, new View3D(doc), new View3D(doc), new View3D(doc) };
            WildMetadata.SetMetadata(doc, views[1], "t.1", "s.1");
            WildMetadata.SetMetadata(doc, views[2], "t.2", "s.1");
            WildMetadata.SetMetadata(doc, views[3], "t.3", "s.2");

            // With views[1], [2] and [3] linked to t.1, t.2 and t.3, the expected team is t.1. A
            // list holding only the unlinked view gives an empty string, not null.
            Assert.Equal("t.1", WildMetadata.FindTeam(doc, views));
            Assert.Equal("", WildMetadata.FindTeam(doc, new List<View3D> { unlinked }));

            // Of the two views linked to s.1, only views[1] is expected to lose its link. views[2]
            // keeps s.1, and views[3] on s.2 is untouched.
            WildMetadata.RemoveInvalidLink(doc, views, "s.1");
            Assert.Null(WildMetadata.GetMetadata(views[1]));
            Assert.Equal("s.1", WildMetadata.GetMetadata(views[2]).SpaceId);
            Assert.Equal("s.2", WildMetadata.GetMetadata(views[3]).SpaceId);
        }

        [Fact]
        public void DuplicatedViewLosesItsLink()
        {
            var view = TestModel.NewView(out var doc);
            WildMetadata.SetMetadata(doc, view, "t.1", "s.1");

            // Registered and triggered as App.OnStartup does, unregistered as OnShutdown does.
            var updater = new DuplicateViewUpdater(new AddInId(Guid.NewGuid()));
            UpdaterRegistry.RegisterUpdater(updater, true);
            try
            {
                // The trigger fires on each new element in the Views category, which includes the
                // duplicate created below.
                UpdaterRegistry.AddTrigger(updater.GetUpdaterId(), new ElementCategoryFilter(BuiltInCategory.OST_Views), Element.GetChangeTypeElementAddition());
                ElementId copyId;
                using (var t = new Transaction(doc, "duplicate"))
                {
                    t.Start();
                    copyId = view.Duplicate(ViewDuplicateOption.Duplicate);
                    t.Commit();
                }

                // The duplicate must have no link, while the original keeps its space.
                Assert.Null(WildMetadata.GetMetadata((View3D)doc.GetElement(copyId)));
                Assert.Equal("s.1", WildMetadata.GetMetadata(view).SpaceId);
            }
            finally
            {
                // Unregistering in finally keeps the updater from acting in later tests, even when
                // an assertion fails.
                UpdaterRegistry.UnregisterUpdater(updater.GetUpdaterId());
            }
        }

        [Fact]
        public void EntityRoundTrip()
        {
            var view = TestModel.NewView(out var doc);
            var sample = new Sample
            {
                Names = new List<string> { "b", "a" },
                Counts = new Dictionary<string, int> { { "x", 3 } },
                Part = new Part { Count = 7 },
                Parts = new List<Part> { new Part { Name = "p1" }, new Part { Name = "p2", Count = 2 } },
                PartMap = new Dictionary<int, Part> { { 5, new Part { Name = "m" } } },
                Ids = new List<int> { 4, 2 },
                Tags = new Dictionary<string, string> { { "k", "v" } },
            };
            using (var t = new Transaction(doc, "test"))
            {
                t.Start();
                view.SetEntity(sample);
                t.Commit();
            }

            var read = view.GetEntity<Sample>();
            Assert.Equal(new[] { "b", "a" }, read.Names);
            Assert.Equal(3, read.Counts["x"]);
            // Unset fields read back as defaults: Part.Name as null and p1's Count as 0.
            Assert.Equal((null, 7), (read.Part.Name, read.Part.Count));
            Assert.Equal(new[] { ("p1", 0), ("p2", 2) }, new[] { (read.Parts[0].Name, read.Parts[0].Count), (read.Parts[1].Name, read.Parts[1].Count) });
            Assert.Equal("m", read.PartMap[5].Name);
            Assert.Equal(new[] { 4, 2 }, read.Ids);
            Assert.Equal("v", read.Tags["k"]);
            Assert.Null(read.Unset);

            var schema = Schema.Lookup(new Guid("5C1B5F0E-7F0B-4C43-9E55-2B8A64C2C0A1"));
            Assert.Equal(("ConverterTest", "Names in order"), (schema.SchemaName, schema.GetField("Names").Documentation));
        }
    }
}
