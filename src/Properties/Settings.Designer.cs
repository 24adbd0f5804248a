namespace ObsaVan.Properties
{
    /// <summary>
    /// The user settings of Settings.settings.
    /// </summary>
    internal sealed partial class Settings : System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default => defaultInstance;

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string GAClientId
        {
            get => (string)this[nameof(GAClientId)];
            set => this[nameof(GAClientId)] = value;
        }
    }
}
