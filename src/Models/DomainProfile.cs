namespace ObsaVan.Models
{
    /// <summary>
    /// One vendor domain: the API the program talks to and the links it shows.
    /// </summary>
    public class DomainProfile
    {
        public string Name { get; set; }
        public string ApiBaseUrl { get; set; }
        public string WebSite { get; set; }
        public string Contact { get; set; }
    }
}
