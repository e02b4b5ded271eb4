/*
 * Immutable major.minor.build version value with value equality and ordering. Equals, GetHashCode
 * and == agree on all three fields. CompareTo and the relational operators share one Compare
 * routine that orders by Major, then Minor, then Build. Null is handled throughout: two nulls are
 * equal, and a null sorts before any version.
 */
namespace caldatix.OneSystem.Common.Tpms;

public class FirmwareVersion : IEquatable<FirmwareVersion>, IComparable<FirmwareVersion>
{
    public FirmwareVersion(byte major, byte minor, uint build = 0)
    {
        Major = major;
        Minor = minor;
        Build = build;
    }

    public byte Major { get; }

    public byte Minor { get; }

    public uint Build { get; }

    public bool Equals(FirmwareVersion other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return Major == other.Major && Minor == other.Minor && Build == other.Build;
    }

    /// <summary>
    /// Requires the exact same runtime type, so a subclass instance never equals a base instance
    /// that has the same numbers.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj is null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        if (obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((FirmwareVersion)obj);
    }

    public override int GetHashCode()
    {
        // Overflow from the 397 multiplier wraps in unchecked context, and a Build above
        // int.MaxValue wraps to a negative int; both only mix the hash.
        unchecked
        {
            var hashCode = Major.GetHashCode();
            hashCode = (hashCode * 397) ^ Minor.GetHashCode();
            hashCode = (hashCode * 397) ^ (int)Build;

            return hashCode;
        }
    }

    public int CompareTo(FirmwareVersion other)
    {
        return Compare(this, other);
    }

    /// <summary>
    /// Lexicographic comparison: 1.2.9 &lt; 1.3.0 because Minor decides before Build. Identical
    /// references, including two nulls, compare equal before any field is read.
    /// </summary>
    private static int Compare(FirmwareVersion a, FirmwareVersion b)
    {
        if (ReferenceEquals(a, b))
        {
            return 0;
        }

        if (a is null)
        {
            return -1;
        }

        if (b is null)
        {
            return 1;
        }

        var majorComparison = a.Major.CompareTo(b.Major);

        if (majorComparison != 0)
        {
            return majorComparison;
        }

        var minorComparison = a.Minor.CompareTo(b.Minor);

        if (minorComparison != 0)
        {
            return minorComparison;
        }

        return a.Build.CompareTo(b.Build);
    }

    public static bool operator ==(FirmwareVersion left, FirmwareVersion right)
    {
        return left is null ? right is null : left.Equals(right);
    }

    public static bool operator !=(FirmwareVersion left, FirmwareVersion right)
    {
        return !(left == right);
    }

    public static bool operator >(FirmwareVersion left, FirmwareVersion right)
    {
        return Compare(left, right) > 0;
    }

    public static bool operator <(FirmwareVersion left, FirmwareVersion right)
    {
        return Compare(left, right) < 0;
    }

    public static bool operator >=(FirmwareVersion left, FirmwareVersion right)
    {
        // Built from > and ==, so two nulls satisfy both >= and <=.
        return left > right || left == right;
    }

    public static bool operator <=(FirmwareVersion left, FirmwareVersion right)
    {
        return left < right || left == right;
    }

    /// <summary>
    /// Prints all three parts, so new FirmwareVersion(1, 2) gives 1.2.0.
    /// </summary>
    public override string ToString()
    {
        return $"{Major}.{Minor}.{Build}";
    }
}
