/*
 * Error results are records that derive from an empty base record, so callers can tell failures
 * apart by matching on the concrete type. Variants with detail keep the command text, the caught
 * exception, the dongle's error code and message, or the value that was written.
 */
using System;

namespace caldatix.Common.IO.Bluetooth.Dongle.Core;

public record CommandProcessorError {
}

public record WritingCommandFailed( string Command, Exception e ) : CommandProcessorError {
}

public record ReadingResponseFromDongleFailed( Exception e ) : CommandProcessorError {
}

public record IncompleteCommandResponse( string Command ) : CommandProcessorError {
}

public record CommandFailed( string Command, int ErrorCode, string ErrorMessage ) : CommandProcessorError {
}

public record ConnectionFailed : CommandProcessorError {
}

public record NotConnected : CommandProcessorError {
}

public record UnknownCharacteristic : CommandProcessorError {
}

public record NotSupported : CommandProcessorError {
}

public record UnexpectedResponse( string Message ) : CommandProcessorError {
}

/// <summary>
/// Value is a byte array, so record equality compares the array reference and not its contents.
/// </summary>
public record WriteFailed( Guid Guid, byte[] Value ) : CommandProcessorError {
}

public record Timeout : CommandProcessorError {
}

public record Cancelled : CommandProcessorError {
}

public record DongleNotInitialized : CommandProcessorError {
}
