/*
 * Declares four enumerations with no logic: indicator groups, indicator kinds, how a series is
 * drawn and a directional reading.
 */
namespace GarvaZo.Web.Models;

/// <summary>Grouping of technical indicators.</summary>
public enum IndicatorCategory
{
    Overlay,
    Momentum,
    Volatility,
    Volume
}

/// <summary>The closed catalog of technical indicators.</summary>
public enum IndicatorKind
{
    /// <summary>
    /// Each kind takes its number from its position, starting at zero, so inserting or reordering
    /// members changes the number behind every later kind.
    /// </summary>
    Sma,
    Ema,
    Wma,
    Rma,
    Dema,
    Tema,
    Trima,
    Kama,
    T3,
    Vwma,
    BollingerBands,
    Keltner,
    Donchian,
    MaEnvelope,
    StandardErrorBands,
    TypicalPrice,
    MedianPrice,
    WeightedClose,
    LinearRegression,
    Tsf,
    ParabolicSar,
    Rsi,
    Macd,
    Stochastic,
    StochRsi,
    WilliamsR,
    Cci,
    Adx,
    Aroon,
    AroonOscillator,
    Momentum,
    Roc,
    Trix,
    Dpo,
    Ppo,
    Apo,
    UltimateOscillator,
    Tsi,
    Kst,
    Coppock,
    Fisher,
    BalanceOfPower,
    ElderRay,
    Qstick,
    Vhf,
    MassIndex,
    Vortex,
    Atr,
    Natr,
    TrueRange,
    StdDev,
    ChaikinVolatility,
    Obv,
    Mfi,
    ChaikinAd,
    ChaikinOscillator,
    ChaikinMoneyFlow,
    VolumeOscillator,
    EaseOfMovement,
    ForceIndex,
    Pvi,
    Nvi,
    Sentimentum
}

/// <summary>How an indicator series is drawn.</summary>
public enum SeriesShape
{
    Line,
    Histogram,
    Dots
}

/// <summary>Directional reading of a signal.</summary>
public enum Favorability
{
    /// <summary>
    /// None is first and so equals zero, the default value, which means an unset Favorability reads
    /// as None rather than as a direction.
    /// </summary>
    None,
    Bullish,
    Bearish,
    Neutral
}
