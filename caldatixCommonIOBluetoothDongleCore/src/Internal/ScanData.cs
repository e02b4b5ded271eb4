/*
 * Decodes a hex-encoded advertising payload into flags, local name and manufacturer data.
 * ExtractDataBuffers splits the hex into length-prefixed structures, and ParseBuffers picks fields
 * from each one by its leading type byte. TryParse runs both steps and turns any exception into
 * null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace caldatix.Common.IO.Bluetooth.Dongle.Core.Internal
{
    internal class ScanData
    {
        public int Rssi { get; private set; }

        public byte Flags { get; private set; }

        public string? Mac { get; private set; }

        public string? Name { get; private set; }

        public byte[]? ManufacturerData { get; private set; }

        public ushort ManufacturerId { get; private set; }

        /// <summary>
        /// Each structure's type byte is removed before its payload is read; unknown types are
        /// ignored, and a repeated type overwrites the earlier value. An empty flags payload or a
        /// manufacturer payload shorter than two bytes throws, which TryParse turns into null.
        /// </summary>
        private void ParseBuffers(List<List<byte>> buffers)
        {
            foreach (var b in buffers)
            {
                if (b[0] == 0x01)
                {
                    b.RemoveAt(0);
                    Flags = b.Last();
                }
                else if (b[0] == 0x09)
                {
                    b.RemoveAt(0);
                    Name = Encoding.Default.GetString(b.ToArray());
                }
                else if (b[0] == 0xFF)
                {
                    b.RemoveAt(0);
                    // The first two payload bytes form the ID in the machine's byte order; the
                    // rest is the data.
                    ManufacturerId = BitConverter.ToUInt16(b.ToArray(), 0);
                    ManufacturerData = b.Skip(2).ToArray();
                }
            }
        }

        /// <summary>
        /// Example: for "020106", byte 02 becomes the length, then 01 and 06 are collected; at two
        /// bytes the structure [01,06] is stored and the next byte is read as a new length. A 00
        /// length byte is skipped, a trailing odd hex digit is ignored, and an unfinished last
        /// structure is dropped.
        /// </summary>
        private List<List<byte>> ExtractDataBuffers(string data)
        {
            var buffers = new List<List<byte>>();
            var array = new byte[data.Length / 2];
            var length = 0;
            var newBuffer = new List<byte>();
            for (var i = 0; i < array.Length; i++)
            {
                array[i] = byte.Parse(data.Substring(i * 2, 2), NumberStyles.HexNumber);
                if (length == 0)
                {
                    length = array[i];
                    newBuffer.Clear();
                }
                else if (newBuffer.Count < length)
                {
                    newBuffer.Add(array[i]);
                }

                if (length != 0 && newBuffer.Count == length)
                {
                    length = 0;
                    buffers.Add(new List<byte>(newBuffer));
                }
            }

            return buffers;
        }

        /// <summary>
        /// Reports empty whenever manufacturer data is absent, even if a name or flags were parsed.
        /// </summary>
        public override string ToString()
        {
            if (ManufacturerData != null)
            {
                return $"Scan: [MAC:{Mac}\tName:{Name}\tRssi:{Rssi}\tMan Id:{ManufacturerId}\tMan Data:{BitConverter.ToString(ManufacturerData)}\tFlags:0x{Flags:X}]";
            }

            return "Empty ScanResult!";
        }

        /// <summary>
        /// Returns null on any parse failure, e.g. non-hex characters.
        /// </summary>
        public static ScanData? TryParse(string data)
        {
            var result = new ScanData();
            try
            {
                var buffers = result.ExtractDataBuffers(data);
                result.ParseBuffers(buffers);
                return result;
            }
            catch
            {
                return null;
            }
        }
    }
}
