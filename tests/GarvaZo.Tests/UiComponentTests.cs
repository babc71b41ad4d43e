using Bunit;
using GarvaZo.UI.Components;
using GarvaZo.Web.Models;

namespace GarvaZo.Tests;

public class UiComponentTests
{
    [Fact]
    public void MethodologyContent_shows_every_factor_and_its_weight()
    {
        using var ctx = new BunitContext();
        var cut = ctx.Render<MethodologyContent>();

        Assert.Contains(RankingModel.Version, cut.Find("p").TextContent);
        Assert.NotNull(cut.Find("h1"));
        var rows = cut.FindAll("tbody tr");
        Assert.Equal(RankingModel.Factors.Count, rows.Count);
        for (int i = 0; i < rows.Count; i++)
        {
            var f = RankingModel.Factors[i];
            var cells = rows[i].QuerySelectorAll("td").Select(c => c.TextContent).ToList();
            Assert.Equal(f.Name, cells[0]);
            Assert.Equal(Math.Round(f.Weight * 100) + "%", cells[1]);
            Assert.Equal([f.Measures, f.HigherIsBetter, f.InputField], cells.Skip(2));
        }
    }

    [Fact]
    public void RankingsView_renders_rows_in_rank_order_with_grades_and_unpriced_notice()
    {
        static RankedSecurity Row(int rank, string symbol, double composite) => new()
        {
            Rank = rank,
            Security = new Security { Symbol = symbol, Name = symbol + " Inc", LastPrice = 10, PreviousClose = 9 },
            Composite = composite,
            Factors = RankingModel.Factors.Select(f => new FactorScore { Factor = f.Factor, Score = composite, Weight = f.Weight }).ToList(),
        };
        var result = new RankingResult
        {
            Securities = [Row(1, "AAA", 90), Row(2, "BBB", 60), Row(3, "CCC", 20)],
            UnpricedCount = 2,
        };

        using var ctx = new BunitContext();
        var cut = ctx.Render<RankingsView>(p => p.Add(c => c.Result, result));

        var rows = cut.FindAll("tbody tr");
        Assert.Equal(["AAA", "BBB", "CCC"], rows.Select(r => r.QuerySelector("strong")!.TextContent));
        Assert.Equal(["1", "2", "3"], rows.Select(r => r.QuerySelector(".pi-rank-n")!.TextContent));
        Assert.Equal(["A+", "B", "D"], rows.Select(r => r.QuerySelector(".pi-grade")!.TextContent));
        Assert.Contains("2 of 5 covered securities", cut.Find("[role=status]").TextContent);
    }
}
