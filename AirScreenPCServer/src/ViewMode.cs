namespace AirScreenPCServer
{
    /// <summary>
    /// How many client tiles the main window lays out.
    /// </summary>
    public enum ViewMode
    {
        Four,
        Eight,
        Unlimited
    }
}
