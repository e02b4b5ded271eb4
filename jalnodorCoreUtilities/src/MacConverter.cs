/*
 * Converts MAC addresses between PhysicalAddress and integers. The six-byte form maps to the low
 * 48 bits of a ulong and the three-byte form to the low 24 bits of a uint, with the first address
 * byte as the most significant. BitConverter uses the host's byte order, so each method branches
 * on IsLittleEndian to keep that mapping the same on any machine.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Numerics;

namespace jalnodor.Core.Utilities;

public static class MacConverter {

	public static PhysicalAddress ToPhysicalAddress(ulong address) {
		// Higher bits are dropped: on little-endian the first six bytes are the low ones and are
		// reversed, and on big-endian bytes 2 to 7 are the low six.
		var bytes = BitConverter.GetBytes(address);
		if (BitConverter.IsLittleEndian)
			return new PhysicalAddress(
				bytes.Take(6).Reverse().ToArray());
		var returnBytes = new byte[6];
		for (var i = 0; i < 6; i++)
			returnBytes[i] = bytes[2 + i];
		return new PhysicalAddress(returnBytes);
	}

	public static PhysicalAddress ToPhysicalAddress1(ulong address) {
		// Unsigned big-endian minimal bytes are right-aligned into six zero-filled bytes, so 0x1
		// gives [01], count 1, and the address 00-00-00-00-00-01; bytes above the low six are
		// skipped.
		var bytes = new BigInteger(address).ToByteArray(true, true);
		var returnBytes = new byte[6];
		var count = Math.Min(bytes.Length, 6);
		Array.Copy(bytes, bytes.Length - count, returnBytes, 6 - count, count);
		return new PhysicalAddress(returnBytes);
	}

	public static ulong ToUInt64Address(PhysicalAddress physicalAddress) {
		var bytes = physicalAddress.GetAddressBytes();
		// Any address not exactly six bytes long yields 0.
		if (bytes.Length != 6)
			return 0;
		byte[] fullBytes;
		if (BitConverter.IsLittleEndian)
			fullBytes = bytes.Reverse().Concat(new byte[2]).ToArray();
		else
			fullBytes = new byte[2].Concat(bytes).ToArray();
		return BitConverter.ToUInt64(fullBytes, 0);
	}

	public static PhysicalAddress ToPhysicalAddress(uint address) {
		var bytes = BitConverter.GetBytes(address);
		if (BitConverter.IsLittleEndian)
			return new PhysicalAddress(bytes
				.Take(3)
				.Reverse()
				.ToArray());
		var returnBytes = new byte[3];
		for (var i = 0; i < 3; i++)
			returnBytes[i] = bytes[1 + i];
		return new PhysicalAddress(returnBytes);
	}

	public static uint ToUInt32Address(PhysicalAddress physicalAddress) {
		var bytes = physicalAddress.GetAddressBytes();
		// Only three-byte addresses convert; any other length yields 0.
		if (bytes.Length != 3)
			return 0;
		byte[] fullBytes;
		if (BitConverter.IsLittleEndian)
			fullBytes = bytes.Reverse().Concat(new byte[1]).ToArray();
		else
			fullBytes = new byte[1].Concat(bytes).ToArray();
		return BitConverter.ToUInt32(fullBytes, 0);
	}
}
