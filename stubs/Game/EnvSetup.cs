// Stand-in for the game's EnvSetup, one kind of weather (only the members the plugins use).
public partial class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public bool m_isFreezing;
    public bool m_isFreezingAtNight;
    public bool m_isCold;
    public bool m_isColdAtNight;
}
