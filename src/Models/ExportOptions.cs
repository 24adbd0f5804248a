namespace ObsaVan.Models
{
    /// <summary>
    /// What the export popup asks for: which of the selected proxies to write and in which line shape.
    /// </summary>
    public class ExportOptions
    {
        public ExportFilterOption FilterOption { get; set; }
        public ExportFormatOption FormatOption { get; set; }
        // Used by PingFrom: proxies whose ping is at most this many milliseconds.
        public int PingThreshold { get; set; }
    }

    public enum ExportFilterOption
    {
        AllSelected,
        OnlyHttp,
        OnlySocks5,
        LiveProxy,
        DiedProxy,
        PingFrom
    }

    public enum ExportFormatOption
    {
        IpPortUserPass,
        IpPortUserPassProtocol,
        ProtocolIpPortUserPass,
        UserPassAtIpPort,
        ProtocolUserPassAtIpPort,
        UserPassAtIpPortProtocol
    }
}
