namespace jalnodor.Events;

/// <summary>
/// One event of the /Events stream: its name and what it carries.
/// </summary>
public record EventDto(string eventName, object value);
