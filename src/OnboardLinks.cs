namespace DeviceBattery;
static class OnboardLinks {
    /// <summary>
    /// Both names give the same link.
    /// </summary>
    public static string Devices => SiteLinks.Devices;
}
