namespace ZalveLix
{
    /// <summary>
    /// Which promotion UpsellWindow shows.
    /// </summary>
    public enum UpsellType
    {
        Skins,
        DisableAd,
        ExportMP3,
        BgMusic,
        Visuals,
        Moodscapes
    }
}
