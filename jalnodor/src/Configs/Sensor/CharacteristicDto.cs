namespace jalnodor.Configs.Sensor;

/// <summary>
/// 装置特性Dto
/// </summary>
public record CharacteristicDto()
{
    /// <summary>
    /// 名称
    /// </summary>
    public required string name { get; init; }

    /// <summary>
    /// 項目名
    /// </summary>
    public required string title { get; init; }

    /// <summary>
    /// 説明
    /// </summary>
    public required string description { get; init; }

    /// <summary>
    /// 分類
    /// </summary>
    public required string category { get; init; }

    /// <summary>
    /// 読み取り可否
    /// </summary>
    public required bool? canRead { get; init; }

    /// <summary>
    /// 書き込み可否
    /// </summary>
    public required bool? canWrite { get; init; }

    /// <summary>
    /// 型
    /// </summary>
    public required Type? type { get; init; }

    /// <summary>
    /// 数値
    /// </summary>
    public double? numberValue { get; init; }

    /// <summary>
    /// 数値フォーマット
    /// </summary>
    public string? numberFormat { get; init; }

    /// <summary>
    /// 16進数
    /// </summary>
    public string? hexValue { get; init; }

    /// <summary>
    /// ポイントマップ
    /// </summary>
    public double? pointMapValue { get; init; }

    /// <summary>
    /// 項目
    /// </summary>
    public string? enumValue { get; init; }

    /// <summary>
    /// セキュリティコード
    /// </summary>
    public string? securityCodeValue { get; init; }

    /// <summary>
    /// 単位
    /// </summary>
    public string? numberUnit { get; init; }

    /// <summary>
    /// 最小値
    /// </summary>
    public double? numberMin { get; init; }

    /// <summary>
    /// 最大値
    /// </summary>
    public double? numberMax { get; init; }

    /// <summary>
    /// 16進数の長さ
    /// </summary>
    public double? hexSize { get; init; }

    /// <summary>
    /// 項目
    /// </summary>
    public string[]? enumOptions { get; init; }

    /// <summary>
    /// 文字列
    /// </summary>
    public string? textValue { get; init; }

    /// <summary>
    /// 最小文字数
    /// </summary>
    public int? textMinLen { get; init; }

    /// <summary>
    /// 最大文字数
    /// </summary>
    public int? textMaxLen { get; init; }

    /// <summary>
    /// Null passes through unchanged; otherwise six decimals are kept with the default to-even
    /// midpoint rule, e.g. 12.3456789 becomes 12.345679.
    /// </summary>
    public static double? Round(double? input) =>
        input is null ? null : Math.Round(input.Value, 6);

    /// <summary>
    /// The attribute lets callers use this constructor without an object initializer, but the
    /// compiler does not check that every required member is really assigned here, so any new
    /// required property must be set below.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public CharacteristicDto(
        string name,
        string title,
        string description,
        string category,
        bool? canRead,
        bool? canWrite,
        Type? type,
        double? numberValue,
        string? hexValue,
        double? pointMapValue,
        string? enumValue,
        string? securityCodeValue,
        string? numberUnit,
        double? numberMin,
        double? numberMax,
        double? hexSize,
        string[]? enumOptions,
        string? textValue,
        int? textMinLen,
        int? textMaxLen
    )
    : this()
    {
        // Records built through the empty primary constructor with an initializer skip this body
        // and get no rounding.
        this.name = name;
        this.title = title;
        this.description = description;
        this.category = category;
        this.canRead = canRead;
        this.canWrite = canWrite;
        this.type = type;
        // Only the current value is rounded; the limits and point map value are stored as given,
        // and numberFormat is never set here, so it stays null.
        this.numberValue = Round(numberValue);
        this.hexValue = hexValue;
        this.pointMapValue = pointMapValue;
        this.enumValue = enumValue;
        this.securityCodeValue = securityCodeValue;
        this.numberUnit = numberUnit;
        this.numberMin = numberMin;
        this.numberMax = numberMax;
        this.hexSize = hexSize;
        // Record equality compares this array by reference, not by its contents.
        this.enumOptions = enumOptions;
        this.textValue = textValue;
        this.textMinLen = textMinLen;
        this.textMaxLen = textMaxLen;
    }
}
