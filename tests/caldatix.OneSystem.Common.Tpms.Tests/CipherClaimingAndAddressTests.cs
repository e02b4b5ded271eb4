using caldatix.OneSystem.Common.Tpms.Claiming;

namespace caldatix.OneSystem.Common.Tpms.Tests;

public class CipherClaimingAndAddressTests
{
    [Fact]
    public void ClaimingCodeIsThreeDigitsAndTheSameForEachAddressForm()
    {
        var code = SvcGenerator.GenerateCode("AA-BB-CC-DD-EE-FF");

        Assert.Matches("^[0-9]{3}$", code);
        Assert.Equal(code, SvcGenerator.GenerateCode(new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF }));
        Assert.NotEqual(code, SvcGenerator.GenerateCode("AA-BB-CC-DD-EE-FE"));
    }
}
