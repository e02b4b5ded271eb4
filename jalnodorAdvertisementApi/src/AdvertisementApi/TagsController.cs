using jalnodor.AdvertisementApi.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using System.Threading.Tasks;

namespace jalnodor.AdvertisementApi
{
    [ApiController]
    [Route("[controller]")]
    public class TagsController : ControllerBase
    {
        private readonly ITagRepository TagRepository;

        public TagsController(ITagRepository tagsRepository)
        {
            TagRepository = tagsRepository;
        }

        [HttpGet("{sensorAddress}/{tagKey}")]
        public IActionResult Get(
            ulong sensorAddress,
            string tagKey)
        {
            // A null result means nothing is stored under this key for the sensor, which becomes a
            // 404.
            TagValue? tag = TagRepository.GetTag(sensorAddress, tagKey);
            if (tag is null)
                return NotFound();

            // The response type follows the stored kind, so a tag reads back with the content type
            // it was posted with.
            return tag.Visit<IActionResult>(
                bytesTag => File(bytesTag.Value, "application/octet-stream"),
                stringTag => Content(stringTag.value, "text/plain"));
        }

        [HttpPost("{sensorAddress}/{tagKey}")]
        [Consumes("text/plain", "application/octet-stream")]
        public TagInfo Post(ulong sensorAddress, string tagKey, [FromBody] TagValue tagValue)
        {
            // The data record is qualified because the nested TagInfo hides it inside this class;
            // converting it turns the enum TagType into its name.
            Data.TagInfo tagInfo = TagRepository.SetTag(sensorAddress, tagKey, tagValue);
            return new TagInfo(tagInfo.SensorId, tagInfo.Key, tagInfo.TagType.ToString(), tagInfo.Length);
        }

        [HttpGet("{sensorAddress}")]
        public IEnumerable<TagInfo> GetTagsForSensor(
            ulong sensorAddress)
        {
            var tags = TagRepository.GetTagsForSensor(sensorAddress);
            // Select is lazy, so the projection runs when the response serializer enumerates the
            // result.
            return tags.Select(tagInfo => new TagInfo(tagInfo.SensorId, tagInfo.Key, tagInfo.TagType.ToString(), tagInfo.Length));
        }

        [HttpDelete("{sensorAddress}/{tagKey}")]
        public IActionResult Delete(
            ulong sensorAddress,
            string tagKey)
        {
            // A false result means there was nothing to delete, which gives a 404; otherwise the
            // response is 200.
            if (!TagRepository.DeleteTag(sensorAddress, tagKey))
                return NotFound();

            return Ok();
        }

        /// <summary>
        /// This bare-route DELETE clears the tags of every sensor.
        /// </summary>
        [HttpDelete]
        public void DeleteAllTags()
        {
            TagRepository.DeleteAllTags();
        }

        [HttpDelete("{sensorAddress}")]
        public void DeleteAllTagsOfSensor(ulong sensorAddress)
        {
            TagRepository.DeleteAllTagsOfSensor(sensorAddress);
        }

        public class TagValueFormatter : IInputFormatter
        {
            public bool CanRead(InputFormatterContext context)
            {
                // Taking the part before the first ';' drops parameters, so "text/plain;
                // charset=utf-8" matches "text/plain". A missing header gives null, which matches
                // neither type.
                string contentType = context.HttpContext.Request.ContentType?.Split(';')[0];
                if (context.ModelType == typeof(TagValue) && (contentType == "application/octet-stream" || contentType == "text/plain"))
                    return true;
                return false;
            }

            public async Task<InputFormatterResult> ReadAsync(InputFormatterContext context)
            {
                string contentType = context.HttpContext.Request.ContentType?.Split(';')[0];
                switch (contentType)
                {
                    case "application/octet-stream":
                        // The whole body is held in memory.
                        var memoryStream = new MemoryStream();
                        await context.HttpContext.Request.Body.CopyToAsync(memoryStream);
                        var bytes = memoryStream.ToArray();
                        return InputFormatterResult.Success(new BytesTag(bytes));
                    case "text/plain":
                        // Text is decoded with StreamReader's default, UTF-8 with byte-order-mark
                        // detection.
                        StreamReader streamReader = new StreamReader(context.HttpContext.Request.Body);
                        var value = await streamReader.ReadToEndAsync();
                        return InputFormatterResult.Success(new StringTag(value));
                }
                // Any other content type gives a binding failure.
                return InputFormatterResult.Failure();
            }
        }

        public record TagInfo(ulong sensorAddress, string tagKey, string tagType, long tagLength);
    }
}
