namespace ObsaVan.Models.RoationResidentalModels
{
    // The rotating residential country and city, under the names the package screens use; they are
    // the nested types of ManageRoationResidentalProxyModel that the plans reply fills.
    public class Country : ManageRoationResidentalProxyModel.CountryInfo
    {
    }

    public class City : ManageRoationResidentalProxyModel.CityOption
    {
    }
}
