/*
 * Base record for characteristic definitions that holds one validated CommonProperties and exposes
 * each of its fields as a read-only property. Derived definitions therefore share name, category,
 * texts, access flags, visibility and sort order without copying them.
 */
using System.Linq.Expressions;
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.Utilities.Validation;

namespace jalnodor.Core.FirmwareDataPack.Common;

public abstract record CharacteristicDefinitionBase(CommonProperties Common)
{
    public CharacteristicName Name => Common.Name;
    public CharacteristicCategory Category => Common.Category;
    public CharacteristicTitle Title => Common.Title;
    public CharacteristicDescription Description => Common.Description;
    public bool CanRead => Common.CanRead;
    public bool CanWrite => Common.CanWrite;
    public bool IsVariantClassifier => Common.IsVariantClassifier;
    public CharacteristicVisibility DefaultVisibility => Common.DefaultVisibility;
    public int SortOrder => Common.SortOrder;
}
