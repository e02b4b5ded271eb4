/*
 * Immutable bundle of the validated fields shared by every characteristic definition. The
 * validator produces it, and the definition base exposes it.
 */
using System;
using jalnodor.Core.FirmwareDataPack.Common;

namespace jalnodor.Core.FirmwareDataPack.Common;

public record CommonProperties(
    CharacteristicName Name,
    CharacteristicCategory Category,
    CharacteristicTitle Title,
    CharacteristicDescription Description,
    bool CanRead,
    bool CanWrite,
    bool IsVariantClassifier,
    CharacteristicVisibility DefaultVisibility,
    int SortOrder
)
{
    /// <summary>
    /// Equality compares every field except SortOrder, so two definitions that differ only in
    /// position count as equal. Each typed wrapper compares by its own value.
    /// </summary>
    public virtual bool Equals(CommonProperties? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return Name.Equals(other.Name) &&
               Category.Equals(other.Category) &&
               Title.Equals(other.Title) &&
               Description.Equals(other.Description) &&
               CanRead == other.CanRead &&
               CanWrite == other.CanWrite &&
               IsVariantClassifier == other.IsVariantClassifier &&
               DefaultVisibility == other.DefaultVisibility;
    }

    /// <summary>
    /// Hashes the same fields that Equals compares and leaves out SortOrder, so equal records hash
    /// alike.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Name, Category, Title, Description, CanRead, CanWrite, IsVariantClassifier,
            (int)DefaultVisibility);
}
