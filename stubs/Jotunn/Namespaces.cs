// Stand-in for Jotunn: namespaces the plug-in imports but takes nothing from
namespace Jotunn.Configs
{
    internal static class ConfigsNamespace { }
}

namespace Jotunn.Consts
{
    internal static class ConstsNamespace { }
}

namespace Jotunn.Extensions
{
    internal static class ExtensionsNamespace { }
}

namespace Jotunn.GUI
{
    internal static class GUINamespace { }
}
