using jalnodor.Core.Utilities;

namespace jalnodor.Core.Utilities.Tests;

public class DifferTests
{
    public record Base(string Name) { public int Level = 1; }

    public record Item(string Name, int Value) : Base(Name);

    [Fact]
    public void ObjectDifferListsChangedFieldsThenPropertiesWithTheirNewValues()
    {
        var differences = new ObjectDiffer<Item>()
            .GetDifferences(new Item("a", 1), new Item("a", 2) { Level = 3 })
            .Select(d => (d.MemberInfo.Name, d.NewValue))
            .ToList();

        Assert.Equal(new (string, object)[] { ("Level", 3), ("Value", 2) }, differences);
        Assert.Equal(3, new ObjectDiffer<Item>().GetDifferences(null!, new Item("a", 1)).Count());
    }

    [Fact]
    public void SetDifferReportsAddedChangedAndRemovedItems()
    {
        var before = new Dictionary<string, Item> { ["a"] = new("a", 1), ["b"] = new("b", 1), ["c"] = new("c", 1) };
        var after = new Dictionary<string, Item> { ["a"] = new("a", 1), ["b"] = new("b", 2), ["d"] = new("d", 1) };

        var differences = new SetDiffer<Item, string>().GetDifferences(before, after).ToList();

        Assert.Equal(3, differences.Count);
        var changed = Assert.Single(differences.OfType<ItemChanged<Item>>());
        Assert.Equal(("b", 2), (changed.Second.Name, (int)Assert.Single(changed.Differences).NewValue));
        Assert.Equal("d", Assert.Single(differences.OfType<ItemAdded<Item>>()).Item.Name);
        Assert.Equal("c", Assert.Single(differences.OfType<ItemRemoved<Item>>()).Item.Name);
    }
}
