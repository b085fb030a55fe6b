/*
 * English is listed first, so it is the default value.
 */
namespace BraroLio.Core.Library;

/// <summary>署名文字用的语言。</summary>
public enum CreditsLanguage
{
    English,
    Chinese
}
