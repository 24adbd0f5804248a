using System.IO;
using Newtonsoft.Json;

namespace ObsaVan.Models
{
    /// <summary>
    /// The domains listed in domains.json beside the program; the first is the default.
    /// </summary>
    public static class DomainManager
    {
        public static IReadOnlyList<DomainProfile> Domains { get; } =
            JsonConvert.DeserializeObject<List<DomainProfile>>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "domains.json")));

        public static DomainProfile GetDefaultDomain() => Domains[0];
    }
}
