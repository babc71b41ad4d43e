using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using GarvaZo.Web.Models;

namespace GarvaZo.UI.Components;

/// <summary>The published ranking model, read from <see cref="RankingModel"/> so the page cannot drift from the code.</summary>
public class MethodologyContent : ComponentBase
{
    /// <summary>
    /// Each grade with the lowest whole composite that earns it, highest first. Read off
    /// <see cref="RankingModel.LetterGrade"/>, whose cut-offs are whole numbers.
    /// </summary>
    private static readonly (string Grade, int From)[] GradeBands = Enumerable.Range(0, 101)
        .GroupBy(s => RankingModel.LetterGrade(s))
        .Select(g => (g.Key, g.Min()))
        .OrderByDescending(b => b.Item2)
        .ToArray();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pi-card pi-method");
        builder.AddMarkupContent(2, "<h1>Ranking methodology</h1>");
        builder.OpenElement(3, "p");
        builder.AddAttribute(4, "class", "pi-subtle");
        // AddContent renders this as encoded text. Only fixed literals go through
        // AddMarkupContent.
        builder.AddContent(5, "Model v" + RankingModel.Version + ". Each factor is scored 0–100; the composite is their weighted sum. A factor that cannot be computed for a security scores a neutral ");
        // Invariant culture keeps the viewer's culture settings out of the number's formatting.
        builder.AddContent(6, RankingModel.NeutralScore.ToString("0", CultureInfo.InvariantCulture));
        builder.AddContent(7, ".");
        builder.CloseElement();

        builder.OpenElement(8, "table");
        builder.AddAttribute(9, "class", "pi-table pi-method-table");
        builder.AddMarkupContent(10, "<thead><tr><th>Factor</th><th class=\"pi-num\">Weight</th><th>Measures</th><th>Scores higher</th><th>Input</th></tr></thead>");
        builder.OpenElement(11, "tbody");
        // Sequence numbers inside the loop are fixed literals, the same for every row. Blazor's
        // diffing expects them tied to their place in the source, so don't derive them from the
        // loop index.
        foreach (var f in RankingModel.Factors)
        {
            builder.OpenElement(12, "tr");
            builder.OpenElement(13, "td");
            builder.AddContent(14, f.Name);
            builder.CloseElement();
            builder.OpenElement(15, "td");
            builder.AddAttribute(16, "class", "pi-num");
            // Rounded to a whole percent, so the column may not add up to 100: three weights of
            // 1/3 each show as 33%.
            builder.AddContent(17, (f.Weight * 100).ToString("0", CultureInfo.InvariantCulture) + "%");
            builder.CloseElement();
            builder.OpenElement(18, "td");
            builder.AddContent(19, f.Measures);
            builder.CloseElement();
            builder.OpenElement(20, "td");
            builder.AddContent(21, f.ScoresHigher);
            builder.CloseElement();
            builder.OpenElement(22, "td");
            builder.AddContent(23, f.InputField);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(24, "<h2>Letter grades</h2>");
        builder.OpenElement(25, "ul");
        builder.AddAttribute(26, "class", "pi-method-grades");
        for (int i = 0; i < GradeBands.Length; i++)
        {
            var (grade, from) = GradeBands[i];
            builder.OpenElement(27, "li");
            builder.OpenElement(28, "strong");
            builder.AddContent(29, grade);
            builder.CloseElement();
            // The lowest grade takes everything under the next one up.
            builder.AddContent(30, i > 0 && i == GradeBands.Length - 1
                ? ": below " + GradeBands[i - 1].From
                : ": " + from + " or higher");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }
}
