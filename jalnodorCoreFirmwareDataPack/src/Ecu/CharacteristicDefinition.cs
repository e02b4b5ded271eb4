using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.Utilities;

namespace jalnodor.Core.FirmwareDataPack.Ecu;

/// <summary>
/// One characteristic of an ECU profile: the common properties and what its kind adds.
/// </summary>
public abstract record CharacteristicDefinition(CommonProperties Common) : CharacteristicDefinitionBase(Common)
{
    public abstract T Accept<T>(ICharacteristicDefinitionVisitor<T> visitor);

    public record Number(CommonProperties Common, double Min, double Max, CharacteristicUnit Unit, NumberFormat NumberFormat)
        : CharacteristicDefinition(Common)
    {
        public override T Accept<T>(ICharacteristicDefinitionVisitor<T> visitor) => visitor.Visit(this);
    }

    /// <summary>
    /// A value block: several numbers sharing one range.
    /// </summary>
    public record NumberArray(CommonProperties Common, double Min, double Max, NumberFormat NumberFormat) : CharacteristicDefinition(Common)
    {
        public override T Accept<T>(ICharacteristicDefinitionVisitor<T> visitor) => visitor.Visit(this);
    }

    public record Text(CommonProperties Common) : CharacteristicDefinition(Common)
    {
        public override T Accept<T>(ICharacteristicDefinitionVisitor<T> visitor) => visitor.Visit(this);
    }

    public record Enum(CommonProperties Common, ImmutableOrderedDictionary<EnumElementName, double> Values) : CharacteristicDefinition(Common)
    {
        public override T Accept<T>(ICharacteristicDefinitionVisitor<T> visitor) => visitor.Visit(this);
    }

    /// <summary>
    /// An enum block: several choices from one list.
    /// </summary>
    public record EnumArray(CommonProperties Common, ImmutableOrderedDictionary<EnumElementName, double> Values) : CharacteristicDefinition(Common)
    {
        public override T Accept<T>(ICharacteristicDefinitionVisitor<T> visitor) => visitor.Visit(this);
    }
}
