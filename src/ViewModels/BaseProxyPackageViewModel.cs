/*
 * Holds the bindable state of a proxy package form: country and city collections, price, plan code
 * and the chosen country name, each raising PropertyChanged when set. Setting a country name also
 * sets IsCountrySelected. LoadCitiesByCountryAsync then looks that name up in AvailableCountries
 * and refills AvailableCities from the country's city options. City lists are changed in place, so
 * views bound to the collection see the new items without a property-change event.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ObsaVan.Models.RoationResidentalModels;

namespace ObsaVan.ViewModels
{
    public class BaseProxyPackageViewModel : INotifyPropertyChanged
    {
        private ObservableCollection<Country> _availableCountries = new ObservableCollection<Country>();
        public ObservableCollection<Country> AvailableCountries
        {
            get => _availableCountries;
            set
            {
                _availableCountries = value;
                OnPropertyChanged("AvailableCountries");
            }
        }

        private ObservableCollection<string> _countryList = new ObservableCollection<string>();
        public ObservableCollection<string> CountryList
        {
            get => _countryList;
            set
            {
                _countryList = value;
                OnPropertyChanged("CountryList");
            }
        }

        private ObservableCollection<City> _availableCities = new ObservableCollection<City>();
        public ObservableCollection<City> AvailableCities
        {
            get => _availableCities;
            set
            {
                _availableCities = value;
                OnPropertyChanged("AvailableCities");
            }
        }

        private string _price;
        public string Price
        {
            get => _price;
            set
            {
                _price = value;
                OnPropertyChanged("Price");
            }
        }

        private string _planCode;
        public string PlanCode
        {
            get => _planCode;
            set
            {
                _planCode = value;
                OnPropertyChanged("PlanCode");
            }
        }

        private string _selectedCountry;
        public string SelectedCountry
        {
            get => _selectedCountry;
            set
            {
                // The equality check stops a repeated assignment from raising events again.
                // IsCountrySelected is derived here: null or "" makes it false, and any other name
                // makes it true.
                if (_selectedCountry != value)
                {
                    _selectedCountry = value;
                    OnPropertyChanged("SelectedCountry");
                    IsCountrySelected = !string.IsNullOrEmpty(_selectedCountry);
                }
            }
        }

        private bool _isCountrySelected;
        public bool IsCountrySelected
        {
            get => _isCountrySelected;
            set
            {
                _isCountrySelected = value;
                OnPropertyChanged("IsCountrySelected");
            }
        }

        /// <summary>
        /// Has no awaited step, so it finishes synchronously before returning its task. Every path
        /// that finds no usable cities clears AvailableCities, so the previous country's list never
        /// stays.
        /// </summary>
        public async Task LoadCitiesByCountryAsync(string selectedCountry)
        {
            if (string.IsNullOrEmpty(selectedCountry))
            {
                AvailableCities.Clear();
                return;
            }

            try
            {
                // Matches on the exact Name string. With duplicate names the first country wins,
                // and no match falls through to clearing the list.
                var selectedCountryObj = AvailableCountries.FirstOrDefault(c => c.Name == selectedCountry);

                if (selectedCountryObj != null)
                {
                    // The null-conditional chain yields null when Cities or Options is missing,
                    // and null > 0 is false, so those cases take the else branch just like an
                    // empty list.
                    if (selectedCountryObj.Cities?.Options?.Count > 0)
                    {
                        AvailableCities.Clear();
                        foreach (var city in selectedCountryObj.Cities.Options)
                        {
                            // Builds new City objects from Code and Name only, so the collection
                            // does not hold the country's own option objects.
                            AvailableCities.Add(new City
                            {
                                Code = city.Code,
                                Name = city.Name
                            });
                        }
                    }
                    else
                    {
                        AvailableCities.Clear();
                    }
                }
                else
                {
                    AvailableCities.Clear();
                }
            }
            catch (System.Exception ex)
            {
                // A failure during lookup or copying is shown in a message box instead of reaching
                // the caller.
                MessageBox.Show($"Lỗi khi tải danh sách thành phố: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
