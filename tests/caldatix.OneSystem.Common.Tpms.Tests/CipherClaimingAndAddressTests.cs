using caldatix.OneSystem.Common.Tpms.Claiming;
using caldatix.OneSystem.Common.Tpms.Encryption;

namespace caldatix.OneSystem.Common.Tpms.Tests;

public class CipherClaimingAndAddressTests
{
    [Fact]
    public void CipherRoundTripsAndHidesThePlainBytes()
    {
        var key = Enumerable.Range(1, 32).Select(i => (byte)(i * 13)).ToArray();
        var plain = Enumerable.Range(0, 20).Select(i => (byte)i).ToArray();

        var encoded = PayloadCipher.Encode(plain, key);

        Assert.NotEqual(plain, encoded);
        Assert.Equal(plain, PayloadCipher.Decode(encoded, key));
        Assert.Empty(PayloadCipher.Encode(plain, new byte[31]));
    }

    [Fact]
    public void ClaimingCodeIsThreeDigitsAndTheSameForEachAddressForm()
    {
        var code = SvcGenerator.GenerateCode("AA-BB-CC-DD-EE-FF");

        Assert.Matches("^[0-9]{3}$", code);
        Assert.Equal(code, SvcGenerator.GenerateCode(new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF }));
        Assert.NotEqual(code, SvcGenerator.GenerateCode("AA-BB-CC-DD-EE-FE"));
    }

    [Fact]
    public void FirmwareVersionsOrderByMajorMinorThenBuild()
    {
        var versions = new[] { new FirmwareVersion(2, 0), new FirmwareVersion(1, 9, 5), new FirmwareVersion(1, 9) };

        Assert.Equal(new[] { versions[2], versions[1], versions[0] }, versions.Order());
        Assert.True(new FirmwareVersion(1, 9, 5) == new FirmwareVersion(1, 9, 5));
    }
}
