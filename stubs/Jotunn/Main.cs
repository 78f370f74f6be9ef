// Stand-in for Jotunn: the Jotunn plug-in's identity
namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}
