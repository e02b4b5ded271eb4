namespace jalnodor.Core.Utilities
{
    /// <summary>
    /// Describes a change to the collection (used for monitoring purposes)
    /// </summary>
    public abstract record SetDifference<T>;

    /// <summary>
    /// Describes a new item being added
    /// </summary>
    /// <param name="Item">The item being added</param>
    public record ItemAdded<T>(T Item) : SetDifference<T>;

    /// <summary>
    ///  Describes an item being removed
    /// </summary>
    /// <param name="Item">The item being removed</param>
    public record ItemRemoved<T>(T Item) : SetDifference<T>;

    /// <summary>
    /// Describes an item whose members changed
    /// </summary>
    /// <param name="First">The item before the change</param>
    /// <param name="Second">The item after the change</param>
    /// <param name="Differences">The members that differ, with their new values</param>
    public record ItemChanged<T>(T First, T Second, System.Collections.Generic.IEnumerable<ObjectDifference> Differences) : SetDifference<T>;
}
