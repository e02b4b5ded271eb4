// Stand-in for the third-party bravelia library: the protocol-independent part of a measurement and
// calibration master (memory reads and characteristic transfers). Written from the DCS's callers only.
using bravelia.ASAP2;

namespace bravelia.Comm
{
    public abstract class CommMaster
    {
        /// <summary>The calibration page in use; this stand-in works on one page, 0.</summary>
        public byte ActivePage { get; }

        /// <summary>Reads size bytes of ECU memory.</summary>
        public abstract bool readSync(int size, byte ext, uint addr, out byte[] data);

        protected abstract bool writeSync(byte ext, uint addr, byte[] data);

        /// <summary>Ends the session; a negative timeout waits the protocol's default time.</summary>
        public abstract bool Disconnect(int timeout = -1);

        /// <summary>Writes the characteristic's bytes from the image to the ECU.</summary>
        public bool writeCharacteristic(IDataFile dataFile, A2LRECORD_LAYOUT_REF characteristic, bool sync)
        {
            var segment = dataFile.findMemSeg(characteristic.Address);
            return segment != null &&
                   writeSync(0, characteristic.Address, segment.getDataBytes(characteristic.Address, (uint)characteristic.getSize()));
        }

        /// <summary>Reads the characteristic's bytes from the ECU into the image; page is the ActivePage.</summary>
        public bool readCharacteristic(byte page, IDataFile dataFile, A2LRECORD_LAYOUT_REF characteristic, bool sync)
        {
            var segment = dataFile.findMemSeg(characteristic.Address);
            if (segment == null || !readSync(characteristic.getSize(), 0, characteristic.Address, out var data))
                return false;
            segment.setDataBytes(data, (uint)(characteristic.Address - segment.Address));
            return true;
        }
    }
}
