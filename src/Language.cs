using System.Globalization;

public static class Language {
    // language of the device, e.g. "ko" for ko-KR
    public static string ServerName {
        get { return CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLower(); }
    }
    // region of the device, e.g. "kr" for ko-KR ("" when the culture names none)
    public static string Country {
        get {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // RegionInfo throws on a neutral culture such as "ko" and on the invariant culture,
            // whose name is empty.
            return culture.IsNeutralCulture || culture.Name == "" ? "" : new RegionInfo(culture.Name).TwoLetterISORegionName.ToLower();
        }
    }
}
