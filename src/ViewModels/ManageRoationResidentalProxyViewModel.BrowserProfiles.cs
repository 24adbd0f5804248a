/*
 * Lets the user pick a browser profile from a modal list and writes the chosen profile's directory
 * name into a given text box. ListBrowserProfiles finds the per-user data folder for Chrome,
 * Firefox or Edge and collects pairs of display text and directory name. It then builds a WPF
 * window in code with a filter box, a list and a select button. For Firefox every subfolder
 * becomes an entry, while for Chrome and Edge a folder counts only if its Preferences JSON names a
 * profile or an account. Errors anywhere are reported in a message box rather than thrown.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ObsaVan.Models;
using Newtonsoft.Json;

namespace ObsaVan.ViewModels
{
    public partial class ManageRoationResidentalProxyViewModel : INotifyPropertyChanged, IProxyViewModel
    {
        #region Browser Profile Methods

        /// <summary>
        /// Blocks until the selection window closes, because the window is shown with ShowDialog;
        /// profileInput changes only if the user presses the select button with an item selected.
        /// </summary>
        private void ListBrowserProfiles(string browser, TextBox profileInput)
        {
            try
            {
                // List to store profile information (display name and profile directory)
                var profiles = new List<KeyValuePair<string, string>>();
                // Stays empty for any browser string other than the three matched cases, and
                // Directory.Exists returns false for an empty path, so such a call ends at the
                // not-found message.
                string userDataPath = "";

                // Determine browser profile path based on browser selection
                switch (browser)
                {
                    case "Google Chrome":
                        userDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "Google", "Chrome", "User Data");
                        break;
                    case "Mozilla Firefox":
                        userDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "Mozilla", "Firefox", "Profiles");
                        break;
                    case "Microsoft Edge":
                        userDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "Microsoft", "Edge", "User Data");
                        break;
                }

                if (!Directory.Exists(userDataPath))
                {
                    MessageBox.Show($"Không tìm thấy {browser} thư mục hồ sơ. Kiểm tra xem trình duyệt đã được cài đặt chưa.");
                    return;
                }

                // Handle Firefox profiles differently
                if (browser == "Mozilla Firefox")
                {
                    // Each subfolder name is used unchanged as both the shown text and the value
                    // written back into profileInput.
                    foreach (var dir in Directory.GetDirectories(userDataPath))
                    {
                        string profileId = Path.GetFileName(dir);
                        profiles.Add(new KeyValuePair<string, string>(profileId, profileId));
                    }
                }
                else
                {
                    // Handle Chrome and Edge profiles

                    // Special case for Default profile
                    string defaultPrefsPath = Path.Combine(userDataPath, "Default", "Preferences");
                    // The Default folder is read here and skipped in the loop below, so it is
                    // added at most once; its place in the list comes from the later sort, not
                    // from this order.
                    if (File.Exists(defaultPrefsPath))
                    {
                        try
                        {
                            string prefsContent = File.ReadAllText(defaultPrefsPath);
                            // The parsed object is inspected dynamically, so a missing property
                            // reads as null; a file that is not valid JSON or has an unexpected
                            // shape throws, and the catch leaves that profile out.
                            dynamic preferences = JsonConvert.DeserializeObject(prefsContent);

                            // Add the profile when it has a profile name or a signed-in account name
                            bool hasProfileName = preferences != null &&
                                preferences.profile != null &&
                                preferences.profile.name != null;
                            bool hasAccountName = preferences != null &&
                                preferences.account_info != null &&
                                preferences.account_info.Count > 0 &&
                                preferences.account_info[0] != null &&
                                preferences.account_info[0].full_name != null;

                            // A profile is listed when either flag is true, so a folder whose
                            // Preferences has neither profile.name nor a first account_info entry
                            // with full_name is not offered.
                            if (hasProfileName | hasAccountName)
                            {
                                // The directory name is passed as the second argument and stays
                                // the item's value; only the returned string is shown to the user.
                                string displayName = GetProfileDisplayName(preferences, "Default");
                                profiles.Add(new KeyValuePair<string, string>(displayName, "Default"));
                            }
                        }
                        catch { /* Skip if cannot read display name */ }
                    }

                    // Check all other profile directories
                    foreach (var dir in Directory.GetDirectories(userDataPath))
                    {
                        // The folder's name, not its full path, becomes the stored value, for
                        // example "Profile 1" rather than the whole User Data path.
                        string dirName = Path.GetFileName(dir);

                        // Skip system and special directories
                        if (dirName == "System Profile" || dirName == "Crash Reports" ||
                            dirName == "GrShaderCache" || dirName == "Default")
                            continue;

                        string prefsPath = Path.Combine(dir, "Preferences");
                        // Folders without a Preferences file, such as cache folders not in the
                        // skip list above, are ignored silently.
                        if (File.Exists(prefsPath))
                        {
                            try
                            {
                                string prefsContent = File.ReadAllText(prefsPath);
                                dynamic preferences = JsonConvert.DeserializeObject(prefsContent);

                                bool hasProfileName = preferences != null &&
                                    preferences.profile != null &&
                                    preferences.profile.name != null;
                                bool hasAccountName = preferences != null &&
                                    preferences.account_info != null &&
                                    preferences.account_info.Count > 0 &&
                                    preferences.account_info[0] != null &&
                                    preferences.account_info[0].full_name != null;

                                // Same rule as for Default: either name field being present is
                                // enough to list the folder.
                                if (hasProfileName | hasAccountName)
                                {
                                    // Get display name from profile preferences
                                    string displayName = GetProfileDisplayName(preferences, dirName);

                                    profiles.Add(new KeyValuePair<string, string>(displayName, dirName));
                                }
                            }
                            catch (Exception) { /* Skip profile if cannot read preferences */ }
                        }
                    }
                }

                // Sort profiles alphabetically by display name
                profiles = profiles.OrderBy(p => p.Key).ToList();

                // Create and configure window for profile selection
                Window profilesWindow = new Window
                {
                    Title = $"{browser} Profiles",
                    Width = 450,
                    Height = 480,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };

                // Create main container
                StackPanel mainPanel = new StackPanel { Margin = new Thickness(10) };

                // Add instruction text
                mainPanel.Children.Add(new TextBlock
                {
                    Text = "Chọn một Profile:",
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 0, 10)
                });

                // Add search box to filter profiles
                TextBox searchBox = new TextBox
                {
                    Margin = new Thickness(0, 0, 0, 10),
                    Padding = new Thickness(5),
                    Text = "Tìm kiếm profile..."
                };

                // Clear placeholder text when box is focused
                searchBox.GotFocus += (s, e) => {
                    // Setting Text to an empty string raises TextChanged, which refills the list
                    // with every profile because the term is empty.
                    if (searchBox.Text == "Tìm kiếm profile...") searchBox.Text = "";
                };

                // Restore placeholder text when focus is lost and box is empty
                searchBox.LostFocus += (s, e) => {
                    // Restoring the placeholder raises TextChanged, which returns early on that
                    // exact value, so the current list is left as it is.
                    if (string.IsNullOrEmpty(searchBox.Text)) searchBox.Text = "Tìm kiếm profile...";
                };

                mainPanel.Children.Add(searchBox);

                // Create listbox for profile selection
                ListBox profileListBox = new ListBox { Height = 300 };
                mainPanel.Children.Add(profileListBox);

                // Add all profiles to the listbox
                foreach (var profile in profiles)
                {
                    // Profiles were sorted by display text with the default string comparison
                    // before this point, so the list opens in that order; Content is what is shown
                    // and Tag holds the directory name.
                    ListBoxItem item = new ListBoxItem
                    {
                        Content = profile.Key,
                        Tag = profile.Value
                    };
                    profileListBox.Items.Add(item);
                }

                // Set up search text changed event to filter profiles
                searchBox.TextChanged += (s, e) => {
                    string searchTerm = searchBox.Text;
                    // Without this check the restored placeholder would be used as a filter term
                    // and would empty the list.
                    if (searchTerm == "Tìm kiếm profile...") return;

                    // The list is rebuilt from the captured profiles list on every text change
                    // rather than filtered in place, so any selection is lost while typing.
                    profileListBox.Items.Clear();
                    var filteredProfiles = profiles;

                    // Filter profiles if search term is provided
                    if (!string.IsNullOrWhiteSpace(searchTerm))
                    {
                        // Case-insensitive substring match on the display text: typing "work"
                        // keeps "Work Account" and "Network" but drops "Personal". An empty or
                        // whitespace-only box shows every profile.
                        filteredProfiles = profiles.Where(p =>
                            p.Key.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0)
                            .ToList();
                    }

                    // Update the listbox with filtered profiles
                    foreach (var profile in filteredProfiles)
                    {
                        ListBoxItem item = new ListBoxItem
                        {
                            Content = profile.Key,
                            Tag = profile.Value
                        };
                        profileListBox.Items.Add(item);
                    }
                };

                // Add button to select profile
                Button selectButton = new Button
                {
                    Content = "Chọn Profile",
                    Padding = new Thickness(10, 5, 10, 5),
                    Margin = new Thickness(0, 5, 0, 0)
                };

                // Handle profile selection button click
                selectButton.Click += (s, e) => {
                    // Pressing the button with nothing selected does nothing and leaves the window
                    // open.
                    if (profileListBox.SelectedItem != null)
                    {
                        // Every item put in the list is a ListBoxItem whose Tag was set from the
                        // profile's directory name, and the cast and Tag read rely on that.
                        ListBoxItem selectedItem = profileListBox.SelectedItem as ListBoxItem;
                        // Set profile input with the actual profile identifier
                        profileInput.Text = selectedItem.Tag.ToString();
                        profilesWindow.Close();
                    }
                };

                mainPanel.Children.Add(selectButton);
                profilesWindow.Content = mainPanel;
                // Content must be assigned before ShowDialog; the call returns once the select
                // button closes the window or the user closes it, and in the latter case
                // profileInput keeps its previous text.
                profilesWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                // Any unexpected failure, for example an I/O error while listing folders, ends the
                // method with this message instead of propagating to the caller.
                MessageBox.Show("Lỗi khi liệt kê hồ sơ: " + ex.Message);
            }
        }
        #endregion Browser Profile Methods
    }
}
