using System.Collections.Generic;

namespace ObsaVan.Models
{
    /// <summary>
    /// The forward configurations of the proxies the account still holds, keyed by UId; the list
    /// screen drops the keys of proxies no longer listed.
    /// </summary>
    public static class ProxyConfigManager
    {
        public static Dictionary<string, ProxyForwardConfig> ProxyConfigs { get; } = new();
    }
}
