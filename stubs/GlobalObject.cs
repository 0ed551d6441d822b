// Stand-in for the maker's Torvoza.Common framework (not available here): the program's global
// objects. ServiceUrl is the configured address of the services; the host program sets it.
namespace Torvoza.Common
{
    public static class GlobalObject
    {
        public static string ServiceUrl;
    }
}
