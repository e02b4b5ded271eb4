/*
 * Lists the tag repository's sensor addresses, wrapping each in a record so the response is an
 * array of objects with one address field.
 */
using jalnodor.AdvertisementApi.Data;
using Microsoft.AspNetCore.Mvc;

namespace jalnodor.AdvertisementApi
{
	[ApiController]
	[Route("[controller]")]
	public class SensorsController : ControllerBase
	{
		private readonly ITagRepository TagRepository;

		public SensorsController(ITagRepository tagsRepository)
		{
			TagRepository = tagsRepository;
		}

		public record SensorInfo(ulong sensorAddress);

		[HttpGet]
		public List<SensorInfo> Index()
		{
			return TagRepository.GetSensors().Select(x => new SensorInfo(x)).ToList();
		}
	}
}
