/*
 * Lists the hardware types as byte codes. open casts CANConfiguration.HardwareType to this type
 * before initializeApp, and the wrapper's constructor records each CAN channel's hwType from the
 * driver configuration.
 */
using bravelia.Helpers;

namespace bravelia.Comm.Vector
{
    public enum HWType : byte
    {
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
        NONE = 0,
        Virtual = 1,
        CANcardX = 2,
        /// <summary>
        /// Description attributes give a display text that the identifier cannot hold, such as
        /// dashes, spaces and commas.
        /// </summary>
        [System.ComponentModel.Description("CAN-AC2-PCI")]
        CANAC2PCI = 6,
        CANcardY = 12,
        CANcardXL = 15,
        CANcaseXL = 21,
        [System.ComponentModel.Description("CANboardXL, CANboardXL PCIe")]
        CANBOARDXL = 25,
        [System.ComponentModel.Description("CANboardXL pxi")]
        CANBOARDXL_PXI = 27,
        /// <summary>
        /// VN2600 shares VN2610's value 29, so the two members are equal and cannot be told apart
        /// once converted to or from a number.
        /// </summary>
        VN2600 = VN2610,
        VN2610 = 29,
        VN3300 = 37,
        VN3600 = 39,
        VN7600 = 41,
        CANcardXLe = 43,
        VN8900 = 45,
        VN8950 = 47,
        VN2640 = 53,
        VN1610 = 55,
        VN1630 = 57,
        VN1640 = 59,
        VN8970 = 61,
        VN1611 = 63,
        VN5240 = 64,
        VN5610 = 65,
        VN5620 = 66,
        VN7570 = 67,
        VN5650 = 68,
        IPCLIENT = 69,
        VX1121 = 73,
        VX1131 = 75,
        VT6204 = 77,
        VN1630_LOG = 79,
        VN7610 = 81,
        VN7572 = 83,
        VN8972 = 85,
        VN0601 = 87,
        VN5640 = 89,
        VX0312 = 91,
        VN8800 = 95,
        IPCL8800 = 96,
        IPSRV8800 = 97,
        CSMCAN = 98,
        VN5610A = 101,
        VN7640 = 102,
        VX1135 = 104,
        VN4610 = 105,
        VT6306 = 107,
        VT6104A = 108,
        VN5430 = 109,
        VTSSERVICE = 110,
        VN1530 = 112,
        VN1531 = 113,
        VX1161A = 114,
        VX1161B = 115
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
    }
}
