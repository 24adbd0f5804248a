using System.ComponentModel;

namespace ObsaVan.Models
{
    /// <summary>
    /// A proxy row of any screen, as the shared dialogs read it.
    /// </summary>
    public interface IProxy : INotifyPropertyChanged
    {
        string Ip { get; set; }
        string ResourceId { get; set; }
        string ForwardPort { get; set; }
        string RealIp { get; set; }
        string Ping { get; set; }
    }
}
