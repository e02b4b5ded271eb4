/*
 * Exposes HTTP endpoints under the controller's route for exporting, importing, listing, adding
 * and removing sensor claims, and for editing their memos. Every endpoint hands its work to the
 * injected ClaimingService or to its ClaimsRepository. MAC strings arrive in request records: the
 * add and memo endpoints parse them into PhysicalAddress, while export and remove forward them as
 * raw strings.
 */
using System.Net.NetworkInformation;
using jalnodor.Configs.Sensor;
using jalnodor.Core.Sensor.Claiming;
using Microsoft.AspNetCore.Mvc;

namespace jalnodor.Controllers;

[ApiController]
[Route("[controller]")]
public class ClaimController : ControllerBase
{
    private readonly ClaimingService ClaimingService;

    public ClaimController(ClaimingService claimingService)
    {
        ClaimingService = claimingService;
    }

    public record ClaimExportDto(string fileContent);

    [HttpPost("export")]
    public ClaimExportDto ExportClaims(ClaimExportRequestDto request)
    {
        // The MAC strings reach the service unparsed, and the text it returns is wrapped as
        // fileContent.
        return new ClaimExportDto(ClaimingService.ExportClaims(request.macs));
    }

    public record ClaimImportDto(string fileContent, bool? skipMemos, string memoPrefix);

    public record ClaimInformationDto(IEnumerable<ClaimInformationEntryDto> entries);

    public record ClaimInformationEntryDto(string mac, string memo);

    [HttpGet("info")]
    public ClaimInformationDto GetInformation()
    {
        // MACs are rendered with PhysicalAddress.ToString, so the listed form need not match how
        // they were entered.
        var entries = ClaimingService.ClaimsRepository.GetAllClaims()
            .Select(x => new ClaimInformationEntryDto(x.Mac.ToString(), x.Memo))
            .ToList();

        return new ClaimInformationDto(entries);
    }

    [HttpPost("import")]
    public void Post(ClaimImportDto claimImportDto)
    {
        // A missing skipMemos counts as false, and the memo prefix is passed on as given.
        var success = ClaimingService.ImportClaims(claimImportDto.fileContent, claimImportDto.skipMemos ?? false,
            claimImportDto.memoPrefix);

        if (!success)
        {
            // A failed import reports 500 with an empty body; success keeps the default 200.
            Response.StatusCode = 500;
        }
    }

    public record AddClaimDto(string mac, string code, string memo);

    public record ModifyMemosDto(List<string> macs, string newMemo);

    [HttpPost("add")]
    public IActionResult Post(AddClaimDto addClaimDto)
    {
        // Missing, empty or whitespace-only MACs are rejected with 400 before any parsing.
        if (string.IsNullOrWhiteSpace(addClaimDto.mac))
        {
            return BadRequest(new ErrorDto("Sensor MAC address cannot be empty."));
        }

        PhysicalAddress mac;
        try
        {
            mac = PhysicalAddress.Parse(addClaimDto.mac);
        }
        catch (FormatException e)
        {
            // The parser's own message goes back to the client as the error text.
            return BadRequest(new ErrorDto(e.Message));
        }

        // Only a null or empty code selects auto-claiming; any other code, even whitespace, goes
        // to manual claiming, with a null memo passed as an empty string.
        if (string.IsNullOrEmpty(addClaimDto.code))
        {
            // do auto claim
            var ok = ClaimingService.AddAutoClaim(mac);
            if (!ok)
            {
                return BadRequest(new ErrorDto("The specified sensor is not close enough for auto-claiming."));
            }

            return Ok();
        }
        else
        {
            // manual claim
            var ok = ClaimingService.AddManualClaim(mac, addClaimDto.code, addClaimDto.memo ?? "");
            if (!ok)
            {
                return BadRequest(new ErrorDto("The specified code is incorrect."));
            }

            return Ok();
        }
    }

    public record RemoveClaimDto(List<string> macs);

    [HttpPost("remove")]
    public void Post(RemoveClaimDto removeClaimDto)
    {
        // MACs are forwarded as raw strings, unlike the add and memo endpoints.
        ClaimingService.RemoveClaims(removeClaimDto.macs);
    }


    [HttpPost("modifyMemos")]
    public void ModifyMemos(ModifyMemosDto modifyMemosDto)
    {
        // Select is lazy, so each MAC is parsed only when ModifyMemos enumerates the sequence, and
        // a FormatException at that point is not turned into a 400 here.
        var macs = modifyMemosDto.macs.Select(PhysicalAddress.Parse);
        ClaimingService.ClaimsRepository.ModifyMemos(macs, modifyMemosDto.newMemo);
    }

    public record ClaimExportRequestDto(List<string> macs);
}
