namespace ObsaVan.Models
{
    /// <summary>
    /// A view model whose app and browser mappings the mappings popup shows.
    /// </summary>
    public interface IProxyViewModel
    {
    }
}
