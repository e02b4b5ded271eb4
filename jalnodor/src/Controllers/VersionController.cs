/*
 * Answers GET /Version with ThisAssembly.Version, wrapped in a one-field record and serialized as
 * JSON.
 */
using Microsoft.AspNetCore.Mvc;

namespace jalnodor.Controllers;

[ApiController]
[Route("[controller]")]
public class VersionController : ControllerBase
{
    [HttpGet]
    public VersionDto Get() => new(ThisAssembly.Version);

    public record VersionDto(string version);
}
