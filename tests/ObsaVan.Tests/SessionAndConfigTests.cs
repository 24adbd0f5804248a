/*
 * Shared test infrastructure and tests for the proxy session store and the forward-port
 * configuration service. TempEnvironment swaps chosen environment variables for a fresh temp dir
 * and puts them back on Dispose. The non-parallel collection keeps those process-wide changes from
 * leaking into other tests. Both services under test are singletons whose in-memory state carries
 * over from test to test, so configuration tests use GUID-based keys. Session tests replace the
 * whole saved list each time.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using ObsaVan.Services;
using ObsaVan.ViewModels;
using Xunit;
using static ObsaVan.Models.ManageRoationResidentalProxyModel;

namespace ObsaVan.Tests
{
    /// <summary>
    /// Tests that point TMPDIR / XDG_CONFIG_HOME / XDG_DATA_HOME (what Path.GetTempPath and
    /// Environment.SpecialFolder read on Linux) at a temp dir run alone, never beside other tests.
    /// </summary>
    [CollectionDefinition("Process environment", DisableParallelization = true)]
    public class ProcessEnvironmentCollection { }

    /// <summary>Points environment variables at a fresh temp dir; Dispose restores them and removes the dir.</summary>
    internal sealed class TempEnvironment : IDisposable
    {
        /// <summary>
        /// Holds each variable's previous value, which may be null. Restoring a null value with
        /// SetEnvironmentVariable removes the variable again.
        /// </summary>
        private readonly Dictionary<string, string> _old = new();
        /// <summary>
        /// Set by Session so the directory outlives the environment change, because the singleton
        /// keeps writing there.
        /// </summary>
        public bool KeepDirectory { get; set; }
        /// <summary>
        /// A property initializer runs before the constructor body, so for "TMPDIR" Root is built
        /// from the old temp path before TMPDIR is pointed at it.
        /// </summary>
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "ObsaVan.Tests", Guid.NewGuid().ToString("N"));

        public TempEnvironment(params string[] names)
        {
            Directory.CreateDirectory(Root);
            foreach (var name in names)
            {
                _old[name] = Environment.GetEnvironmentVariable(name);
                Environment.SetEnvironmentVariable(name, Root);
            }
        }

        public void Dispose()
        {
            foreach (var pair in _old)
                Environment.SetEnvironmentVariable(pair.Key, pair.Value);
            // Recursive delete removes whatever the code under test wrote below Root.
            if (!KeepDirectory)
                Directory.Delete(Root, recursive: true);
        }
    }

    [Collection("Process environment")]
    public class SessionAndConfigTests
    {
        // ProxySessionManager is a singleton that fixes its file path (TMPDIR/ObsaVan/proxy_session.db)
        // when first built; TMPDIR is pointed at a temp dir only for that moment. The dir is kept,
        // since the instance keeps using it for the rest of the run.
        private static ProxySessionManager Session()
        {
            // Dispose runs after Instance has been read, so TMPDIR is restored before the caller
            // gets the manager. Only the first call actually builds it.
            using (new TempEnvironment("TMPDIR") { KeepDirectory = true })
                return ProxySessionManager.Instance;
        }

        /// <summary>
        /// The used flag sets four fields together: State "Only Port", IsSystemProxyEnabled,
        /// ForwardPort "20001" and IsUsed. An unused row gets "Free", false, null and false.
        /// </summary>
        private static ProxyNoLogin Row(string ip, string port, bool used) => new ProxyNoLogin
        {
            Proxy = ip, Port = port, Protocol = "HTTP", Username = "u", Password = "p", Ping = "12ms",
            IsPingChecked = true, ForwardProxy = "127.0.0.1:" + port, State = used ? "Only Port" : "Free",
            IsSelected = false, IsSystemProxyEnabled = used, ForwardPort = used ? "20001" : null, IsUsed = used
        };

        [Fact]
        public void Session_keeps_imported_proxies_across_save_and_load()
        {
            var session = Session();
            session.SaveProxyListToSession(new ObservableCollection<ProxyNoLogin>
            {
                Row("10.0.0.1", "8080", used: true),
                Row("10.0.0.2", "3128", used: false)
            });

            var loaded = session.LoadProxyListFromSession();

            Assert.True(session.HasSavedSession());
            Assert.Equal(2, loaded.Count);
            var first = loaded[0];
            // Row never sets Ip, yet the loaded row is expected to have Ip equal to Proxy.
            Assert.Equal(("10.0.0.1", "10.0.0.1", "8080", "HTTP", "u", "p", "12ms"),
                (first.Proxy, first.Ip, first.Port, first.Protocol, first.Username, first.Password, first.Ping));
            Assert.Equal(("127.0.0.1:8080", "Only Port", "20001"), (first.ForwardProxy, first.State, first.ForwardPort));
            Assert.Equal((true, false, true, true), (first.IsPingChecked, first.IsSelected, first.IsSystemProxyEnabled, first.IsUsed));
            // The unused row was saved with a null ForwardPort and is expected back as an empty
            // string.
            Assert.Equal(("10.0.0.2", "3128", "Free", "", false), (loaded[1].Proxy, loaded[1].Port, loaded[1].State, loaded[1].ForwardPort, loaded[1].IsUsed));
        }

        [Fact]
        public void Session_save_replaces_the_saved_list_and_an_empty_list_clears_it()
        {
            var session = Session();
            session.SaveProxyListToSession(new ObservableCollection<ProxyNoLogin> { Row("10.0.0.1", "1", false), Row("10.0.0.2", "2", false) });
            session.SaveProxyListToSession(new ObservableCollection<ProxyNoLogin> { Row("10.0.0.3", "3", false) });
            Assert.Equal(new[] { "10.0.0.3" }, session.LoadProxyListFromSession().Select(p => p.Proxy));

            // Saving an empty collection counts as clearing: HasSavedSession turns false and
            // loading gives an empty list, not null.
            session.SaveProxyListToSession(new ObservableCollection<ProxyNoLogin>());
            Assert.False(session.HasSavedSession());
            Assert.Empty(session.LoadProxyListFromSession());
        }

        // ProxyConfigurationService writes ApplicationData/ObsaVan/proxy_configurationss.json;
        // on Linux ApplicationData is $XDG_CONFIG_HOME, read on every call.
        private static string ConfigFile(TempEnvironment env) => Path.Combine(env.Root, "ObsaVan", "proxy_configurationss.json");

        private static ProxyCredential Credential(string full) => new ProxyCredential { FullCredential = full };

        [Fact]
        public async Task Config_saves_a_forward_port_to_its_file_and_gives_it_back()
        {
            using var env = new TempEnvironment("XDG_CONFIG_HOME");
            // A GUID in the key keeps this entry apart from entries other tests left in the
            // singleton's memory.
            var key = "1.2.3.4:8000:" + Guid.NewGuid().ToString("N") + ":pw";
            var service = ProxyConfigurationService.Instance;

            await service.SaveProxyConfiguration(Credential(key), 24001, "chrome|Default", isSystemWide: true);

            // The file is a JSON object keyed by the credential's FullCredential, with an int
            // ForwardPort per entry.
            var onDisk = JsonConvert.DeserializeObject<Dictionary<string, ProxyForwardConfigg>>(File.ReadAllText(ConfigFile(env)));
            Assert.Equal(24001, onDisk[key].ForwardPort);

            var fresh = Credential(key);
            await service.LoadSavedProxyTemporaryConfigurations(new List<ProxyCredential> { fresh });
            // The same port appears as the string "24001" on the credential, which is also marked
            // in use with State "Only Port".
            Assert.Equal(("24001", true, "Only Port"), (fresh.ForwardPort, fresh.IsUsed, fresh.State));
            Assert.Equal("24001", service.GetForwardPort(key));
            var saved = service.GetProxyConfiguration(key);
            Assert.Equal((24001, true, "chrome|Default"), (saved.ForwardPort, saved.IsSystemWide, saved.BrowserProfileKey));
        }

        [Fact]
        public async Task Config_temporary_ports_stay_out_of_the_file_and_a_null_port_frees_the_credential()
        {
            using var env = new TempEnvironment("XDG_CONFIG_HOME");
            var key = "5.6.7.8:8000:" + Guid.NewGuid().ToString("N") + ":pw";
            var service = ProxyConfigurationService.Instance;
            var credential = Credential(key);

            // A temporary configuration sets the credential's State at once, and it must not be
            // written out even by an explicit file save.
            await service.SaveProxyTemporaryConfiguration(credential, 24002);
            await service.SaveProxyConfigurationsToFile();
            Assert.Equal(("24002", "Only Port"), (service.GetForwardPort(key), credential.State));
            Assert.DoesNotContain(key, File.ReadAllText(ConfigFile(env)));

            await service.SaveProxyTemporaryConfiguration(credential, null);
            var reloaded = Credential(key);
            // IsUsed is set first so the assertion shows loading actively clears it after the port
            // was set to null, rather than just leaving a default.
            reloaded.IsUsed = true;
            await service.LoadSavedProxyTemporaryConfigurations(new List<ProxyCredential> { reloaded });
            Assert.Equal((null, false, "Free"), (reloaded.ForwardPort, reloaded.IsUsed, reloaded.State));
        }

        [Fact]
        public async Task Config_load_survives_a_damaged_file_and_still_applies_ports_in_memory()
        {
            using var env = new TempEnvironment("XDG_CONFIG_HOME");
            var key = "9.9.9.9:8000:" + Guid.NewGuid().ToString("N") + ":pw";
            var service = ProxyConfigurationService.Instance;
            await service.SaveProxyTemporaryConfiguration(Credential(key), 24003);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile(env)));
            // The broken file sits where the service reads from, yet the port held in memory must
            // still reach the credential.
            File.WriteAllText(ConfigFile(env), "{ not json");

            var credential = Credential(key);
            await service.LoadSavedProxyTemporaryConfigurations(new List<ProxyCredential> { credential });

            Assert.Equal(("24003", true), (credential.ForwardPort, credential.IsUsed));
        }
    }
}
