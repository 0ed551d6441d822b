// Stand-in for the host program's plug-in manager (not available here). The POS program hands in
// the objects that implement the library's plug-in interfaces; this stand-in loads none, so
// GetPluginFunction answers null for every interface name and each caller runs its built-in path.
namespace PluginManager
{
    public class PluginManager
    {
        public object GetPluginFunction(string name)
        {
            return null;
        }
    }
}
