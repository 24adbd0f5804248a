/*
 * Tests for the rotating residential proxy view models. They share the "Process environment"
 * collection because some tests point XDG_CONFIG_HOME or XDG_DATA_HOME at a temp dir, so the
 * config and data files they write stay out of the user's real folders. Package builds a ProxyItem
 * whose three credential lists overlap. Each test then either rebuilds the rows from such a
 * package and overlays recorded forward ports, or round-trips mappings and saved credential files
 * through disk.
 */
using Newtonsoft.Json;
using ObsaVan.Services;
using ObsaVan.ViewModels;
using Xunit;
using static ObsaVan.Models.ManageRoationResidentalProxyModel;

namespace ObsaVan.Tests
{
    [Collection("Process environment")]
    public class RotatingResidentialTests
    {
        /// <summary>
        /// The lists overlap on purpose: the .5 credential is in LoginCredentials and
        /// InfoLoginCredentials, and the .6 one is in InfoLoginCredentials and Credentials. The " "
        /// entry is blank, so only three distinct non-blank values exist.
        /// </summary>
        private static ProxyItem Package(string uId) => new ProxyItem
        {
            UId = uId,
            Country = "VN",
            LoginCredentials = new List<string> { "203.0.113.5:8000:u" + uId + ":pa:ss" },
            InfoLoginCredentials = new List<string> { "203.0.113.6:8001:u" + uId + ":pw", " ", "203.0.113.5:8000:u" + uId + ":pa:ss" },
            Credentials = new List<string> { "203.0.113.6:8001:u" + uId + ":pw", "203.0.113.7:8002:u" + uId + ":pw" }
        };

        [Fact]
        public void Selecting_a_package_lists_each_of_its_credentials_once()
        {
            var viewModel = new ManageRoationResidentalProxyViewModel();

            viewModel.ParseCredentials(Package("1"));

            // The expected order is the order of first appearance across LoginCredentials,
            // InfoLoginCredentials, then Credentials. Duplicates and the blank entry produce no
            // row: five non-blank entries collapse to three.
            Assert.Equal(new[] { "203.0.113.5:8000:u1:pa:ss", "203.0.113.6:8001:u1:pw", "203.0.113.7:8002:u1:pw" },
                viewModel.CredentialsList.Select(c => c.FullCredential));
            Assert.All(viewModel.CredentialsList, c => Assert.Equal(("1", "VN", "Free"), (c.UId, c.Country, c.State)));
            Assert.Equal("203.0.113.5", viewModel.CredentialsList[0].Ip);

            // Another package replaces the rows; a package without lists gives none.
            viewModel.ParseCredentials(new ProxyItem { UId = "2", InfoLoginCredentials = null, Credentials = null });
            // Null lists must not throw, and the three rows from package "1" must be gone, not
            // kept beside the new ones.
            Assert.Empty(viewModel.CredentialsList);
        }

        [Fact]
        public async Task Selecting_the_package_again_gives_its_credentials_back_their_forward_port()
        {
            using var env = new TempEnvironment("XDG_CONFIG_HOME");
            var viewModel = new ManageRoationResidentalProxyViewModel();
            viewModel.ParseCredentials(Package("3"));
            // As StartProxyForwardingAsync records a port.
            await ProxyConfigurationService.Instance.SaveProxyTemporaryConfiguration(viewModel.CredentialsList[1], 51234, browserProfileKey: null, isSystemWide: false);

            // As the list view does on selection: fresh rows, then the recorded ports.
            viewModel.ParseCredentials(Package("3"));
            // LoadSavedProxyTemporaryConfigurations takes a list, so the rows are copied out; the
            // row objects themselves are shared with CredentialsList.
            var rows = viewModel.CredentialsList.ToList();
            await ProxyConfigurationService.Instance.LoadSavedProxyTemporaryConfigurations(rows);

            // Row 1 is the .6 credential. The int 51234 comes back as the string "51234", and the
            // row is marked in use.
            Assert.Equal(("51234", "Only Port", true), (rows[1].ForwardPort, rows[1].State, rows[1].IsUsed));
            // Row 0 was never given a port, so loading leaves it with a null ForwardPort and not
            // in use.
            Assert.Equal((null, false), (rows[0].ForwardPort, rows[0].IsUsed));
        }

        [Fact]
        public void Application_and_browser_mappings_survive_a_restart_and_a_damaged_file_is_ignored()
        {
            using var env = new TempEnvironment("XDG_CONFIG_HOME");
            var viewModel = new ManageRoationResidentalProxyViewModel();
            viewModel._appProxyMappings[@"C:\Apps\app.exe"] = "127.0.0.1:50001|HTTP|203.0.113.5:8000:u:p";
            viewModel._browserProfileProxyMappings["Google Chrome|Default"] = "127.0.0.1:50002|HTTP|203.0.113.5:8000:u:p";
            viewModel.SaveMappingsToFile();

            // A new instance starts with empty dictionaries, so equality here proves the values
            // came from the file, not from shared state.
            var restarted = new ManageRoationResidentalProxyViewModel();
            restarted.LoadMappingsFromFile();
            Assert.Equal(viewModel._appProxyMappings, restarted._appProxyMappings);
            Assert.Equal(viewModel._browserProfileProxyMappings, restarted._browserProfileProxyMappings);

            // The mappings file sits at $XDG_CONFIG_HOME/ObsaVan/residential_proxy_mappings.json.
            // Overwriting it with broken JSON checks that loading neither throws nor keeps partial
            // data.
            File.WriteAllText(Path.Combine(env.Root, "ObsaVan", "residential_proxy_mappings.json"), "{ not json");
            var damaged = new ManageRoationResidentalProxyViewModel();
            damaged.LoadMappingsFromFile();
            Assert.Empty(damaged._appProxyMappings);
        }

        [Fact]
        public async Task Change_ip_replaces_the_old_credential_in_the_saved_files_and_the_package()
        {
            using var env = new TempEnvironment("XDG_DATA_HOME");
            // Saved credentials are read from $XDG_DATA_HOME/FenmeZo, in files named
            // infologin_<UId>.json and credentials_<UId>.json.
            var dir = Directory.CreateDirectory(Path.Combine(env.Root, "FenmeZo")).FullName;
            File.WriteAllText(Path.Combine(dir, "infologin_r1.json"), JsonConvert.SerializeObject(new[] { "old:1:u:p", "keep:2:u:p" }));
            File.WriteAllText(Path.Combine(dir, "credentials_r1.json"), JsonConvert.SerializeObject(new[] { "old:1:u:p" }));
            var package = new ProxyItem
            {
                UId = "r1",
                LoginCredentials = new List<string> { "old:1:u:p" },
                InfoLoginCredentials = new List<string> { "old:1:u:p", "keep:2:u:p" },
                Credentials = new List<string> { "old:1:u:p" }
            };
            // The detail view model edits this same package object, which the later assertion on
            // package lists depends on.
            var detail = new ManageRotationResidentalDetaildViewModel(package);

            // The steps ChangeNewIp takes with the API's answer.
            await detail.RemoveOldProxyFromStorageFiles("old:1:u:p");
            await detail.SaveNewInfoLoginCredentialsToFile(new List<string> { "new:3:u:p" });
            await detail.SaveNewCredentialsToFile(new List<string> { "new:3:u:p" });

            // The old credential must be gone from all three in-memory lists, not only from the
            // files.
            Assert.DoesNotContain("old:1:u:p", package.LoginCredentials.Concat(package.InfoLoginCredentials).Concat(package.Credentials));
            var reloaded = new ProxyItem { UId = "r1" };
            await reloaded.LoadSavedCredentialsFromFiles();
            // A ProxyItem holding only the UId reads both files back. "keep" stays first and "new"
            // is appended after it, so the order of the saved lists is preserved.
            Assert.Equal(new[] { "keep:2:u:p", "new:3:u:p" }, reloaded.InfoLoginCredentials);
            Assert.Equal(new[] { "new:3:u:p" }, reloaded.Credentials);
        }
    }
}
