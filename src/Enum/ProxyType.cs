namespace ObsaVan.Enum
{
    /// <summary>
    /// The product whose proxies a screen manages; AllProxy stands for every product at once.
    /// </summary>
    public enum ProxyType
    {
        DatacenterIPv4,
        DatacenterIPv6,
        DatacenterVietNam,
        DatacenterDanCuTinh,
        DatacenterProxyXoay,
        USA,
        AllProxy
    }
}
