using System.IO;
using Newtonsoft.Json;

namespace ObsaVan.Models
{
    /// <summary>
    /// The domains listed in domains.json beside the program; the first is the default until the
    /// user signs in on another.
    /// </summary>
    public static class DomainManager
    {
        public static IReadOnlyList<DomainProfile> Domains { get; } =
            JsonConvert.DeserializeObject<List<DomainProfile>>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "domains.json")));

        private static DomainProfile _chosenDomain;

        public static DomainProfile GetDefaultDomain() => _chosenDomain ?? Domains[0];

        public static void SetDefaultDomain(DomainProfile domain) => _chosenDomain = domain;
    }
}
