// Stand-in for Jotunn's plugin class: only its GUID, which dependent plugins name.
namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}
