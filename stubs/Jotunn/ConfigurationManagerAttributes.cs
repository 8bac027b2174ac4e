// Stand-in for the ConfigurationManagerAttributes tag that Jotunn reads from config descriptions (plain data).
public partial class ConfigurationManagerAttributes
{
    public bool IsAdminOnly;
}
