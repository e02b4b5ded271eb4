/*
 * These overloads wrap raw bytes or text in the matching tag value before calling the repository's
 * SetTag. TagInfo describes a stored tag by its sensor, key, type and length.
 */
namespace jalnodor.AdvertisementApi.Data
{
    public static class TagRepositoryExtensions
    {
        public static TagInfo SetTag(this ITagRepository tagRepository, ulong sensorId, string key, byte[] value)
        {
            return tagRepository.SetTag(sensorId, key, new BytesTag(value));
        }

        public static TagInfo SetTag(this ITagRepository tagRepository, ulong sensorId, string key, string value)
        {
            return tagRepository.SetTag(sensorId, key, new StringTag(value));
        }
    }

    public record TagInfo(ulong SensorId, string Key, TagType TagType, long Length);
}
