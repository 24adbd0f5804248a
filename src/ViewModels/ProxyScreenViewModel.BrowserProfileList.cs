/*
 * Finds the local profile folders of Chrome, Edge or Firefox, shows them in a modal picker window
 * built in code, and writes the chosen folder name into a text box passed in by the caller. For
 * Chrome and Edge, it reads each profile's Preferences JSON to build a display name. Firefox
 * profiles are listed by folder name only. The collected pairs of display name and folder name
 * feed both the first list and the live search filter, and the select button copies the folder
 * name back out before closing the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using Newtonsoft.Json;
using System.IO;
using ObsaVan.Models;

namespace ObsaVan.ViewModels
{
    public partial class ProxyScreenViewModel : BaseChangeIpProxy, INotifyPropertyChanged, IProxyViewModel
    {
        /// <summary>
        /// Must run on the UI thread, since it creates a window and blocks in ShowDialog until the
        /// picker closes; profileInput changes only if the user selects an item and presses the
        /// button.
        /// </summary>
        private void ListBrowserProfiles(string browser, System.Windows.Controls.TextBox profileInput)
        {
            try
            {
                // Each pair holds the text shown to the user as Key and the profile folder name as
                // Value; only Value is ever written to profileInput.
                var profiles = new List<KeyValuePair<string, string>>();
                // Stays empty for any browser string other than the three matched below, so
                // Directory.Exists returns false and the not-found message is shown instead of a
                // picker.
                string basePath = "";

                if (browser == "Google Chrome")
                {
                    basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\User Data");
                }
                else if (browser == "Mozilla Firefox")
                {
                    basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Mozilla\Firefox\Profiles");
                }
                else if (browser == "Microsoft Edge")
                {
                    basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Edge\User Data");
                }

                if (Directory.Exists(basePath))
                {
                    if (browser == "Mozilla Firefox")
                    {
                        // Firefox profiles are directly in the base path folder (list of profile names)
                        string[] dirs = Directory.GetDirectories(basePath);
                        foreach (var dir in dirs)
                        {
                            string profName = Path.GetFileName(dir);
                            // Firefox folders are not inspected, so the folder name serves as both
                            // the shown text and the returned value.
                            profiles.Add(new KeyValuePair<string, string>(profName, profName));
                        }
                    }
                    else
                    {
                        // Check root-level Default profile first
                        string rootDefPath = Path.Combine(basePath, "Default", "Preferences");
                        // A missing Default profile is simply left out; the empty catch below also
                        // swallows read and JSON parse errors, so one broken file cannot stop the
                        // listing.
                        if (File.Exists(rootDefPath))
                        {
                            try
                            {
                                dynamic pref = JsonConvert.DeserializeObject(File.ReadAllText(rootDefPath));
                                // Each && step checks the previous level for null before reading
                                // deeper, so a Preferences file lacking profile or account_info
                                // gives false rather than throwing.
                                bool hasDefName = pref != null && pref.profile != null && pref.profile.name != null;
                                bool hasDefAccount = pref != null && pref.account_info != null && pref.account_info.Count > 0 && pref.account_info[0] != null && pref.account_info[0].full_name != null;

                                // A profile is listed only if its Preferences holds a profile name
                                // or a first account entry with a full name; folders with neither
                                // are omitted.
                                if (hasDefName || hasDefAccount)
                                {
                                    // The parsed preferences and the folder name go in, and the
                                    // returned text becomes the Key while "Default" stays the
                                    // Value handed back to the caller.
                                    string displayNameDef = ManageRoationResidentalProxyViewModel.GetProfileDisplayName(pref, "Default");
                                    profiles.Add(new KeyValuePair<string, string>(displayNameDef, "Default"));
                                }
                            }
                            catch { }
                        }

                        // Chromium based (Chrome, Edge) has subfolders Default or Profile 1, Profile 2...
                        string[] directories = Directory.GetDirectories(basePath);
                        foreach (var dir in directories)
                        {
                            string dirName = Path.GetFileName(dir);
                            // These four names are skipped outright; any other subfolder is
                            // dropped later only if it has no Preferences file, fails to parse or
                            // fails the name checks.
                            if (dirName == "System Profile" || dirName == "Crash Reports" || dirName == "GrShaderCache" || dirName == "Default") continue; // Skip root Default since it was handled above

                            string prefsPath = Path.Combine(dir, "Preferences");
                            if (File.Exists(prefsPath))
                            {
                                try
                                {
                                    dynamic pref = JsonConvert.DeserializeObject(File.ReadAllText(prefsPath));
                                    bool hasName = pref != null && pref.profile != null && pref.profile.name != null;
                                    bool hasAccount = pref != null && pref.account_info != null && pref.account_info.Count > 0 && pref.account_info[0] != null && pref.account_info[0].full_name != null;

                                    if (hasName || hasAccount)
                                    {
                                        // Same rule as the Default case: dirName, for example
                                        // Profile 2, is what gets returned, not the display text.
                                        string displayName = ManageRoationResidentalProxyViewModel.GetProfileDisplayName(pref, dirName);
                                        profiles.Add(new KeyValuePair<string, string>(displayName, dirName));
                                    }
                                }
                                catch (Exception) { }
                            }
                        }
                    }

                    // Sort by display name
                    profiles = profiles.OrderBy(p => p.Key).ToList();

                    // The window is a vertical stack built in code: a heading, a search box, a
                    // list of fixed height and a select button.
                    Window profilesWindow = new Window
                    {
                        Title = browser + " Profiles",
                        Width = 450,
                        Height = 480,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen
                    };

                    System.Windows.Controls.StackPanel stackPanel = new System.Windows.Controls.StackPanel { Margin = new Thickness(10) };
                    stackPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Chọn một Profile:", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 10) });

                    System.Windows.Controls.TextBox searchBox = new System.Windows.Controls.TextBox
                    {
                        Margin = new Thickness(0, 0, 0, 10),
                        Padding = new Thickness(5),
                        Text = "Tìm kiếm profile..."
                    };
                    // The placeholder is plain text, so the focus handlers clear it on entry and
                    // put it back when the box is left empty; the TextChanged handler compares
                    // against the same literal.
                    searchBox.GotFocus += (s, e) =>
                    {
                        if (searchBox.Text == "Tìm kiếm profile...")
                        {
                            searchBox.Text = "";
                        }
                    };
                    searchBox.LostFocus += (s, e) =>
                    {
                        if (string.IsNullOrEmpty(searchBox.Text))
                        {
                            searchBox.Text = "Tìm kiếm profile...";
                        }
                    };
                    stackPanel.Children.Add(searchBox);

                    System.Windows.Controls.ListBox profileListBox = new System.Windows.Controls.ListBox { Height = 300 };
                    stackPanel.Children.Add(profileListBox);

                    // Items follow the order sorted by Key; each ListBoxItem keeps the folder name
                    // in Tag, so profiles with equal display names still stay separate and return
                    // distinct folders.
                    foreach (var kv in profiles)
                    {
                        var item = new System.Windows.Controls.ListBoxItem
                        {
                            Content = kv.Key,
                            Tag = kv.Value
                        };
                        profileListBox.Items.Add(item);
                    }

                    searchBox.TextChanged += (s, e) =>
                    {
                        string searchTerm = searchBox.Text;
                        // Ignores the change that restores the placeholder, so the placeholder
                        // text is never used as a filter term.
                        if (searchTerm == "Tìm kiếm profile...") return;

                        profileListBox.Items.Clear();
                        // Filtering always starts from the full sorted list, not from the items
                        // now shown, and blank or whitespace-only text restores every profile.
                        var filtered = profiles;
                        if (!string.IsNullOrWhiteSpace(searchTerm))
                        {
                            // Case-insensitive substring test: typing "work" keeps both "Work" and
                            // "Homework".
                            filtered = profiles.Where(p => p.Key.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                        }

                        foreach (var kv in filtered)
                        {
                            var item = new System.Windows.Controls.ListBoxItem
                            {
                                Content = kv.Key,
                                Tag = kv.Value
                            };
                            profileListBox.Items.Add(item);
                        }
                    };

                    System.Windows.Controls.Button selectBtn = new System.Windows.Controls.Button
                    {
                        Content = "Chọn Profile",
                        Padding = new Thickness(10, 5, 10, 5),
                        Margin = new Thickness(0, 5, 0, 0)
                    };
                    // Pressing the button with nothing selected does nothing and leaves the window
                    // open.
                    selectBtn.Click += (s, e) =>
                    {
                        if (profileListBox.SelectedItem != null)
                        {
                            var selectedItem = profileListBox.SelectedItem as System.Windows.Controls.ListBoxItem;
                            // Writes the folder name from Tag, such as Profile 2, not the display
                            // name shown in the list.
                            profileInput.Text = selectedItem.Tag.ToString();
                            profilesWindow.Close();
                        }
                    };
                    stackPanel.Children.Add(selectBtn);

                    profilesWindow.Content = stackPanel;
                    // Blocks until the window closes, whether through the button or by the user
                    // closing it; in the latter case profileInput keeps its old text.
                    profilesWindow.ShowDialog();
                }
                else
                {
                    // Reached for an unmatched browser string as well as for a missing profile
                    // directory.
                    System.Windows.MessageBox.Show("Không tìm thấy " + browser + " thư mục hồ sơ. Kiểm tra xem trình duyệt đã được cài đặt chưa.");
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-profile parsing, such as an error listing a
                // directory, and shows the message instead of letting the exception reach the
                // caller.
                System.Windows.MessageBox.Show("Lỗi khi liệt kê hồ sơ: " + ex.Message);
            }
        }
    }
}
