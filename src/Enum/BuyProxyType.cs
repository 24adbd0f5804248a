namespace ObsaVan.Enum
{
    /// <summary>
    /// The product a buy screen sells.
    /// </summary>
    public enum BuyProxyType
    {
        DatacenterProxyXoay,
        USA
    }
}
