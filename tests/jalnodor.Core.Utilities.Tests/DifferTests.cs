/*
 * Checks that ObjectDiffer lists changed fields before changed properties, and that a null old
 * object counts every compared member as changed.
 */
using jalnodor.Core.Utilities;

namespace jalnodor.Core.Utilities.Tests;

public class DifferTests
{
    /// <summary>
    /// Level is a field, not a property, which is why it comes first in the expected list.
    /// </summary>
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
}
