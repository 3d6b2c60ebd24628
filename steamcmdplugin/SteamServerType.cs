namespace steamcmdplugin
{
    /// <summary>
    /// The server type of an A2S_INFO reply; the lower-case first letter of the name is the byte
    /// sent, and 'd' reads back as Dedicated.
    /// </summary>
    public enum SteamServerType
    {
        Dedicated,
        NonDedicated
    }
}
