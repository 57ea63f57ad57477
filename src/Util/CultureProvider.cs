using System.Globalization;

namespace Google.Play.Games.Service.Util;

/// <summary>The language and region of the user.</summary>
public interface ICultureProvider
{
    /// <summary>The ISO 639-1 language code; null when unknown.</summary>
    string? GetLanguage();

    /// <summary>The ISO 3166 region code; null when unknown.</summary>
    string? GetRegion();
}

/// <summary>The language and region of the current culture.</summary>
public sealed class CultureProvider : ICultureProvider
{
    public string? GetLanguage()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        return culture.Name == "" ? null : culture.TwoLetterISOLanguageName;
    }

    public string? GetRegion()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        return culture.Name == "" || culture.IsNeutralCulture
            ? null
            : new RegionInfo(culture.Name).TwoLetterISORegionName;
    }
}
