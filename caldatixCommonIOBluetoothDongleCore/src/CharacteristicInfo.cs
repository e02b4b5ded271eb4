/*
 * Describes one characteristic by its read and write capability and its service UUID; the handle
 * string and the constructor are visible only inside this assembly.
 */
using System;

namespace caldatix.Common.IO.Bluetooth.Dongle.Core;

public record CharacteristicInfo {
	internal string Handle { get; }
	public bool CanRead { get; }
	public bool CanWrite { get; }
	public Guid ServiceUuid { get; }

	internal CharacteristicInfo( string handle, bool canRead, bool canWrite, Guid serviceUuid ) {
		Handle = handle;
		CanRead = canRead;
		CanWrite = canWrite;
		ServiceUuid = serviceUuid;
	}
}
