/*
 * Turns ECU configuration errors into readable text; the write-error overload takes the text of a
 * wrapped write failure from the ErrorType overload.
 */
using jalnodor.Core.Ecu.EcuConfig;

namespace jalnodor.Configs.Ecu;

/// <summary>
/// Readable error text for ECU configuration reads and writes.
/// </summary>
public record ErrorDto(string description)
{
    /// <summary>
    /// Any ErrorType but ECUOffline, UnknownError included, gives "Unknown error."
    /// </summary>
    public static ErrorDto FromErrorType(ErrorType errorType) => new(errorType switch
    {
        ErrorType.ECUOffline => "ECU is offline.",
        _ => "Unknown error."
    });

    /// <summary>
    /// An unlisted SetEcuConfigError case throws ArgumentOutOfRangeException, so each new case
    /// needs an arm here.
    /// </summary>
    public static ErrorDto FromErrorType(IEcuConfigProvider.SetEcuConfigError error) => error switch
    {
        IEcuConfigProvider.SetEcuConfigError.ChangingManufacturerIdAndSeriesIdIsNotAllowed =>
            new("Changing manufacturer ID and series ID is not allowed."),
        IEcuConfigProvider.SetEcuConfigError.WriteConfigError e =>
            new("The following error occurred while writing ECU config: " + FromErrorType(e.Error).description),
        _ => throw new ArgumentOutOfRangeException(nameof(error))
    };
}
