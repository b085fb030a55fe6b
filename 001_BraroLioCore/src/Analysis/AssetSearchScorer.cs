/*
 * Ranks asset cards against a free-text query. The query becomes weighted terms: the trimmed raw
 * query at 1.0 and each AssetAnalyzer expansion at 0.35 unless it equals the raw query. Each term
 * is matched against field groups of a card, from primary tags down to issue records, and each
 * group has its own exact-match and substring score. The best match per group is weighted, rounded
 * and summed. Search scores every card, drops zero scores and orders by score, then confidence,
 * then title.
 */
using BraroLio.Core.Models;

namespace BraroLio.Core.Analysis;

public static class AssetSearchScorer
{
    public static AssetSearchResult Score(AssetCard card, string query)
    {
        var terms = BuildWeightedTerms(query);
        // A blank query yields no terms, so the card scores 0 with an empty reason and Search
        // filters it out.
        if (terms.Count == 0) return new AssetSearchResult(card, 0, "");

        var score = 0;
        var reasons = new List<string>();

        foreach (var term in terms)
        {
            // Each group adds at most once per term, using its best field. For example, an exact
            // primary-tag hit gives 120 for the raw query but round(120 × 0.35) = 42 for an
            // expansion.
            AddFieldScore(card.PrimaryZhTags.Concat(card.PrimaryEnTags), term, 120, 90, "主标签", ref score, reasons);
            AddFieldScore(new[] { card.Title }, term, 95, 70, "标题", ref score, reasons);
            AddFieldScore(card.SecondaryZhTags.Concat(card.SecondaryEnTags), term, 55, 40, "辅助标签", ref score, reasons);
            AddFieldScore(card.ZhTags.Concat(card.EnTags), term, 35, 25, "全部标签", ref score, reasons);
            AddFieldScore(new[] { card.AssetType, card.SoftwareType, card.PackageCode }, term, 25, 18, "基础信息", ref score, reasons);
            AddFieldScore(card.DetectedZhTags.Concat(card.DetectedEnTags), term, 14, 8, "检测内容", ref score, reasons);
            AddFieldScore(card.Items.SelectMany(item => new[] { item.ZhName, item.OriginalName, item.FileType, item.ZhTagsText, item.EnTagsText, item.RelativePath }), term, 12, 6, "包内素材", ref score, reasons);
            AddFieldScore(card.VersionTests.SelectMany(item => new[] { item.SoftwareType, item.SoftwareVersion, item.Status, item.ProblemType, item.ProblemDescription, item.Solution }), term, 10, 6, "版本记录", ref score, reasons);
            AddFieldScore(card.Issues.SelectMany(item => new[] { item.Title, item.IssueType, item.SoftwareVersion, item.Description, item.ErrorText, item.Solution }), term, 10, 6, "问题记录", ref score, reasons);
        }

        // Reasons follow term order, then group order, and only the first five distinct ones are
        // kept.
        var reason = string.Join("；", reasons.Distinct().Take(5));
        return new AssetSearchResult(card, score, reason);
    }

    public static List<AssetSearchResult> Search(IEnumerable<AssetCard> cards, string query)
    {
        return cards.Select(card => Score(card, query))
            .Where(result => result.Score > 0)
            .OrderByDescending(result => result.Score)
            .ThenByDescending(result => result.Card.Confidence)
            .ThenBy(result => result.Card.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static IReadOnlyList<string> BuildTerms(string query)
    {
        // This returns plain strings with no weights, and Score does not call it.
        if (string.IsNullOrWhiteSpace(query)) return Array.Empty<string>();
        return AssetAnalyzer.ExpandSearchTerms(query)
            .Append(query.Trim())
            .Where(term => !string.IsNullOrWhiteSpace(term))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static IReadOnlyList<WeightedTerm> BuildWeightedTerms(string query)
    {
        var raw = query.Trim();
        var weightedTerms = new List<WeightedTerm>();

        foreach (var expanded in AssetAnalyzer.ExpandSearchTerms(query).Where(term => !string.IsNullOrWhiteSpace(term)))
        {
            var weight = expanded.Equals(raw, StringComparison.OrdinalIgnoreCase) ? 1.0 : 0.35;
            AddWeightedTerm(weightedTerms, expanded, weight);
        }

        // The raw query is added last so it is present even if the expansion omits it. A duplicate
        // only raises the stored weight.
        AddWeightedTerm(weightedTerms, raw, 1.0);
        return weightedTerms;
    }

    private static void AddWeightedTerm(List<WeightedTerm> terms, string value, double weight)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        var existing = terms.FindIndex(term => term.Value.Equals(value, StringComparison.OrdinalIgnoreCase));
        if (existing >= 0)
        {
            // A duplicate keeps the first spelling and the higher of the two weights.
            if (weight > terms[existing].Weight) terms[existing] = terms[existing] with { Weight = weight };
            return;
        }
        terms.Add(new WeightedTerm(value.Trim(), weight));
    }

    private static void AddFieldScore(IEnumerable<string> values, WeightedTerm term, int equalScore, int containsScore, string label, ref int score, List<string> reasons)
    {
        var bestContains = 0;
        foreach (var value in values.Where(value => !string.IsNullOrWhiteSpace(value)))
        {
            bestContains = Math.Max(bestContains, ScoreField(value, term.Value, equalScore, containsScore));
        }
        if (bestContains <= 0) return;

        // Math.Round uses banker's rounding, so a 90 substring hit at weight 0.35 gives 31.5,
        // which becomes 32.
        score += (int)Math.Round(bestContains * term.Weight);
        reasons.Add(label + ":" + term.Value);
    }

    private static int ScoreField(string value, string term, int equalScore, int containsScore)
    {
        if (value.Equals(term, StringComparison.OrdinalIgnoreCase)) return equalScore;
        if (!value.Contains(term, StringComparison.OrdinalIgnoreCase)) return 0;
        // Only the single-character term "水" gets the special substring rules.
        return term == "水" ? ScoreWaterContains(value, containsScore) : containsScore;
    }

    private static int ScoreWaterContains(string value, int containsScore)
    {
        // A value containing "水墨" gets no credit for this term.
        if (value.Contains("水墨", StringComparison.OrdinalIgnoreCase)) return 0;
        if (ContainsAny(value, "水体", "水面", "水材", "水坑", "雨水", "水生", "水下", "海水")) return containsScore;
        // Other substring hits are capped at 15, so a primary-tag hit drops from 90 to 15.
        return Math.Min(containsScore, 15);
    }

    private static bool ContainsAny(string value, params string[] terms)
    {
        return terms.Any(term => value.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    private sealed record WeightedTerm(string Value, double Weight);
}
