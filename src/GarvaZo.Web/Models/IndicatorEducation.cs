/*
 * Holds a fixed table of indicator lessons and turns an indicator's latest values into a short
 * plain-English reading and a bullish, bearish or neutral cue. The lesson table is a static
 * read-only dictionary keyed by IndicatorKind, built once when the class is first used and only
 * read afterwards. Readout asks IndicatorCatalog whether the kind is an overlay or which guide
 * levels it has, then words the value relative to the last close or to those levels. Classify
 * applies a per-kind rule to the primary value, the close and an optional secondary value.
 * ReadingSentence calls both and joins the results, and Num formats every number they print.
 */
using System.Globalization;

namespace GarvaZo.Web.Models;

/// <summary>
/// Beginner education content + plain-English reading for indicators: a static lesson per
/// indicator, and a runtime <see cref="Readout(IndicatorKind, double?, double?)"/> method
/// comparing the latest values against the indicator's own reference levels / overlay price.
/// </summary>
public static class IndicatorEducation
{
    /// <summary>
    /// Invariant culture makes every number printed by Num and the percentage in Readout use "." as
    /// the decimal point and "," as the group separator, whatever culture the server thread runs
    /// under, so the sentences read the same on every host.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// The indexer-style initializer calls the dictionary's setter for each entry, so a kind
    /// written twice would replace its earlier lesson instead of throwing. Each entry's four
    /// strings fill IndicatorLesson positionally as Name, WhatItMeasures, HowItsRead and Formula,
    /// so swapping two arguments compiles fine but shows text under the wrong heading. A kind left
    /// out of this table makes Lesson return null and HasLesson return false, while Readout and
    /// Classify still work for it, because they depend only on IndicatorCatalog and the switch
    /// below.
    /// </summary>
    private static readonly IReadOnlyDictionary<IndicatorKind, IndicatorLesson> _lessons =
        new Dictionary<IndicatorKind, IndicatorLesson>
        {
            [IndicatorKind.Sma] = new("Simple Moving Average (SMA)",
                "The unweighted arithmetic mean of price over a fixed number of recent periods.",
                "Chartists use the SMA to smooth short-term fluctuations and gauge the prevailing trend direction, treating a rising line as an uptrend and a falling line as a downtrend. Price crossing above or below the average, and crossovers between a shorter and longer SMA, are conventionally described as changes in trend. The average is also commonly read as a dynamic reference level around which price oscillates.",
                "SMA = (P1 + P2 + … + PN) / N, the sum of the last N closing prices divided by N."),
            [IndicatorKind.Ema] = new("Exponential Moving Average (EMA)",
                "A moving average that weights recent prices more heavily than older ones, reacting faster than the SMA.",
                "Analysts read the EMA like other moving averages for trend direction, but note it turns more quickly because recent data dominate. Crossovers of price and the EMA, or of a fast and slow EMA, are traditionally described as shifts in trend. Its reduced lag is the classic reason it is favored over the SMA by some chartists.",
                "EMA_today = P_today × k + EMA_yesterday × (1 − k), where the smoothing factor k = 2 / (N + 1); the first value is typically seeded with an SMA."),
            [IndicatorKind.Wma] = new("Weighted Moving Average (WMA)",
                "A moving average that assigns linearly decreasing weights to older prices within the window.",
                "It is interpreted like the SMA for trend, but responds faster because the most recent price carries the greatest weight. Chartists watch its slope and its crossovers with price or other averages as conventional trend descriptors. It sits between the SMA and EMA in responsiveness.",
                "WMA = (N × P1 + (N−1) × P2 + … + 1 × PN) / (N + (N−1) + … + 1), where P1 is the most recent price and the denominator is N(N+1)/2."),
            [IndicatorKind.Rma] = new("Wilder's Moving Average (RMA)",
                "A smoothed moving average developed by J. Welles Wilder that applies exponential-style smoothing with a slower decay than a standard EMA.",
                "Because it smooths more heavily, chartists read it as a slower, steadier trend line than an equivalent-period EMA. It underlies several Wilder indicators (such as RSI and ATR) and is interpreted the same way as other moving averages for direction and crossovers. Its greater lag trades responsiveness for smoothness.",
                "RMA_today = (RMA_yesterday × (N − 1) + P_today) / N, equivalent to an EMA with smoothing factor k = 1/N."),
            [IndicatorKind.Dema] = new("Double Exponential Moving Average (DEMA)",
                "A composite moving average, devised by Patrick Mulloy, designed to reduce the lag of a conventional EMA.",
                "Chartists read DEMA like an EMA for trend and crossovers but expect it to hug price more closely and turn sooner. Its lower lag is the classic reason it is used in place of a single EMA. The trade-off is that it can be noisier than a plain EMA.",
                "DEMA = 2 × EMA(P) − EMA(EMA(P)), where each EMA uses the same period N."),
            [IndicatorKind.Tema] = new("Triple Exponential Moving Average (TEMA)",
                "A lag-reduced composite moving average, also by Patrick Mulloy, that extends the DEMA construction with a third smoothing.",
                "It is interpreted like other moving averages for trend direction and crossovers, but is expected to respond even faster than DEMA. Analysts favor it when minimizing lag is the priority, accepting more sensitivity to noise. Its slope and relationship to price are read conventionally.",
                "TEMA = 3 × EMA1 − 3 × EMA2 + EMA3, where EMA1 = EMA(P), EMA2 = EMA(EMA1), and EMA3 = EMA(EMA2), all of period N."),
            [IndicatorKind.Trima] = new("Triangular Moving Average (TRIMA)",
                "A double-smoothed average that weights the middle of the window most heavily, producing a very smooth line.",
                "Chartists read TRIMA as a heavily smoothed trend line that filters short-term noise at the cost of extra lag. Its slope is used as a conventional trend descriptor. Because middle values dominate, it responds slowly to sudden price changes.",
                "TRIMA is an SMA of an SMA: apply a simple moving average to the price, then apply another simple moving average to that result, so the weights form a triangular (peaked) shape."),
            [IndicatorKind.Kama] = new("Kaufman Adaptive Moving Average (KAMA)",
                "An adaptive moving average, by Perry Kaufman, whose smoothing speed adjusts to the efficiency of price movement.",
                "By convention KAMA moves quickly when price trends efficiently and flattens when price is choppy, so chartists read a flat KAMA as ranging conditions and a sloping KAMA as trending. Price crossing the line and the line's slope are interpreted as trend descriptors. Its adaptiveness is meant to reduce whipsaws in sideways markets.",
                "KAMA = KAMA_prev + SC × (Price − KAMA_prev), where SC = (ER × (fast − slow) + slow)², ER (efficiency ratio) is the absolute N-period price change divided by the sum of absolute one-period changes, and fast/slow are EMA smoothing constants for periods 2 and 30."),
            [IndicatorKind.T3] = new("Tillson T3 Moving Average",
                "A smooth, low-lag moving average by Tim Tillson built from a chain of EMAs combined with a volume-factor weighting.",
                "Chartists read T3 as a responsive yet smooth trend line, using its slope and its crossovers with price in the conventional way. It is valued for reducing both lag and noise relative to a single EMA. The volume factor controls how closely it tracks price.",
                "T3 applies a generalized DEMA (GD(x) = EMA(x) × (1+v) − EMA(EMA(x)) × v) three times in succession, with volume factor v (commonly 0.7) governing the weighting."),
            [IndicatorKind.Vwma] = new("Volume-Weighted Moving Average (VWMA)",
                "A moving average that weights each period's price by its trading volume.",
                "Chartists read the VWMA as a trend line that emphasizes prices set on heavier volume, so it can diverge from a simple average when activity is uneven. Its slope and crossovers with price are interpreted conventionally. Comparing it to an unweighted average is used to gauge whether volume is confirming price moves.",
                "VWMA = Σ(Pi × Vi) / Σ(Vi) over the last N periods, where Pi and Vi are the price and volume of period i."),
            [IndicatorKind.BollingerBands] = new("Bollinger Bands",
                "A volatility envelope, devised by John Bollinger, plotting bands a number of standard deviations above and below a moving average.",
                "By convention the bands widen when volatility rises and narrow (a \"squeeze\") when it falls, and price near the upper band is described as relatively high while price near the lower band is described as relatively low within recent range. Chartists watch band width and touches of the bands as descriptions of volatility and extension. Persistent moves outside a band are read as strong trending conditions rather than automatic reversals.",
                "Middle band = SMA(N) of price; Upper/Lower = middle band ± (k × standard deviation of price over N), where N is commonly 20 and k commonly 2."),
            [IndicatorKind.Keltner] = new("Keltner Channels",
                "A volatility-based envelope plotting lines a multiple of Average True Range around a central moving average.",
                "Chartists read price riding the upper line as strong upward momentum and price along the lower line as strong downward momentum, with the channel width reflecting volatility. The center line is used as a trend reference. Comparing Keltner Channels to Bollinger Bands is a conventional way to detect volatility squeezes.",
                "Center = EMA(N) of price; Upper/Lower = center ± (m × ATR(N)), where m is a multiplier (commonly 2) and ATR is the Average True Range."),
            [IndicatorKind.Donchian] = new("Donchian Channels",
                "A channel formed by the highest high and lowest low over a fixed lookback period.",
                "By convention a price reaching the upper channel marks a new period high and a price reaching the lower channel marks a new period low, describing breakouts from recent range. The midline serves as a mean reference. Chartists read a widening channel as expanding range and a narrow channel as consolidation.",
                "Upper = highest high over N periods; Lower = lowest low over N periods; Middle = (Upper + Lower) / 2."),
            [IndicatorKind.MaEnvelope] = new("Moving Average Envelope",
                "Bands set a fixed percentage above and below a moving average.",
                "Chartists use the envelope to frame a normal trading range around the trend, describing touches of the upper band as relatively extended above the mean and the lower band as relatively extended below it. The central average conveys trend direction. Unlike volatility bands, the fixed-percentage width does not adapt to changing volatility.",
                "Upper = MA × (1 + p); Lower = MA × (1 − p), where MA is a moving average of period N and p is the chosen percentage offset."),
            [IndicatorKind.StandardErrorBands] = new("Standard Error Bands",
                "Bands plotted a number of standard errors around a linear-regression line, reflecting the tightness of the fit to a trend.",
                "By convention narrow bands indicate a strong, well-defined trend while wide bands indicate a weaker, noisier one, so chartists read band width as trend quality. The central regression line conveys direction. Contracting bands are traditionally described as a firming trend.",
                "Center = N-period linear-regression (endpoint) line; Upper/Lower = center ± (k × standard error of the regression estimate over N), commonly with k = 2 and optional light smoothing."),
            [IndicatorKind.TypicalPrice] = new("Typical Price",
                "A single representative price for a period, averaging its high, low, and close.",
                "Chartists treat the typical price as a summary of where a period traded, and it serves as an input to other indicators such as CCI and money-flow measures. On its own it is read simply as a smoothed proxy for the period's value. It carries no threshold interpretation of its own.",
                "Typical Price = (High + Low + Close) / 3."),
            [IndicatorKind.MedianPrice] = new("Median Price",
                "The midpoint of a period's trading range.",
                "It is read as a neutral, mid-range summary of a period, often used as an input to other studies rather than interpreted directly. Its slope over time conveys general direction. It ignores the close, focusing only on the range extremes.",
                "Median Price = (High + Low) / 2."),
            [IndicatorKind.WeightedClose] = new("Weighted Close",
                "A representative period price that gives extra weight to the closing price relative to the high and low.",
                "Chartists read it as a summary price that emphasizes where a period settled, on the view that the close is the most meaningful data point. It is frequently used as a smoothing input to other indicators. It has no independent threshold interpretation.",
                "Weighted Close = (High + Low + 2 × Close) / 4."),
            [IndicatorKind.LinearRegression] = new("Linear Regression Line",
                "The best-fit straight line through price over a lookback window, using least-squares estimation.",
                "Chartists read the line's slope as the direction and pace of the underlying trend and its endpoint value as a statistically fitted estimate of current price. Deviation of price from the line describes how far price has strayed from its fitted trend. The line is often plotted as a rolling endpoint series.",
                "Fit price P against time t over N periods by least squares to obtain slope and intercept; the plotted value is typically the regression endpoint, intercept + slope × t at the most recent bar."),
            [IndicatorKind.Tsf] = new("Time Series Forecast (TSF)",
                "A rolling projection of the current period's value from the endpoint of a linear-regression fit.",
                "Analysts read TSF as a smoothed, trend-following line that tends to track price more closely than a moving average of equal length. Its slope conveys trend direction, and its distance from price describes deviation from the fitted line. It is a statistical extrapolation, not a prediction of future events.",
                "TSF = intercept + slope × t at the current bar, using the least-squares linear regression of price over the last N periods (equivalent to the linear-regression endpoint value)."),
            [IndicatorKind.ParabolicSar] = new("Parabolic SAR",
                "A trailing stop-and-reverse level, by J. Welles Wilder, that follows price and accelerates toward it over time.",
                "By convention dots below price describe an uptrend and dots above price describe a downtrend, and a flip of the dots to the other side of price marks a trend reversal in the indicator. The dots tighten as a trend extends. Chartists note it works best in trending conditions and produces frequent flips in sideways markets.",
                "SAR_next = SAR + AF × (EP − SAR), where EP is the extreme point of the current trend and the acceleration factor AF starts at a step (commonly 0.02) and increases by that step each new EP up to a cap (commonly 0.20), reversing when price crosses the SAR."),
            [IndicatorKind.Rsi] = new("Relative Strength Index (RSI)",
                "The speed and magnitude of recent price gains relative to recent losses, on a 0–100 scale.",
                "By convention readings above 70 are described as overbought and readings below 30 as oversold, with the 50 level used to gauge which side momentum favors. Chartists also watch divergence between RSI and price as a description of weakening momentum. In strong trends the indicator can remain in an extreme zone for extended periods.",
                "RSI = 100 − 100 / (1 + RS), where RS = average gain over N periods ÷ average loss over N periods, using Wilder's smoothing (commonly N = 14)."),
            [IndicatorKind.Macd] = new("Moving Average Convergence Divergence (MACD)",
                "The relationship between two exponential moving averages of price, capturing trend momentum.",
                "Chartists describe the MACD line crossing above its signal line as momentum turning positive and crossing below as momentum turning negative, while crosses of the zero line describe the faster average overtaking the slower. The histogram of the MACD-minus-signal difference is read as momentum building or fading. Divergence between MACD and price is a conventional description of a weakening trend.",
                "MACD line = EMA(12) of price − EMA(26) of price; Signal = EMA(9) of the MACD line; Histogram = MACD line − Signal."),
            [IndicatorKind.Stochastic] = new("Stochastic Oscillator",
                "Where the close sits within the high–low range of a recent lookback window, on a 0–100 scale.",
                "By convention readings above 80 are described as overbought and below 20 as oversold, and crossovers of the %K and %D lines are read as momentum shifts. Chartists also watch divergence with price. Because it oscillates, it is traditionally considered most informative in ranging rather than strongly trending conditions.",
                "%K = 100 × (Close − LowestLow(N)) / (HighestHigh(N) − LowestLow(N)); %D = SMA(3) of %K; N is commonly 14 (a slowed version smooths %K first)."),
            [IndicatorKind.StochRsi] = new("Stochastic RSI (StochRSI)",
                "Where the current RSI sits within its own high–low range over a lookback window, making RSI more sensitive.",
                "Chartists read values near the top of the scale as RSI being near the top of its recent range and values near the bottom as near the bottom, using the same overbought/oversold language as the stochastic. Because it is a second-order oscillator it moves quickly and reaches extremes often. It is read for range extremes and crossovers rather than trend direction.",
                "StochRSI = (RSI − LowestRSI(N)) / (HighestRSI(N) − LowestRSI(N)), applying the stochastic formula to RSI values over N periods."),
            [IndicatorKind.WilliamsR] = new("Williams %R",
                "Where the close sits within the recent high–low range, expressed on a 0 to −100 scale.",
                "By convention readings from 0 to −20 are described as overbought and −80 to −100 as oversold; it is essentially an inverted stochastic. Chartists watch for readings leaving an extreme zone and for divergence with price. It is read for range position rather than as a directional trend measure.",
                "%R = −100 × (HighestHigh(N) − Close) / (HighestHigh(N) − LowestLow(N)), with N commonly 14."),
            [IndicatorKind.Cci] = new("Commodity Channel Index (CCI)",
                "How far the typical price has deviated from its moving average, scaled by mean deviation.",
                "By convention readings above +100 are described as an unusually strong upside deviation and below −100 as an unusually strong downside deviation, while the zone between is treated as normal range. Chartists watch zero-line crosses as momentum descriptors and divergence with price. It is unbounded, so extreme readings are relative to history.",
                "CCI = (Typical Price − SMA(N) of Typical Price) / (0.015 × mean absolute deviation over N), where Typical Price = (High + Low + Close)/3 and N is commonly 20."),
            [IndicatorKind.Adx] = new("Average Directional Index (ADX) with +DI/−DI",
                "The strength of a trend regardless of direction, accompanied by directional indicators that show which side dominates.",
                "By convention ADX above about 25 is described as a trending market and below about 20 as a weak or absent trend, with ADX itself saying nothing about direction. The +DI above −DI is read as upward directional pressure and −DI above +DI as downward pressure. Chartists read a rising ADX as a strengthening trend and a falling ADX as a fading one.",
                "From directional movement, +DI = 100 × smoothed(+DM)/ATR and −DI = 100 × smoothed(−DM)/ATR; DX = 100 × |+DI − −DI| / (+DI + −DI); ADX = Wilder's smoothed average of DX over N (commonly 14)."),
            [IndicatorKind.Aroon] = new("Aroon",
                "How recently the highest high and lowest low occurred within a lookback window, indicating trend presence and age.",
                "By convention Aroon-Up near 100 means a recent new high and Aroon-Down near 100 means a recent new low; Aroon-Up staying high above Aroon-Down describes an uptrend and vice versa. Chartists read both lines low as a range or consolidation. Crossovers of the two lines are described as potential trend changes.",
                "Aroon-Up = 100 × (N − periods since highest high) / N; Aroon-Down = 100 × (N − periods since lowest low) / N, with N commonly 25."),
            [IndicatorKind.AroonOscillator] = new("Aroon Oscillator",
                "The net difference between Aroon-Up and Aroon-Down, summarizing trend direction and strength in one line.",
                "By convention strongly positive values describe an uptrend and strongly negative values a downtrend, with readings near zero describing no clear trend. Chartists read zero-line crosses as shifts in trend direction. The magnitude conveys trend strength.",
                "Aroon Oscillator = Aroon-Up − Aroon-Down, ranging from −100 to +100."),
            [IndicatorKind.Momentum] = new("Momentum",
                "The absolute change in price over a fixed number of periods.",
                "By convention positive values describe price higher than N periods ago and negative values lower, with the zero line separating the two. Chartists read a rising momentum line as accelerating movement and a falling line as decelerating movement. Divergence from price is read as a fading move.",
                "Momentum = Close − Close_N_periods_ago (some variants express it as a ratio Close / Close_N × 100)."),
            [IndicatorKind.Roc] = new("Rate of Change (ROC)",
                "The percentage change in price over a fixed number of periods.",
                "By convention positive ROC describes price above its level N periods ago and negative ROC below it, with zero-line crosses read as momentum shifts. Chartists interpret the magnitude as the speed of the move and watch divergence with price. It is a normalized form of the momentum indicator.",
                "ROC = 100 × (Close − Close_N_periods_ago) / Close_N_periods_ago."),
            [IndicatorKind.Trix] = new("TRIX",
                "The rate of change of a triple-smoothed exponential moving average of price, filtering out minor fluctuations.",
                "By convention a TRIX crossing above zero describes upward momentum and below zero downward momentum, and crosses of TRIX with its signal line are read as momentum shifts. Its heavy smoothing is meant to suppress noise. Divergence with price is interpreted conventionally.",
                "Compute a triple EMA (EMA of EMA of EMA of price over N), then TRIX = the one-period percentage change of that triple-smoothed series; a signal line is often an EMA of TRIX."),
            [IndicatorKind.Dpo] = new("Detrended Price Oscillator (DPO)",
                "Short-term price fluctuation with the longer-term trend removed, to highlight cycles.",
                "By convention DPO oscillates above and below zero, and chartists use its peaks and troughs to estimate the length of recurring price cycles. Because it is shifted back in time it is not meant as a real-time momentum measure. Zero represents price equal to the displaced moving average.",
                "DPO = Price(shifted) − SMA(N), where the price is compared to an SMA displaced back by (N/2 + 1) periods."),
            [IndicatorKind.Ppo] = new("Percentage Price Oscillator (PPO)",
                "The difference between two EMAs of price expressed as a percentage of the slower EMA, a normalized MACD.",
                "It is read like the MACD, with the PPO line crossing its signal line and the zero line described as momentum shifts. Because it is percentage-based, chartists use it to compare momentum across securities of different price levels. The histogram conveys momentum building or fading.",
                "PPO = 100 × (EMA(12) − EMA(26)) / EMA(26); Signal = EMA(9) of PPO; Histogram = PPO − Signal."),
            [IndicatorKind.Apo] = new("Absolute Price Oscillator (APO)",
                "The absolute difference between a fast and a slow moving average of price.",
                "By convention positive values describe the fast average above the slow one and negative values the reverse, with zero-line crosses read as momentum shifts. Chartists interpret its magnitude as the gap between the two averages. It is the unnormalized counterpart of the PPO.",
                "APO = fast MA(price) − slow MA(price), commonly EMA(12) − EMA(26)."),
            [IndicatorKind.UltimateOscillator] = new("Ultimate Oscillator",
                "Momentum blended across three different timeframes, by Larry Williams, on a 0–100 scale.",
                "By convention readings above 70 are described as overbought and below 30 as oversold, and its multi-timeframe design is meant to reduce the false extremes single-period oscillators can show. Chartists pay particular attention to divergence between the oscillator and price. The zone around 50 is treated as neutral.",
                "Using buying pressure BP = Close − min(Low, PriorClose) and True Range TR, compute averages Avg_n = Σ(BP)/Σ(TR) over 7, 14, and 28 periods, then Ultimate Oscillator = 100 × (4 × Avg7 + 2 × Avg14 + Avg28) / 7."),
            [IndicatorKind.Tsi] = new("True Strength Index (TSI)",
                "Price momentum smoothed twice to reduce noise, oscillating around zero, by William Blau.",
                "By convention positive values describe upward momentum and negative values downward momentum, with zero-line and signal-line crossovers read as momentum shifts. Chartists also use overbought/oversold extremes and divergence with price. The double smoothing gives a cleaner line than raw momentum.",
                "TSI = 100 × DoubleSmoothed(momentum) / DoubleSmoothed(|momentum|), where momentum = Close − PriorClose and double smoothing applies an EMA (commonly 25) followed by another EMA (commonly 13)."),
            [IndicatorKind.Kst] = new("Know Sure Thing (KST)",
                "A momentum oscillator, by Martin Pring, that sums four smoothed rate-of-change values across different timeframes.",
                "By convention KST crossing above its signal line or above zero is described as upward momentum and the reverse as downward momentum. Chartists blend the timeframes to capture both short and longer cycles in one line. Divergence with price is interpreted conventionally.",
                "KST = (ROC1_smoothed × 1) + (ROC2_smoothed × 2) + (ROC3_smoothed × 3) + (ROC4_smoothed × 4), each ROC smoothed by an SMA, with a signal line as an SMA of KST (Pring's default periods are 10/15/20/30 ROCs)."),
            [IndicatorKind.Coppock] = new("Coppock Curve",
                "A long-term momentum oscillator, by Edwin Coppock, summing two rate-of-change measures and smoothing them.",
                "By convention a Coppock Curve turning up from below zero is the classically noted event, and the indicator is traditionally applied to monthly data over long horizons. Chartists read its direction changes rather than fixed thresholds. It is designed for long-term trend momentum, not short-term timing.",
                "Coppock = WMA(10) of (ROC(14) + ROC(11)), where ROC is the percentage rate of change and WMA is a weighted moving average."),
            [IndicatorKind.Fisher] = new("Fisher Transform",
                "A transform that reshapes normalized price into a sharper, near-Gaussian oscillator to make turning points more distinct.",
                "By convention sharp reversals in the transformed line and its crossovers with a prior-value trigger line are read as momentum turns. Chartists note the transform exaggerates extremes, making range boundaries more visible. It is read for turning points rather than absolute levels.",
                "Normalize price to a value x in (−1, 1) over N periods, then Fisher = 0.5 × ln((1 + x) / (1 − x)), typically with light smoothing of x."),
            [IndicatorKind.BalanceOfPower] = new("Balance of Power (BOP)",
                "The relative strength of buyers versus sellers within each period, based on where the close sits relative to the open and range.",
                "By convention positive values describe closes near the high (buyers dominant) and negative values closes near the low (sellers dominant), with zero as balance. Chartists often smooth it and read persistent positive or negative readings as directional pressure. It is read as intraperiod control rather than a threshold oscillator.",
                "BOP = (Close − Open) / (High − Low), commonly smoothed with a moving average."),
            [IndicatorKind.ElderRay] = new("Elder Ray (Bull Power / Bear Power)",
                "The extent to which each period's high and low extend beyond a moving average, by Alexander Elder.",
                "By convention Bull Power measures how far the high reaches above the average and Bear Power how far the low reaches below it, describing the reach of buyers and sellers relative to trend. Chartists read the two alongside the moving average's slope. Changes in these values are read as shifts in the balance of pressure.",
                "Bull Power = High − EMA(N); Bear Power = Low − EMA(N), with N commonly 13."),
            [IndicatorKind.Qstick] = new("Qstick",
                "The average difference between close and open over a lookback window, quantifying recent candlestick body direction.",
                "By convention positive Qstick describes a predominance of periods closing above their open and negative values the reverse, with zero-line crosses read as shifts in short-term pressure. Chartists interpret its magnitude as the strength of that tendency. It summarizes candle bodies rather than range extremes.",
                "Qstick = SMA(N) of (Close − Open)."),
            [IndicatorKind.Vhf] = new("Vertical Horizontal Filter (VHF)",
                "The degree to which price is trending versus ranging over a lookback window.",
                "By convention high and rising VHF values describe a trending market while low or falling values describe a sideways, ranging market. Chartists use it to decide whether trend-following or range-based studies are more appropriate. It measures trendiness, not direction.",
                "VHF = (HighestClose(N) − LowestClose(N)) / Σ of absolute one-period price changes over N."),
            [IndicatorKind.MassIndex] = new("Mass Index",
                "The widening and narrowing of the high–low range over time, by Donald Dorsey, used to flag potential reversals from range expansion.",
                "By convention chartists watch for a \"reversal bulge,\" where the index rises above about 27 and then falls back below about 26.5, as a classically described setup for a trend change. The index says nothing about direction on its own. It is read purely through range-expansion behavior.",
                "Mass Index = Σ over N (commonly 25) of [EMA(9) of (High − Low) ÷ EMA(9) of EMA(9) of (High − Low)]."),
            [IndicatorKind.Vortex] = new("Vortex Indicator",
                "Two oscillators capturing upward and downward trend movement based on the relationship between current and prior highs and lows.",
                "By convention +VI above −VI describes upward trend movement and −VI above +VI describes downward trend movement, with crossovers of the two lines read as trend changes. Chartists read a widening gap as a strengthening trend. The lines stay positive; their relative position conveys direction.",
                "+VM = |High − PriorLow|, −VM = |Low − PriorHigh|; +VI = Σ(+VM, N)/Σ(TR, N) and −VI = Σ(−VM, N)/Σ(TR, N), where TR is True Range and N is commonly 14."),
            [IndicatorKind.Atr] = new("Average True Range (ATR)",
                "The average size of a period's true price range, quantifying volatility, by J. Welles Wilder.",
                "By convention a rising ATR describes increasing volatility and a falling ATR decreasing volatility; it conveys magnitude of movement, not direction. Chartists use it to gauge how much price typically moves and to scale other studies. High ATR does not imply an up or down bias.",
                "True Range = max(High − Low, |High − PriorClose|, |Low − PriorClose|); ATR = Wilder's smoothed average of True Range over N (commonly 14)."),
            [IndicatorKind.Natr] = new("Normalized ATR (NATR)",
                "Average True Range expressed as a percentage of price, allowing volatility comparison across securities.",
                "By convention higher NATR describes greater relative volatility and lower NATR less, independent of the security's price level. Chartists use it to compare volatility between instruments that trade at different prices. Like ATR, it conveys magnitude, not direction.",
                "NATR = 100 × ATR(N) / Close."),
            [IndicatorKind.TrueRange] = new("True Range",
                "The full extent of a single period's price movement, accounting for gaps from the prior close.",
                "It is read as the raw, per-period measure of volatility that underlies ATR, with larger values describing wider swings. Chartists rarely read it alone, using it instead as the building block for smoothed volatility measures. It conveys size of movement only.",
                "True Range = max(High − Low, |High − PriorClose|, |Low − PriorClose|)."),
            [IndicatorKind.StdDev] = new("Standard Deviation",
                "The dispersion of price around its moving average over a lookback window, a statistical volatility measure.",
                "By convention a rising standard deviation describes increasing volatility and a falling value decreasing volatility. Chartists use it directly and as the basis for volatility bands. It measures spread, not direction.",
                "Standard Deviation = √( (1/N) × Σ of (Pi − mean)² over N periods ), where mean is the N-period average price."),
            [IndicatorKind.ChaikinVolatility] = new("Chaikin Volatility",
                "The rate at which the high–low range is expanding or contracting, by Marc Chaikin.",
                "By convention a rising value describes a widening trading range (increasing volatility) and a falling value a narrowing range. Chartists read rapid increases as volatile conditions and gradual declines as calming ranges. It measures range dynamics, not price direction.",
                "Chaikin Volatility = 100 × (EMA(N) of (High − Low) − EMA(N) of (High − Low) N periods ago) / EMA(N) of (High − Low) N periods ago, with N commonly 10."),
            [IndicatorKind.Obv] = new("On-Balance Volume (OBV)",
                "A running total of volume added on up periods and subtracted on down periods, by Joseph Granville.",
                "By convention a rising OBV describes volume flowing in on advances and a falling OBV volume flowing out on declines, and chartists watch whether OBV confirms or diverges from price. Divergence between OBV and price is read as a description of weakening participation. Its absolute level is arbitrary; only its direction and slope matter.",
                "If Close is above the prior close, OBV = OBV_prev + Volume; if below, OBV = OBV_prev − Volume; if unchanged, OBV is unchanged."),
            [IndicatorKind.Mfi] = new("Money Flow Index (MFI)",
                "A volume-weighted momentum oscillator measuring buying versus selling pressure on a 0–100 scale.",
                "By convention readings above 80 are described as overbought and below 20 as oversold, giving it the nickname \"volume-weighted RSI.\" Chartists watch divergence between MFI and price as a description of fading pressure. It combines price and volume, unlike the price-only RSI.",
                "Typical Price = (High+Low+Close)/3; Raw Money Flow = Typical Price × Volume, split into positive and negative flows by whether Typical Price rose or fell; Money Ratio = positive flow / negative flow over N; MFI = 100 − 100/(1 + Money Ratio), N commonly 14."),
            [IndicatorKind.ChaikinAd] = new("Chaikin Accumulation/Distribution Line",
                "A cumulative measure of volume flow weighted by where the close falls within each period's range, by Marc Chaikin.",
                "By convention a rising line describes accumulation (volume weighted toward closes near the high) and a falling line distribution (closes near the low). Chartists watch divergence between the line and price as a description of underlying flow. Its absolute value is less important than its trend.",
                "Money Flow Multiplier = ((Close − Low) − (High − Close)) / (High − Low); Money Flow Volume = multiplier × Volume; A/D Line = running cumulative sum of Money Flow Volume."),
            [IndicatorKind.ChaikinOscillator] = new("Chaikin Oscillator",
                "The momentum of the Accumulation/Distribution line, by Marc Chaikin.",
                "By convention the oscillator crossing above zero describes accelerating accumulation and crossing below zero accelerating distribution. Chartists read divergence with price and zero-line crosses as descriptions of shifting volume momentum. It applies moving-average momentum to the A/D line.",
                "Chaikin Oscillator = EMA(3) of the A/D line − EMA(10) of the A/D line."),
            [IndicatorKind.ChaikinMoneyFlow] = new("Chaikin Money Flow (CMF)",
                "The average money-flow volume over a lookback window, summarizing buying versus selling pressure on a bounded scale around zero.",
                "By convention positive CMF describes net accumulation and negative CMF net distribution over the window, with values farther from zero read as stronger pressure. Chartists watch the zero line and sustained readings on one side. It condenses the A/D concept into an oscillator.",
                "CMF = Σ over N of Money Flow Volume / Σ over N of Volume, where Money Flow Volume = ((Close − Low) − (High − Close))/(High − Low) × Volume, with N commonly 20 or 21."),
            [IndicatorKind.VolumeOscillator] = new("Volume Oscillator",
                "The difference between a fast and slow moving average of volume, showing whether volume is expanding or contracting.",
                "By convention a positive oscillator describes rising volume relative to the recent norm and a negative value falling volume, which chartists use to judge whether volume is confirming a price move. It measures volume trend, not price direction. Zero-line crosses describe shifts in the volume trend.",
                "Volume Oscillator = fast MA(Volume) − slow MA(Volume), often expressed as a percentage: 100 × (fast − slow) / slow (commonly 5 and 20 periods)."),
            [IndicatorKind.EaseOfMovement] = new("Ease of Movement (EOM)",
                "How easily price moves relative to volume, by Richard Arms, relating range change to traded volume.",
                "By convention positive EOM describes price rising on relatively light volume (moving easily upward) and negative EOM price falling with ease, with the zero line separating the two. Chartists read large values as price moving on little volume. It is typically smoothed before interpretation.",
                "Distance Moved = ((High+Low)/2) − ((PriorHigh+PriorLow)/2); Box Ratio = (Volume / scale) / (High − Low); EOM = Distance Moved / Box Ratio, commonly smoothed with an SMA (e.g. 14)."),
            [IndicatorKind.ForceIndex] = new("Force Index",
                "The strength of a price move by combining its direction, size, and volume, by Alexander Elder.",
                "By convention positive values describe upward force and negative values downward force, with the magnitude scaled by volume and the size of the price change. Chartists commonly smooth it and read zero-line crosses and divergence with price. Larger absolute values describe stronger moves.",
                "Force Index = (Close − PriorClose) × Volume, often smoothed with an EMA (commonly 13)."),
            [IndicatorKind.Pvi] = new("Positive Volume Index (PVI)",
                "A cumulative index that changes only on periods when volume rises versus the prior period.",
                "By convention PVI is associated with the behavior of the broad crowd on active (higher-volume) periods, and chartists read its trend, often against a moving average of itself. It updates only when volume increases, holding steady otherwise. Its level is arbitrary; direction is what is read.",
                "If Volume is greater than the prior volume, PVI = PVI_prev × (1 + (Close − PriorClose)/PriorClose); otherwise PVI is unchanged; typically seeded at a base value such as 1000."),
            [IndicatorKind.Nvi] = new("Negative Volume Index (NVI)",
                "A cumulative index that changes only on periods when volume falls versus the prior period.",
                "By convention NVI is associated with quieter, lower-volume periods, and chartists read its trend relative to a long moving average of itself. It updates only when volume decreases, holding steady otherwise. As with PVI, direction rather than absolute level is interpreted.",
                "If Volume is less than the prior volume, NVI = NVI_prev × (1 + (Close − PriorClose)/PriorClose); otherwise NVI is unchanged; typically seeded at a base value such as 1000."),
            [IndicatorKind.Sentimentum] = new("Sentimentum",
                "A cumulative running total of price change weighted by how far volume sits above or below its own average, by Mark Dravoro.",
                "By convention a price move on above-average volume pushes Sentimentum the same way price moved, a move on below-average volume pushes it the opposite way, and a move on exactly average volume or a flat close leaves it unchanged. Chartists watch its slope, peaks, troughs, and divergence from price rather than its absolute level, which is arbitrary.",
                "Average Volume = SMA(Volume, N); Sentimentum = Sentimentum_prev + (Close − PriorClose) × ((Volume / Average Volume) − 1), seeded at zero once the N-period volume average is available, with N commonly 20."),
        };

    /// <summary>Returns the lesson for a kind, or null when none authored.</summary>
    public static IndicatorLesson? Lesson(IndicatorKind kind) =>
        _lessons.TryGetValue(kind, out var lesson) ? lesson : null;

    /// <summary>True when <paramref name="kind"/> has an authored lesson.</summary>
    public static bool HasLesson(IndicatorKind kind) => _lessons.ContainsKey(kind);

    /// <summary>
    /// A plain-English line describing where an indicator's latest value sits relative to the
    /// context it carries. For a <b>separate-pane</b> indicator whose
    /// <see cref="IndicatorInfo.GuideLevels"/> are populated, the value is compared against those
    /// named levels (e.g. "above the 70 reference line"). An <b>overlay</b> sits on the price
    /// scale, so its line is read relative to the last close.
    /// <paramref name="primaryValue"/> is the primary series value at the last bar (the RSI, the
    /// middle line, the SAR dot). <paramref name="lastClose"/> is the last bar's close.
    /// </summary>
    public static string Readout(IndicatorKind kind, double? primaryValue, double? lastClose)
    {
        // The property pattern unwraps the nullable and binds the finite value in one step. A
        // null, NaN or either infinity leaves early, so every comparison and division below can
        // assume a real number.
        if (primaryValue is not { } value || double.IsNaN(value) || double.IsInfinity(value))
        {
            // Classify rejects exactly the same inputs and returns None for them. ReadingSentence
            // therefore prints this text with no "Bullish reading:" style prefix.
            return "not enough data yet for a reading";
        }

        // The catalog is consulted only after the value check, so unusable input never needs a
        // catalog entry.
        var info = IndicatorCatalog.Get(kind);

        // Overlays are plotted on the price scale, so their text compares the line with the close,
        // and any guide levels are never looked at on this path.
        if (info.IsOverlay)
        {
            // Three things must hold to compute a distance: a close is present, it is not NaN, and
            // the line is farther than 1e-9 from zero. The last condition keeps the division below
            // away from a zero or near-zero denominator. If any condition fails, the method drops
            // to the plain "line at" text.
            if (lastClose is { } close && !double.IsNaN(close) && Math.Abs(value) > 1e-9)
            {
                // The close's distance from the line is taken as a percentage of the line's
                // magnitude. For a line at 100 and a close at 102, pct = (102 − 100) / 100 × 100 =
                // 2.0. Dividing by the absolute value means a negative line still gives a positive
                // pct when the close is above it.
                var pct = (close - value) / Math.Abs(value) * 100.0;
                // Any gap under 0.05% counts as touching the line. This is the same tolerance
                // CloseVsLine uses, so for the moving-average kinds "right on it" lines up with a
                // Neutral classification. A close of 100.03 against a line at 100 gives pct 0.03,
                // which lands here.
                if (Math.Abs(pct) < 0.05)
                {
                    return $"line at {Num(value)}; the last close is right on it";
                }

                // Because gaps under 0.05% have already returned, pct cannot be zero here, and its
                // sign alone picks the word.
                var side = pct >= 0 ? "above" : "below";
                // The absolute value is printed, so the direction is carried only by the word
                // "above" or "below". The "0.0" invariant format keeps one decimal: a pct of
                // −2.345 reads "2.3% below it".
                return $"line at {Num(value)}; the last close is {Math.Abs(pct).ToString("0.0", Inv)}% {side} it";
            }

            // This is reached when no usable close exists or the line is too close to zero to
            // divide by. Only the line's own value is reported.
            return $"line at {Num(value)}";
        }

        // Separate-pane indicators are read against their catalog guide levels. The code treats
        // GuideLevels as an array of doubles, using Length plus LINQ Min and Max.
        var levels = info.GuideLevels;
        // The empty check must come before Min and Max, because LINQ throws
        // InvalidOperationException on an empty double sequence. With no levels, only the bare
        // value is reported.
        if (levels.Length == 0)
        {
            return $"current value {Num(value)}";
        }

        // Only the lowest and highest levels are ever named in the text. For levels {20, 50, 80}
        // and a value of 60, the output is "between the 20 and 80 reference lines", and the 50
        // level plays no part.
        var min = levels.Min();
        var max = levels.Max();

        // A single zero baseline reads as above / below / at the line.
        if (min == 0.0 && max == 0.0)
        {
            // This branch applies only when the smallest and largest levels are both exactly zero,
            // which means every level is zero. A set such as {−100, 0, 100} instead goes through
            // the min/max wording below.
            if (value > 0)
            {
                return Num(value) + " — above the zero line";
            }

            // A value exactly 0 fails both strict tests and reads "at the zero line". Negative
            // zero does the same, since −0.0 < 0 is false.
            return value < 0 ? Num(value) + " — below the zero line" : Num(value) + " — at the zero line";
        }

        // The comparison is strict, so a value equal to the top level is not "above" it. With
        // levels {30, 70}, a value of 70 falls through to the "between the 30 and 70 reference
        // lines" text.
        if (value > max)
        {
            return $"{Num(value)} — above the {Num(max)} reference line";
        }

        // The check against the bottom level is also strict. With levels {30, 70}, a value of 25
        // gives "25 — below the 30 reference line", while exactly 30 reads as between.
        if (value < min)
        {
            return $"{Num(value)} — below the {Num(min)} reference line";
        }

        // This is reachable only when every level has the same non-zero value and the reading
        // equals it, because the strict above and below tests have already excluded every other
        // case. With levels {50}, a value of 50 gives "50 — at the 50 reference line".
        if (min == max)
        {
            return $"{Num(value)} — at the {Num(min)} reference line";
        }

        // This is the remaining case: min < max and min ≤ value ≤ max, with both ends inclusive.
        // With levels {30, 70}, a value of 55 gives "55 — between the 30 and 70 reference lines".
        return $"{Num(value)} — between the {Num(min)} and {Num(max)} reference lines";
    }

    /// <summary>
    /// How a reading reads on a conventional charting scale: <see cref="Favorability.Bullish"/>,
    /// <see cref="Favorability.Bearish"/>, or <see cref="Favorability.Neutral"/>, or
    /// <see cref="Favorability.None"/> when the indicator has no such convention (volatility,
    /// price loops, a needed companion series is missing, or the value isn't finite).
    /// </summary>
    public static Favorability Classify(IndicatorKind kind, double? primaryValue, double? lastClose, double? secondary = null)
    {
        // This is the same finiteness gate that Readout uses. It runs before any per-kind rule, so
        // even kinds that rely only on the secondary value need a finite primary value to get a
        // cue.
        if (primaryValue is not { } value || double.IsNaN(value) || double.IsInfinity(value))
        {
            return Favorability.None;
        }

        // Cases are grouped by the convention they share and fall through to a common return. Any
        // kind with no case here, including lesson kinds not listed, reaches the default and
        // returns None.
        switch (kind)
        {
            // Pure price loops and volatility/volume/range magnitudes carry
            // no bullish/bearish convention of their own.
            case IndicatorKind.TypicalPrice:
            // Every label in this group falls through to a single None, so moving a kind into
            // another group changes its cue immediately. No value, close or secondary is consulted
            // for these kinds.
            case IndicatorKind.MedianPrice:
            case IndicatorKind.WeightedClose:
            case IndicatorKind.Adx: // strength, not direction
            case IndicatorKind.ElderRay: // pair of magnitudes; no single threshold convention
            case IndicatorKind.Vhf: // trendiness, not direction
            case IndicatorKind.MassIndex:
            case IndicatorKind.Atr:
            case IndicatorKind.Natr:
            case IndicatorKind.TrueRange:
            case IndicatorKind.StdDev:
            case IndicatorKind.ChaikinVolatility:
            case IndicatorKind.Obv: // arbitrary running total; only the slope matters
            case IndicatorKind.ChaikinAd:
            case IndicatorKind.VolumeOscillator:
            case IndicatorKind.Pvi:
            case IndicatorKind.Nvi:
                return Favorability.None;

            // Banded oscillators: extreme high = bearish (overbought), extreme low = bullish (oversold).
            case IndicatorKind.Rsi:
                // The RSI band uses strict comparisons. 75 is Bearish, 25 is Bullish, and exactly
                // 70 or exactly 30 is Neutral.
                return Banded(value, 30.0, 70.0);
            case IndicatorKind.Stochastic:
                // The Stochastic uses the wider 20/80 band. 85 reads Bearish, 15 Bullish, and
                // anything from 20 to 80 inclusive reads Neutral.
                return Banded(value, 20.0, 80.0);
            case IndicatorKind.StochRsi:
                // StochRsi is given the same 20/80 arguments as the Stochastic, so the value
                // arrives here unscaled and is compared directly with those numbers.
                return Banded(value, 20.0, 80.0);
            case IndicatorKind.UltimateOscillator:
                // This is the same 30/70 band as RSI. A reading of 72 is Bearish and a reading of
                // 50 is Neutral.
                return Banded(value, 30.0, 70.0);
            case IndicatorKind.Mfi:
                // This is the same 20/80 band as the Stochastic. A reading of 82 is Bearish and a
                // reading of 18 is Bullish.
                return Banded(value, 20.0, 80.0);
            case IndicatorKind.WilliamsR: // -100..0 scale: above -20 = overbought, below -80 = oversold
                // The oversold edge goes into Banded's low argument and the overbought edge into
                // its high argument. So −10 (> −20) is Bearish, −90 (< −80) is Bullish, and −50 or
                // exactly −20 is Neutral.
                return Banded(value, -80.0, -20.0);

            // Zero-centred: above zero = bullish, below zero = bearish.
            case IndicatorKind.Cci:
            // All the kinds down to ForceIndex share ZeroLine, so only the sign of the primary
            // value matters, not its size. A CCI of 150 and a CCI of 0.1 both read Bullish.
            case IndicatorKind.AroonOscillator:
            case IndicatorKind.Momentum:
            case IndicatorKind.Roc:
            case IndicatorKind.Trix:
            case IndicatorKind.Dpo:
            case IndicatorKind.Apo:
            case IndicatorKind.Tsi:
            case IndicatorKind.Kst:
            case IndicatorKind.Coppock:
            case IndicatorKind.Fisher:
            case IndicatorKind.BalanceOfPower:
            case IndicatorKind.Qstick:
            case IndicatorKind.ChaikinOscillator:
            case IndicatorKind.ChaikinMoneyFlow:
            case IndicatorKind.EaseOfMovement:
            case IndicatorKind.ForceIndex:
                // A value of exactly zero reads Neutral for every kind in this group, because
                // ZeroLine uses strict comparisons in both directions.
                return ZeroLine(value);

            // Two-line oscillators: the secondary value is read against zero, so the cue
            // follows the line vs. its signal line rather than the primary line alone.
            case IndicatorKind.Macd:
            // For MACD and PPO the primary value only has to pass the finiteness gate above. After
            // that it is never compared, and the cue comes from the secondary value alone.
            case IndicatorKind.Ppo:
                // The secondary value is optional. A missing, NaN or infinite secondary returns
                // None, so the cue is left out rather than guessed from the primary line.
                if (secondary is not { } sig || double.IsNaN(sig) || double.IsInfinity(sig))
                {
                    return Favorability.None;
                }

                // A secondary value of −0.3 gives Bearish even when the primary value is positive,
                // and a secondary of exactly 0 gives Neutral.
                return ZeroLine(sig);

            // Moving averages and every overlay sitting near price: close above the line is
            // bullish, close below is bearish (a common chart heuristic), within a fraction of a
            // percent is a wash.
            case IndicatorKind.Sma:
            // Every kind down to ParabolicSar uses CloseVsLine. Without a last close these kinds
            // return None, even though their value is finite.
            case IndicatorKind.Ema:
            case IndicatorKind.Wma:
            case IndicatorKind.Rma:
            case IndicatorKind.Dema:
            case IndicatorKind.Tema:
            case IndicatorKind.Trima:
            case IndicatorKind.Kama:
            case IndicatorKind.T3:
            case IndicatorKind.Vwma:
            case IndicatorKind.LinearRegression:
            case IndicatorKind.Tsf:
            case IndicatorKind.ParabolicSar:
                // The value passed in is treated as a price-level line, and the close is compared
                // with it using the same 0.05% tolerance as the overlay readout.
                return CloseVsLine(value, lastClose);

            // Channels/bands: a close at or above the middle line is bearish, a close at or
            // below the secondary band line is bullish, anything between is neutral.
            case IndicatorKind.BollingerBands:
            // The band kinds need both a close and a secondary value, and each is checked
            // separately so that either one missing yields None.
            case IndicatorKind.Keltner:
            case IndicatorKind.Donchian:
            case IndicatorKind.MaEnvelope:
            case IndicatorKind.StandardErrorBands:
                // Unlike the overlay branch in Readout, this check also rejects an infinite close.
                if (lastClose is not { } close || double.IsNaN(close) || double.IsInfinity(close))
                {
                    return Favorability.None;
                }

                // The secondary value is bound as the lower band. Without it, no Bullish case can
                // be decided, so the whole classification returns None.
                if (secondary is not { } lowerBand || double.IsNaN(lowerBand) || double.IsInfinity(lowerBand))
                {
                    return Favorability.None;
                }

                // Both tests include equality, and the test against the primary value runs first.
                // With a primary of 105 and a lower band of 95: a close of 106 is Bearish, 94 is
                // Bullish, and 100 is Neutral. If the lower band were at or above the primary
                // value, a close meeting both tests would come out Bearish because of that order.
                return close >= value ? Favorability.Bearish : (close <= lowerBand ? Favorability.Bullish : Favorability.Neutral);

            case IndicatorKind.Aroon: // primaryValue = Aroon-Up, secondary = Aroon-Down
                // Aroon needs both lines, so a missing or non-finite Aroon-Down value returns None
                // and Aroon-Up is not judged alone.
                if (secondary is not { } aroonDown || double.IsNaN(aroonDown) || double.IsInfinity(aroonDown))
                {
                    return Favorability.None;
                }

                // The two lines are compared directly, with no threshold. Up 80 against Down 40 is
                // Bullish, Up 30 against Down 70 is Bearish, and equal lines are Neutral.
                return value > aroonDown ? Favorability.Bullish : (aroonDown > value ? Favorability.Bearish : Favorability.Neutral);
            case IndicatorKind.Vortex: // primaryValue = +VI, secondary = −VI
                // Vortex also needs its second line, and a missing or non-finite −VI returns None.
                if (secondary is not { } minus || double.IsNaN(minus) || double.IsInfinity(minus))
                {
                    return Favorability.None;
                }

                // Only a strict "greater than" is tested, so equal lines fall into the Bearish
                // arm. This differs from Aroon, where a tie is Neutral. +VI 1.05 against −VI 0.95
                // is Bullish.
                return value > minus ? Favorability.Bullish : Favorability.Bearish;
            case IndicatorKind.Sentimentum: // secondary = smoothed line; current above smoothed is bullish
                // Sentimentum needs the secondary value as a comparison line. Without a finite
                // one, the cue is None.
                if (secondary is not { } smoothed || double.IsNaN(smoothed) || double.IsInfinity(smoothed))
                {
                    return Favorability.None;
                }

                // Current above the secondary line is Bullish, below is Bearish, and an exact tie
                // is Neutral. No tolerance band applies here, unlike CloseVsLine.
                return value > smoothed ? Favorability.Bullish : (value < smoothed ? Favorability.Bearish : Favorability.Neutral);

            default:
                // Any enum value without a case above lands here, so adding a new kind gives None
                // until a rule is written for it.
                return Favorability.None;
        }
    }

    /// <summary>Short label for a favorability, e.g. "Bullish"; "" when none.</summary>
    public static string FavorabilityWord(Favorability f) => f switch
    {
        Favorability.Bullish => "Bullish",
        Favorability.Bearish => "Bearish",
        Favorability.Neutral => "Neutral",
        _ => "",
    };

    /// <summary>
    /// Composes <see cref="Readout(IndicatorKind, double?, double?)"/> with
    /// <see cref="Classify"/>: "Bullish reading: 18.4 — above the zero line". Falls back to the
    /// plain readout when there is no classification. Strictly additive to the card's readout
    /// line — the version of <see cref="Readout(IndicatorKind, double?, double?)"/> used by the
    /// indicator cards is unchanged.
    /// </summary>
    public static string ReadingSentence(IndicatorKind kind, double? primaryValue, double? lastClose, double? secondary = null)
    {
        // Readout and Classify each do their own validation of the same primary value. The
        // secondary value is passed only to Classify, because Readout's text never uses it.
        var readout = Readout(kind, primaryValue, lastClose);
        // FavorabilityWord maps None, and any other value outside the three named ones, to an
        // empty string. That empty string is what signals below that no prefix should be added.
        var fav = FavorabilityWord(Classify(kind, primaryValue, lastClose, secondary));
        // When both parts are present, an RSI of 75 with levels {30, 70} would give "Bearish
        // reading: 75 — above the 70 reference line". When the word is empty, the readout is
        // returned unchanged, so the card text never gains a dangling "reading:".
        return fav.Length > 0 ? $"{fav} reading: {readout}" : readout;
    }

    /// <summary>
    /// The high test runs first, and both tests are strict, so the edges themselves are Neutral.
    /// With low 30 and high 70: 71 is Bearish, 29 is Bullish, and 30 or 70 is Neutral. The helper
    /// assumes low is below high.
    /// </summary>
    private static Favorability Banded(double v, double low, double high) =>
        v > high ? Favorability.Bearish : v < low ? Favorability.Bullish : Favorability.Neutral;

    /// <summary>
    /// The sign is the only input, so the size of the value never affects the cue. A value of 0 (or
    /// −0.0) is Neutral.
    /// </summary>
    private static Favorability ZeroLine(double v) =>
        v > 0 ? Favorability.Bullish : v < 0 ? Favorability.Bearish : Favorability.Neutral;

    /// <summary>
    /// Price vs an overlay line: above is bullish, below is bearish, and within a tiny
    /// (<c>0.05%</c>) band of the line is Neutral. Returns <see cref="Favorability.None"/> if
    /// the close isn't available to compare.
    /// </summary>
    private static Favorability CloseVsLine(double line, double? lastClose)
    {
        // A missing close, a non-finite close, or a line within 1e-9 of zero returns None instead
        // of dividing. The near-zero test is the complement of the guard in Readout's overlay
        // branch.
        if (lastClose is not { } close || double.IsNaN(close) || double.IsInfinity(close) || Math.Abs(line) <= 1e-9)
        {
            return Favorability.None;
        }

        // The percentage is measured against the line's absolute value, so the sign always comes
        // from close − line. A line at −10 with a close of −9 gives pct = 1 / 10 × 100 = +10,
        // which is Bullish.
        var pct = (close - line) / Math.Abs(line) * 100.0;
        // The 0.05% tolerance matches Readout's "right on it" case. A line at 50 with a close of
        // 50.02 gives pct 0.04 and reads Neutral.
        if (Math.Abs(pct) < 0.05)
        {
            return Favorability.Neutral;
        }

        // Exactly zero cannot reach this line, because the tolerance test above has already
        // returned Neutral. So a plain sign test is enough.
        return pct > 0 ? Favorability.Bullish : Favorability.Bearish;
    }

    /// <summary>
    /// Picks one of three invariant-culture formats by magnitude. Very large or very small values
    /// use scientific notation, thousands and up use group separators, and everything else keeps up
    /// to two decimals with trailing zeros dropped.
    /// </summary>
    private static string Num(double v)
    {
        // Non-finite input is printed as an em dash instead of "NaN" or "∞". Readout's own calls
        // reach Num only with finite values.
        if (double.IsNaN(v) || double.IsInfinity(v))
        {
            return "—";
        }

        // The magnitude is used for choosing a format, while the original signed value is what
        // gets formatted, so negatives keep their minus sign.
        var abs = Math.Abs(v);
        // The abs != 0 test stops zero from becoming "0e+0". At or above 100,000, or below 0.0001,
        // the value switches to scientific notation.
        if (abs != 0 && (abs >= 100_000 || abs < 1e-4))
        {
            // "0.###e+0" keeps up to three mantissa decimals and always shows the exponent's sign.
            // For example, 123456 becomes "1.235e+5" and 0.00005 becomes "5e-5".
            return v.ToString("0.###e+0", Inv);
        }

        // This range covers 1,000 up to but not including 100,000, since larger values have
        // already returned. Group separators are added here: 12345.678 becomes "12,345.68".
        if (abs >= 1000)
        {
            return v.ToString("#,0.##", Inv);
        }

        // Values below 1,000 keep at most two decimals, with trailing zeros removed: 12.5 becomes
        // "12.5" and 70 becomes "70". Because 0.0001 is not below 1e-4, it skips scientific
        // notation and rounds here to "0".
        return v.ToString("0.##", Inv);
    }
}

/// <summary>A beginner lesson for one indicator.</summary>
public sealed record IndicatorLesson(string Name, string WhatItMeasures, string HowItsRead, string Formula);
