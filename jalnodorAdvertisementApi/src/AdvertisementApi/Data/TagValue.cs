/*
 * Tag values are either bytes or text. Callers branch on the kind through Visit, which calls only
 * the function matching the concrete record and returns its result, so no type checks are needed.
 */
namespace jalnodor.AdvertisementApi.Data
{
    public abstract record TagValue
    {
        public abstract T Visit<T>(Func<BytesTag, T> bytes, Func<StringTag, T> stringTag);
    }
    public record BytesTag(byte[] Value) : TagValue
    {
        public override T Visit<T>(Func<BytesTag, T> bytes, Func<StringTag, T> _) => bytes(this);
    }
    public record StringTag(string value) : TagValue
    {
        public override T Visit<T>(Func<BytesTag, T> _, Func<StringTag, T> stringTag) => stringTag(this);
    }
}
