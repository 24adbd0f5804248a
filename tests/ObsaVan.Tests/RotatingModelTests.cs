/*
 * Tests how ProxyItem loads its saved files, and the State that ForwardPort sets on ProxyItem and
 * ProxyCredential. Each loading test points XDG_DATA_HOME at a temporary root through
 * TempEnvironment and writes JSON files named by uid with Write. It then calls
 * LoadSavedCredentialsFromFiles and checks the merged lists and the country. The class sits in the
 * Process environment collection because it changes a variable shared by the whole process.
 */
using Newtonsoft.Json;
using Xunit;
using static ObsaVan.Models.ManageRoationResidentalProxyModel;

namespace ObsaVan.Tests
{
    [Collection("Process environment")]
    public class RotatingModelTests
    {
        // LoadSavedCredentialsFromFiles reads LocalApplicationData/FenmeZo, which on Linux is $XDG_DATA_HOME.
        private static string Write(TempEnvironment env, string name, object content)
        {
            var dir = Path.Combine(env.Root, "FenmeZo");
            Directory.CreateDirectory(dir);
            // The same shape ChangelogininformationViewModel writes (indented JSON).
            File.WriteAllText(Path.Combine(dir, name), JsonConvert.SerializeObject(content, Formatting.Indented));
            return dir;
        }

        [Fact]
        public async Task Saved_credential_files_are_loaded_into_the_proxy()
        {
            using var env = new TempEnvironment("XDG_DATA_HOME");
            // File names end with the proxy's uid: infologin_, credentials_ and proxy_master_
            // followed by 42.
            Write(env, "infologin_42.json", new List<string> { "1.2.3.4:8000:a:1" });
            Write(env, "credentials_42.json", new List<string> { "1.2.3.4:8000:b:2" });
            // The master file holds a serialized ProxyItem, and here only its Country is expected
            // to be copied.
            Write(env, "proxy_master_42.json", new ProxyItem { UId = "42", Country = "VN" });
            var proxy = new ProxyItem { UId = "42" };

            await proxy.LoadSavedCredentialsFromFiles();

            Assert.Equal(new[] { "1.2.3.4:8000:a:1" }, proxy.InfoLoginCredentials);
            Assert.Equal(new[] { "1.2.3.4:8000:b:2" }, proxy.Credentials);
            Assert.Equal("VN", proxy.Country);
        }

        [Fact]
        public async Task Loading_merges_without_duplicates_keeps_memory_first_and_reads_only_its_own_uid()
        {
            using var env = new TempEnvironment("XDG_DATA_HOME");
            Write(env, "infologin_7.json", new List<string> { "new:1", "old:1" });
            Write(env, "credentials_7.json", new List<string> { "c:2", "c:1" });
            Write(env, "proxy_master_7.json", new ProxyItem { UId = "7", Country = null });
            // A file for uid 8 in the same folder must not leak into proxy 7.
            Write(env, "infologin_8.json", new List<string> { "other:1" });
            var proxy = new ProxyItem
            {
                UId = "7", Country = "US",
                InfoLoginCredentials = new List<string> { "old:1" },
                Credentials = null
            };

            await proxy.LoadSavedCredentialsFromFiles();

            // In-memory old:1 stays first and the copy from the file is dropped, so only new:1 is
            // appended.
            Assert.Equal(new[] { "old:1", "new:1" }, proxy.InfoLoginCredentials);
            // A null list is filled from the file in file order.
            Assert.Equal(new[] { "c:2", "c:1" }, proxy.Credentials);
            // A null Country in the master file leaves US in place.
            Assert.Equal("US", proxy.Country);
        }

        [Fact]
        public void Forward_port_sets_the_state_unless_the_proxy_holds_all_pc()
        {
            var item = new ProxyItem { ForwardPort = "20000" };
            var credential = new ProxyCredential { ForwardPort = "20000" };
            // A real port number gives Only Port on both types.
            Assert.Equal(("Only Port", "Only Port"), (item.State, credential.State));

            item.ForwardPort = "N/A";
            credential.ForwardPort = "";
            // Both N/A and an empty string count as no port, giving Free.
            Assert.Equal(("Free", "Free"), (item.State, credential.State));

            item.State = credential.State = "ALL PC";
            // Once State is ALL PC, clearing the port leaves it unchanged.
            item.ForwardPort = credential.ForwardPort = null;
            Assert.Equal(("ALL PC", "ALL PC"), (item.State, credential.State));
        }
    }
}
