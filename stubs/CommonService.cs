// Stand-in for the maker's Torvoza.Core framework (not available here): puts a web service proxy's
// .asmx under the configured service address (e.g. "http://host:port/app/"); with no configured
// address the proxy keeps its own default Url.
namespace Torvoza.Core
{
    public static class CommonService
    {
        public static string GetServerUrl(string defaultUrl, string serviceUrl)
        {
            if (string.IsNullOrEmpty(serviceUrl)) return defaultUrl;
            return serviceUrl.TrimEnd('/') + "/" + defaultUrl.Substring(defaultUrl.LastIndexOf('/') + 1);
        }
    }
}
