/*
 * Finds the local profile folders of a chosen browser and lets the user pick one from a modal
 * window built in code. The browser name selects a user-data directory. Firefox subfolders are
 * listed as they are, while Chrome and Edge folders are kept only if their Preferences JSON names
 * a profile or a signed-in account. The resulting (display name, folder name) pairs are sorted,
 * shown in a searchable list box, and the chosen folder name is written back into the caller's
 * TextBox.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;

namespace ObsaVan.ViewModels
{
    public partial class NoLoginViewModel
    {
        /// <summary>
        /// On success, profileInput receives the profile folder name, not the display name. Any
        /// exception in discovery or window setup ends in a single error message box.
        /// </summary>
        private void ListBrowserProfiles(string browser, TextBox profileInput)
        {
            try
            {
                var profiles = new List<KeyValuePair<string, string>>();
                // An unrecognised browser string leaves this empty, and Directory.Exists("") is
                // false, so control falls through to the "not found" message.
                string userDataDir = "";

                if (browser == "Google Chrome")
                {
                    userDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data");
                }
                else if (browser == "Mozilla Firefox")
                {
                    userDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox", "Profiles");
                }
                else if (browser == "Microsoft Edge")
                {
                    userDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "User Data");
                }

                if (Directory.Exists(userDataDir))
                {
                    if (browser == "Mozilla Firefox")
                    {
                        // Firefox profiles are listed as raw folder names, with no Preferences
                        // check, so the shown text and the returned value are the same string.
                        foreach (var dir in Directory.GetDirectories(userDataDir))
                        {
                            string folderName = Path.GetFileName(dir);
                            profiles.Add(new KeyValuePair<string, string>(folderName, folderName));
                        }
                    }
                    else // Chrome and Edge
                    {
                        // Check Default Profile
                        var defaultPrefs = Path.Combine(userDataDir, "Default", "Preferences");
                        // "Default" is checked here on its own and skipped in the loop below, so
                        // it is added at most once.
                        if (File.Exists(defaultPrefs))
                        {
                            try 
                            {
                                // A missing key on the parsed JSON object yields null rather than
                                // throwing, so the null checks below decide membership. A
                                // malformed file throws and is swallowed, and the profile is
                                // simply left out.
                                dynamic data = JsonConvert.DeserializeObject(File.ReadAllText(defaultPrefs));
                                // A profile counts if it has a profile name or a signed-in account name
                                bool hasProfileName = data != null && data.profile != null && data.profile.name != null;
                                // account_info is read as an array. Only its first entry's
                                // full_name is checked, and an empty array means no account name.
                                bool hasAccountName = data != null && data.account_info != null && data.account_info.Count > 0 && data.account_info[0].full_name != null;
                                // Either flag is enough. For example, a folder with no
                                // profile.name but with account_info[0].full_name set is still
                                // listed.
                                if (hasProfileName | hasAccountName)
                                {
                                    string displayName = ManageRoationResidentalProxyViewModel.GetProfileDisplayName(data, "Default");
                                    profiles.Add(new KeyValuePair<string, string>(displayName, "Default"));
                                }
                            }
                            catch { }
                        }

                        // Check Numbered Profiles
                        foreach (var dir in Directory.GetDirectories(userDataDir))
                        {
                            string folderName = Path.GetFileName(dir);
                            // These Chrome and Edge subfolders are not user profiles. Default is
                            // skipped because it was handled above.
                            if (folderName == "System Profile" || folderName == "Crash Reports" || folderName == "GrShaderCache" || folderName == "Default") continue;

                            var prefs = Path.Combine(dir, "Preferences");
                            if (File.Exists(prefs))
                            {
                                try
                                {
                                    // The same rules as for Default apply, but the folder name is
                                    // passed as the fallback argument and is stored as the value.
                                    dynamic data = JsonConvert.DeserializeObject(File.ReadAllText(prefs));
                                    bool hasProfileName = data != null && data.profile != null && data.profile.name != null;
                                    bool hasAccountName = data != null && data.account_info != null && data.account_info.Count > 0 && data.account_info[0].full_name != null;
                                    if (hasProfileName | hasAccountName)
                                    {
                                        string displayName = ManageRoationResidentalProxyViewModel.GetProfileDisplayName(data, folderName);
                                        profiles.Add(new KeyValuePair<string, string>(displayName, folderName));
                                    }
                                }
                                catch (Exception) { }
                            }
                        }
                    }

                    // Sort alphabetically by display name
                    profiles = profiles.OrderBy(p => p.Key).ToList();

                    // This window is rebuilt on each call and holds no state beyond the local
                    // profiles list captured by the handlers below.
                    Window profilesWin = new Window
                    {
                        Title = browser + " Profiles",
                        Width = 450,
                        Height = 480,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen
                    };

                    var sp = new StackPanel { Margin = new Thickness(10) };
                    sp.Children.Add(new TextBlock { Text = "Chọn một Profile:", FontWeight = FontWeights.Bold, Margin = new Thickness(0,0,0,10) });
                    
                    var txtSearch = new TextBox { Margin = new Thickness(0,0,0,10), Padding = new Thickness(5), Text = "Tìm kiếm profile..." };
                    // The search box starts with placeholder text that is cleared on focus. It is
                    // restored on blur only if the box is empty.
                    txtSearch.GotFocus += (s, e) => { if (txtSearch.Text == "Tìm kiếm profile...") txtSearch.Text = ""; };
                    txtSearch.LostFocus += (s, e) => { if (string.IsNullOrEmpty(txtSearch.Text)) txtSearch.Text = "Tìm kiếm profile..."; };
                    sp.Children.Add(txtSearch);
                    
                    var profileListbox = new ListBox { Height = 300 };
                    sp.Children.Add(profileListbox);
                    
                    // The list is filled once up front. This is needed because setting the
                    // placeholder at construction does not run the TextChanged handler, which is
                    // attached later.
                    foreach (var kv in profiles)
                    {
                        profileListbox.Items.Add(new ListBoxItem { Content = kv.Key, Tag = kv.Value });
                    }
                    
                    txtSearch.TextChanged += (s, e) => {
                        string searchTerm = txtSearch.Text;
                        // Typing the exact placeholder text, or restoring it on blur, leaves the
                        // current list untouched.
                        if (searchTerm == "Tìm kiếm profile...") return;
                        
                        profileListbox.Items.Clear();
                        // Matching is a case-insensitive substring test on the display name. For
                        // example, "work" matches "Work Profile". Blank or whitespace-only input
                        // restores the full sorted list.
                        var filtered = string.IsNullOrWhiteSpace(searchTerm) 
                            ? profiles 
                            : profiles.Where(p => p.Key.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

                        foreach (var kv in filtered)
                        {
                            profileListbox.Items.Add(new ListBoxItem { Content = kv.Key, Tag = kv.Value });
                        }
                    };

                    var btnSelect = new Button { Content = "Chọn Profile", Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 5, 0, 0) };
                    // Clicking with nothing selected does nothing, and the window stays open.
                    btnSelect.Click += (s, e) => {
                        if (profileListbox.SelectedItem != null)
                        {
                            var selectedItem = profileListbox.SelectedItem as ListBoxItem;
                            // Tag holds the folder name from the pair's value, so "Default" or a
                            // numbered folder name is returned, never the display name.
                            profileInput.Text = selectedItem.Tag.ToString();
                            profilesWin.Close();
                        }
                    };
                    sp.Children.Add(btnSelect);
                    
                    profilesWin.Content = sp;
                    // ShowDialog blocks until the window closes. Closing it without pressing the
                    // button leaves profileInput unchanged.
                    profilesWin.ShowDialog();
                }
                else
                {
                    // This is reached when the path for the browser does not exist, including when
                    // the browser name is unrecognised.
                    MessageBox.Show("Không tìm thấy " + browser + " thư mục hồ sơ. Kiểm tra xem trình duyệt đã được cài đặt chưa.");
                }
            }
            catch (Exception ex)
            {
                // This catches failures outside the per-file try blocks, such as an unreadable
                // user-data directory.
                MessageBox.Show("Lỗi khi liệt kê hồ sơ: " + ex.Message);
            }
        }
    }
}
