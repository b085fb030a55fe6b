using System.Globalization;

namespace BraroLio.App.ViewModels;

/// <summary>名字的自然排序：数字按数值比（“项目2”排在“项目10”前面），不分大小写。</summary>
public static class NaturalNameComparer
{
    public static readonly StringComparer Instance =
        StringComparer.Create(CultureInfo.CurrentCulture, CompareOptions.IgnoreCase | CompareOptions.NumericOrdering);
}
