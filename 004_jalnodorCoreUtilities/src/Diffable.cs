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
}
