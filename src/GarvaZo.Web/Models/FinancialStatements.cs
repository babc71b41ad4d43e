using System;
using System.Collections.Generic;

namespace GarvaZo.Web.Models;

/// <summary>
/// Income statement, balance sheet, and cash-flow data fanned out into per-frequency blocks,
/// indexed by both statement type and annual / quarterly.
/// </summary>
public sealed record FinancialStatements
{
    /// <summary>Annual income statement.</summary>
    public StatementBlock AnnualIncome { get; init; } = new() { Frequency = StatementFrequency.Annual };

    /// <summary>Quarterly income statement.</summary>
    public StatementBlock QuarterlyIncome { get; init; } = new() { Frequency = StatementFrequency.Quarterly };

    /// <summary>Annual balance sheet.</summary>
    public StatementBlock AnnualBalanceSheet { get; init; } = new() { Frequency = StatementFrequency.Annual };

    /// <summary>Quarterly balance sheet.</summary>
    public StatementBlock QuarterlyBalanceSheet { get; init; } = new() { Frequency = StatementFrequency.Quarterly };

    /// <summary>Annual cash flow statement.</summary>
    public StatementBlock AnnualCashFlow { get; init; } = new() { Frequency = StatementFrequency.Annual };

    /// <summary>Quarterly cash flow statement.</summary>
    public StatementBlock QuarterlyCashFlow { get; init; } = new() { Frequency = StatementFrequency.Quarterly };
}

/// <summary>A reported statement (income / balance / cash-flow) at one frequency.</summary>
public sealed record StatementBlock
{
    /// <summary>Reporting cadence.</summary>
    public StatementFrequency Frequency { get; init; }

    /// <summary>Snapshot periods.</summary>
    public List<StatementPeriod> Periods { get; init; } = [];
}

/// <summary>One balance-sheet / income / cash-flow snapshot at a single period.</summary>
public sealed record StatementPeriod
{
    /// <summary>Period end date, expressed in UTC; <c>null</c> when unknown.</summary>
    public DateTime? PeriodEndUtc { get; init; }

    /// <summary>Reported line items.</summary>
    public List<StatementLineItem> Lines { get; init; } = [];
}

/// <summary>A single labelled number in a statement.</summary>
public sealed record StatementLineItem(string Label, string Key, decimal? Value);
