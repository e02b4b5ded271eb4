/*
 * Four wheel positions whose values 0–3 fit the two-bit wheel field that the TPMS decoders
 * extract.
 */
namespace caldatix.OneSystem.Common.Tpms.Models;

public enum WheelPosition
{
    FrontLeft = 0x00,
    FrontRight = 0x01,
    RearLeft = 0x02,
    RearRight = 0x03
}
