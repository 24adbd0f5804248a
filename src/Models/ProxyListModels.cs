using System.Collections.Generic;

namespace ObsaVan.Models
{
    /// <summary>
    /// The reply of GET /proxy/{type}/running and /expiring: {"data":{"proxies":[…],"meta":{…}}}.
    /// </summary>
    public class ProxyResponse<T>
    {
        public T Data { get; set; }
    }

    /// <summary>
    /// One page of a product's proxy list. The six product lists share it, so the list screen
    /// reads any of them into the same (Proxies, Meta) pair.
    /// </summary>
    public class ProxyListData
    {
        public List<Proxy> Proxies { get; set; }
        public ProxyListMeta Meta { get; set; }
    }

    public class ProxyListMeta
    {
        public int Total { get; set; }
    }

    public class DatacenterIPv4Proxies : ProxyListData { }

    public class DatacenterIPv6Proxies : ProxyListData { }

    public class DanCuVietNamProxies : ProxyListData { }

    public class DanCuIpTinhProxies : ProxyListData { }

    public class RotatingProxies : ProxyListData { }

    public class BackConnectResidentialProxies : ProxyListData { }
}
