namespace BLEProxyServer
{
    /// <summary>
    /// Manikin types this program supports, as the first byte of an advertisement's manufacturer
    /// data gives them.
    /// </summary>
    public enum ManikinTypesSK
    {
        PCS = 1,
        CRS = 2,
    }
}
