/*
 * An empty record used as a value-less result; all its instances compare equal.
 */
namespace jalnodor.Core.Utilities {
	public record Unit() {}
}
