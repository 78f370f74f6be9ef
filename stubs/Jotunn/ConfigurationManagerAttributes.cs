// Stand-in for Jotunn: the configuration-manager tags Jotunn ships (global namespace)
public sealed class ConfigurationManagerAttributes
{
    public bool IsAdminOnly { get; set; }
}
