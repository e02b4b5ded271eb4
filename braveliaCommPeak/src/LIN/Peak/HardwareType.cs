/*
 * Enumerates LIN hardware kinds as ushort values: zero means undefined, and each other member
 * carries a display description.
 */
namespace bravelia.Comm.LIN.Peak
{
    public enum HardwareType : ushort
    {
        Undefined = 0,

        [System.ComponentModel.Description("PCAN-USB Pro LIN")]
        USB_PRO = 1,

        [System.ComponentModel.Description("PCAN-USB Pro FD LIN")]
        USB_PRO_FD = 2,

        [System.ComponentModel.Description("PLIN-USB")]
        PLIN_USB = 3,
    }
}
