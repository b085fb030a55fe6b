using BraroLio.Core.Search;

// Several areas set the process-wide data root (AppDataPaths.UseRoot): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraroLio.Core.Tests;

public class SearchTests
{
    [Fact]
    public void Score_ranks_title_over_keyword_and_finds_synonyms()
    {
        var cleanup = new SearchEntry("缓存清理", new[] { "Library" });
        var theme = new SearchEntry("主题", new[] { "外观" });

        Assert.Equal(SearchText.TitlePrefix, SearchText.Score("缓存", cleanup));
        Assert.Equal(SearchText.KeywordExact, SearchText.Score("ＬＩＢＲＡＲＹ", cleanup));
        Assert.Equal(SearchText.Synonym, SearchText.Score("dark", theme, SearchSynonyms.Default));
        // AND rule: one missed word discards the whole query.
        Assert.Equal(0, SearchText.Score("缓存 主题", cleanup));
    }
}
