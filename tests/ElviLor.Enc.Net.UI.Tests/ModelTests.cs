/*
 * Checks four model helpers. TypeInspector turns an object instance into a tree of member paths
 * and stops at a reference cycle. SharedDictionary keeps values in insertion order for slicing.
 * JsonUiSettingStore writes settings to a JSON file that a new store instance can read back.
 * PageRequest computes its start index and returns changed copies.
 */
using System.IO;

using ElviLor.Enc.Net.UI.Models;

namespace ElviLor.Enc.Net.UI.Tests;

public class ModelTests
{
    public class Inner
    {
        public int Value;
        public string Text = "";
    }

    /// <summary>
    /// Sample gives a tree three levels deep: a primitive field, a nested object and an array of
    /// two objects.
    /// </summary>
    public class Sample
    {
        public int Id;
        public Inner Nested = new();
        public Inner[] Items = [new(), new()];
    }

    /// <summary>
    /// Next can point back to an earlier instance, so the test can build a reference cycle.
    /// </summary>
    public class Loop
    {
        public Loop? Next;
    }

    [Fact]
    public void TypeInspector_GivesThePropertyPathsAsATree()
    {
        var paths = TypeInspector.GetTypePath(new Sample());

        // The keys are sorted before comparing so that the assertion does not depend on dictionary
        // order, and only Sample's own fields appear at the top level.
        Assert.Equal(["Id", "Items", "Nested"], paths.Keys.Order());
        Assert.True(paths["Id"].IsPrimitive);
        // Depth starts at 1 for top-level members, so Nested.Value is 2 and Items.[1].Text is 3.
        Assert.Equal(1, paths["Items"].Depth);
        Assert.False(paths["Items"].IsPrimitive);

        var value = paths["Nested"].Childrens["Value"];
        Assert.Same(paths["Nested"], value.Parent);
        Assert.Equal("Nested.Value", value.PropertyPath);
        Assert.Equal(2, value.Depth);

        // Array elements are keyed "[index]" and appear as their own segment in the dotted path,
        // with Indices holding the position.
        var element = paths["Items"].Childrens["[1]"];
        Assert.Same(paths["Items"], element.Parent);
        Assert.Equal([1], element.Indices);
        Assert.Equal(typeof(Inner), element.PropertyType);
        Assert.False(element.IsPrimitive);

        var text = element.Childrens["Text"];
        Assert.Same(element, text.Parent);
        Assert.Equal("Items.[1].Text", text.PropertyPath);
        Assert.Equal(3, text.Depth);
        Assert.True(text.IsPrimitive);

        var loop = new Loop { Next = new Loop() };
        loop.Next.Next = loop;
        // The second Next refers back to the root object; the node for it having no children shows
        // that expansion ends there instead of recursing forever.
        var back = TypeInspector.GetTypePath(loop)["Next"].Childrens["Next"];
        Assert.Equal("Next.Next", back.PropertyPath);
        Assert.Empty(back.Childrens);
    }

    [Fact]
    public void SharedDictionary_SlicesValuesInInsertionOrder()
    {
        var dictionary = new SharedDictionary<string, int> { { "a", 1 }, { "b", 2 }, { "c", 3 } };
        dictionary.Remove("b");
        dictionary.Add("d", 4);

        // Removing "b" and adding "d" leaves the values 1, 3, 4 with no gap. A count past the end
        // is clipped, and a start past the end gives an empty slice.
        Assert.Equal([1, 3, 4], dictionary.Slice(0, 10));
        Assert.Equal([3], dictionary.Slice(1, 1));
        Assert.Empty(dictionary.Slice(5, 2));

        // Setting an existing key keeps its position, while setting a new key through the indexer
        // appends it.
        dictionary["c"] = 5;
        dictionary["e"] = 6;
        Assert.Equal([1, 5, 4, 6], dictionary.Slice(0, 10));
    }

    [Fact]
    public void JsonUiSettingStore_ReadsBackWhatAnotherStoreSavedAndTreatsABrokenFileAsEmpty()
    {
        var folder = Directory.CreateTempSubdirectory("elvilor-").FullName;
        // The "nested" folder does not exist yet, so the first save has to create it for the
        // second store to find the file.
        var file = Path.Combine(folder, "nested", "ui-settings.json");
        try
        {
            var first = new JsonUiSettingStore(file);
            first.SetValue("PopupLayout.LoggingView", new PopupLayoutSetting { Width = 640, Height = 480, Left = 10, Top = 20 });
            first.SetValue("SimulationData.RecentFiles", new List<string> { "a.json", "b.bin" });

            // A separate store instance shows that SetValue wrote to disk rather than only caching
            // the value.
            var second = new JsonUiSettingStore(file);
            var layout = second.GetValue<PopupLayoutSetting>("PopupLayout.LoggingView")!;
            Assert.Equal((640d, 480d, 10d, 20d), (layout.Width, layout.Height, layout.Left, layout.Top));
            Assert.Equal(["a.json", "b.bin"], second.GetValue<List<string>>("SimulationData.RecentFiles")!);
            Assert.Null(second.GetValue<PopupLayoutSetting>("PopupLayout.MonitoringView"));

            // JSON that cannot be parsed is read as an empty store, so GetValue returns null
            // instead of throwing.
            File.WriteAllText(file, "{ broken");
            Assert.Null(new JsonUiSettingStore(file).GetValue<PopupLayoutSetting>("PopupLayout.LoggingView"));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void PageRequest_StartsAtPageTimesLengthPlusOffsetAndUpdatesKeepTheOtherFields()
    {
        var filter = new ByPassFilter<string>();
        var request = new PageRequest<string>(2, 5, 10, "parent", needDataLoading: true, filter);
        // Start is page × length + offset: 2 × 10 + 5 = 25, and after UpdateLength(20) it becomes
        // 2 × 20 + 5 = 45.
        Assert.Equal(25, request.Start);

        // Each update changes one field, copies the rest and resets needDataLoading to false.
        // Assert.Equal relies on value equality here.
        Assert.Equal(new PageRequest<string>(3, 5, 10, "parent", false, filter), request.UpdatePage(3));
        Assert.Equal(new PageRequest<string>(2, 1, 10, "parent", false, filter), request.UpdateOffset(1));
        Assert.Equal(new PageRequest<string>(2, 5, 20, "parent", false, filter), request.UpdateLength(20));
        Assert.Equal(new PageRequest<string>(2, 5, 10, "parent", false, null), request.UpdateFilter(null));
        Assert.Equal(45, request.UpdateLength(20).Start);
    }
}
