/*
 * Serves license state over HTTP through the injected LicenseCheck, which holds all the data this
 * controller reads or writes. GET reports the mode, expiry times, auto-claim threshold, memo and
 * every security code alias. POST availableCodes returns the aliases a caller may use, and a plain
 * POST stores uploaded license file text.
 */
using jalnodor.Core.License;
using Microsoft.AspNetCore.Mvc;
using static jalnodor.Controllers.LicenseController;

namespace jalnodor.Controllers;

[ApiController]
[Route("[controller]")]
public class LicenseController : ControllerBase {
    public record LicenseDto(string licMode, long? expirationDate, long? serverExpirationDate, int autoClaimThreshold, string description, IEnumerable<SecurityCodeDto> securityCodes);
    public record SecurtiyCodesDto(IEnumerable<SecurityCodeDto> securityCodes);
    public record SecurityCodeDto(string alias);
    public record LicenseFileContentDto(string content);

    private readonly LicenseCheck LicenseCheck;

    public LicenseController(LicenseCheck check)
    {
        LicenseCheck = check;
    }

    [HttpGet]
    public LicenseDto Get()
    {
        var securityCodeDtos = new List<SecurityCodeDto>() as IEnumerable<SecurityCodeDto>;
        // Append yields a new sequence instead of changing the list, so the fold carries each
        // step's result forward as the accumulator.
        securityCodeDtos = LicenseCheck.GetSecurityCodes.Aggregate(securityCodeDtos, (current, clientPermissionGroup) => {
                    return current.Append(new SecurityCodeDto(clientPermissionGroup.alias));
                });
        return new LicenseDto(
            LicenseCheck.LicenseMode.ToString(),
            LicenseCheck.LicenseExpirationDate == null ? null : LicenseCheck.LicenseExpirationDate.Value.ToUnixTimeMilliseconds(),
            LicenseCheck.ServerExpirationDate == null ? null : LicenseCheck.ServerExpirationDate.Value.ToUnixTimeMilliseconds(),
            LicenseCheck.AutoClaimThreshold,
            LicenseCheck.LicenseMemo,
            securityCodeDtos
        );
    }

    [HttpPost("availableCodes")]
    public SecurtiyCodesDto Get(SecurityCodeDto code)
    {
        var curCode = LicenseCheck.GetUserSecurityCode(code.alias);
        var securityCodeDtos = new List<SecurityCodeDto>() as IEnumerable<SecurityCodeDto>;
        // With security code checking off, every alias is returned whatever alias the caller sent.
        if (!LicenseCheck.GetCheckSecurityCodes())
        {
            securityCodeDtos = LicenseCheck.GetSecurityCodes.Aggregate(securityCodeDtos, (current, userCode) =>
            {
                return current.Append(new SecurityCodeDto(userCode.alias));
            });
            return new SecurtiyCodesDto(securityCodeDtos);
        }
        // With checking on, an alias that LicenseCheck cannot resolve yields an empty list.
        if (curCode == null)
        {
            return new SecurtiyCodesDto(securityCodeDtos);
        }
        // Only codes matching both the manuId and the seriesId of the caller's code pass, so
        // manuId 3 with seriesId 7 keeps 3/7 and drops 3/8.
        securityCodeDtos = LicenseCheck.GetSecurityCodes.Where(userCode => userCode.manuId == curCode.manuId && userCode.seriesId == curCode.seriesId).Aggregate(securityCodeDtos, (current, userCode) =>
        {
            return current.Append(new SecurityCodeDto(userCode.alias));
        });
        return new SecurtiyCodesDto(securityCodeDtos);
    }

    [HttpPost]
    public IActionResult Post(LicenseFileContentDto licenseFileContentDto) {
        var result = LicenseCheck.CheckAndStoreLicenseFileContent(licenseFileContentDto.content);
        if(!result) {
            // A rejected file answers 409 Conflict with this message, and an accepted one returns
            // 200 with no body.
            return StatusCode(409, "License file is invalid, corrupt, or was not issued for this device.");
        }
        return Ok();
    }
}
