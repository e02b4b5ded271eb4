namespace jalnodor.Core.Data;

/// <summary>
/// The program's stored settings; each read gives a fresh copy, a write replaces them whole.
/// </summary>
public interface IMetadataStorage
{
    Settings Settings { get; set; }
}
