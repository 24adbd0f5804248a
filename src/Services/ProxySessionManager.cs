/*
 * Saves a list of proxy entries to a SQLite database file in a subfolder of the user's temp
 * directory, so the list can be restored later. A single lazily created instance holds the
 * database path. Its constructor creates the folder and the ProxySession table before any caller
 * can use it. Saving replaces the whole table with the given list, and loading rebuilds
 * ProxyNoLogin objects from every row. Clearing and the row-count check work on the same table.
 * Each call opens its own connection and closes it on return, and any exception is caught and
 * turned into an empty result, no action or false.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using ObsaVan.ViewModels;
using System.IO;
using Microsoft.AppCenter.Analytics;

namespace ObsaVan.Services
{
    public class ProxySessionManager
    {
        /// <summary>
        /// Null until the first read of Instance, then set once under _lock and reused by every
        /// later caller.
        /// </summary>
        private static ProxySessionManager _instance;
        private static readonly object _lock = new object();
        private readonly string _dbPath;

        /// <summary>
        /// This uses a double-checked lock. The outer test skips locking once the manager exists.
        /// The inner test keeps a thread that waited on the lock from building a second manager and
        /// running table setup again.
        /// </summary>
        public static ProxySessionManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new ProxySessionManager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// The constructor is private, so managers come only from Instance. The path fixed here is
        /// reused by every method below.
        /// </summary>
        private ProxySessionManager()
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "ObsaVan");
            // The folder must exist before SQLite can create the database file inside it.
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }
            _dbPath = Path.Combine(tempDir, "proxy_session.db");
            // Setup runs inside the constructor, so the table exists before any caller gets the
            // instance. A failure here is swallowed, and later calls then fail into their own
            // catch blocks.
            InitializeDatabase();
        }

        /// <summary>
        /// CREATE TABLE IF NOT EXISTS leaves an existing table and its rows untouched, so a file
        /// written earlier stays loadable. Booleans are stored as INTEGER 0 or 1, and every other
        /// field is stored as TEXT.
        /// </summary>
        private void InitializeDatabase()
        {
            try
            {
                using (var connection = new SQLiteConnection("Data Source=" + _dbPath + ";Version=3;"))
                {
                    connection.Open();
                    
                    using (var command = new SQLiteCommand(@"
                        CREATE TABLE IF NOT EXISTS ProxySession (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            Proxy TEXT NOT NULL,
                            Port TEXT NOT NULL,
                            Protocol TEXT NOT NULL,
                            Username TEXT,
                            Password TEXT,
                            Ping TEXT,
                            IsPingChecked INTEGER,
                            ForwardProxy TEXT,
                            State TEXT,
                            IsSelected INTEGER,
                            IsSystemProxyEnabled INTEGER,
                            ForwardPort TEXT,
                            IsUsed INTEGER
                        )", connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Replaces the stored session with proxyList. All old rows are deleted first, then one row
        /// is inserted per entry in list order. No transaction wraps these steps, so an exception
        /// partway through keeps only the rows written before it.
        /// </summary>
        public void SaveProxyListToSession(ObservableCollection<ProxyNoLogin> proxyList)
        {
            try
            {
                using (var connection = new SQLiteConnection("Data Source=" + _dbPath + ";Version=3;"))
                {
                    connection.Open();
                    
                    // Clear existing session data first
                    using (var clearCommand = new SQLiteCommand("DELETE FROM ProxySession", connection))
                    {
                        clearCommand.ExecuteNonQuery();
                    }

                    // The delete above has already run, so a null or empty list leaves the table
                    // empty, the same as ClearSession.
                    if (proxyList == null || proxyList.Count == 0)
                    {
                        // If list is empty, just clear the session and return
                        return;
                    }

                    // Values travel as named parameters, so characters such as quotes in a
                    // password are stored as data and not parsed as SQL.
                    string insertQuery = @"
                        INSERT INTO ProxySession 
                        (Proxy, Port, Protocol, Username, Password, Ping, IsPingChecked, 
                         ForwardProxy, State, IsSelected, IsSystemProxyEnabled, ForwardPort, IsUsed)
                        VALUES 
                        (@Proxy, @Port, @Protocol, @Username, @Password, @Ping, @IsPingChecked,
                         @ForwardProxy, @State, @IsSelected, @IsSystemProxyEnabled, @ForwardPort, @IsUsed)";

                    foreach (var proxy in proxyList)
                    {
                        // A fresh command is built per row, all on the one open connection.
                        using (var command = new SQLiteCommand(insertQuery, connection))
                        {
                            // Null strings are stored as empty strings, so the NOT NULL columns
                            // Proxy, Port and Protocol never reject a row. A later load returns ""
                            // instead of null for any of these fields.
                            command.Parameters.AddWithValue("@Proxy", proxy.Proxy ?? "");
                            command.Parameters.AddWithValue("@Port", proxy.Port ?? "");
                            command.Parameters.AddWithValue("@Protocol", proxy.Protocol ?? "");
                            command.Parameters.AddWithValue("@Username", proxy.Username ?? "");
                            command.Parameters.AddWithValue("@Password", proxy.Password ?? "");
                            command.Parameters.AddWithValue("@Ping", proxy.Ping ?? "");
                            // Booleans are written as 1 or 0, and LoadProxyListFromSession turns
                            // only a 1 back into true.
                            command.Parameters.AddWithValue("@IsPingChecked", proxy.IsPingChecked ? 1 : 0);
                            command.Parameters.AddWithValue("@ForwardProxy", proxy.ForwardProxy ?? "");
                            command.Parameters.AddWithValue("@State", proxy.State ?? "");
                            command.Parameters.AddWithValue("@IsSelected", proxy.IsSelected ? 1 : 0);
                            command.Parameters.AddWithValue("@IsSystemProxyEnabled", proxy.IsSystemProxyEnabled ? 1 : 0);
                            command.Parameters.AddWithValue("@ForwardPort", proxy.ForwardPort ?? "");
                            command.Parameters.AddWithValue("@IsUsed", proxy.IsUsed ? 1 : 0);

                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds a new collection from every ProxySession row. The query has no ORDER BY. On an
        /// exception the entries read so far are kept, so the result can be partial or empty but is
        /// never null.
        /// </summary>
        public ObservableCollection<ProxyNoLogin> LoadProxyListFromSession()
        {
            var proxyList = new ObservableCollection<ProxyNoLogin>();

            try
            {
                using (var connection = new SQLiteConnection("Data Source=" + _dbPath + ";Version=3;"))
                {
                    connection.Open();
                    
                    string selectQuery = @"
                        SELECT Proxy, Port, Protocol, Username, Password, Ping, IsPingChecked,
                               ForwardProxy, State, IsSelected, IsSystemProxyEnabled, ForwardPort, IsUsed
                        FROM ProxySession";

                    using (var command = new SQLiteCommand(selectQuery, connection))
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Text columns are read with ToString, and flags are compared with 1.
                            // For example, IsUsed saved as true is stored as 1 and reads back as
                            // true, while any other stored number would read as false.
                            var proxy = new ProxyNoLogin
                            {
                                Proxy = reader["Proxy"].ToString(),
                                Port = reader["Port"].ToString(),
                                Protocol = reader["Protocol"].ToString(),
                                Username = reader["Username"].ToString(),
                                Password = reader["Password"].ToString(),
                                Ping = reader["Ping"].ToString(),
                                IsPingChecked = Convert.ToInt32(reader["IsPingChecked"]) == 1,
                                ForwardProxy = reader["ForwardProxy"].ToString(),
                                State = reader["State"].ToString(),
                                IsSelected = Convert.ToInt32(reader["IsSelected"]) == 1,
                                IsSystemProxyEnabled = Convert.ToInt32(reader["IsSystemProxyEnabled"]) == 1,
                                ForwardPort = reader["ForwardPort"].ToString(),
                                IsUsed = Convert.ToInt32(reader["IsUsed"]) == 1
                            };

                            proxyList.Add(proxy);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // This is returned even after an error, so an empty collection can mean either no
            // saved rows or a failed read.
            return proxyList;
        }

        /// <summary>
        /// Deletes every row but keeps the table and the file, so later saves and loads still work.
        /// </summary>
        public void ClearSession()
        {
            try
            {
                using (var connection = new SQLiteConnection("Data Source=" + _dbPath + ";Version=3;"))
                {
                    connection.Open();
                    using (var command = new SQLiteCommand("DELETE FROM ProxySession", connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns true only when at least one row exists. For example, after saving three entries
        /// it returns true, and after ClearSession it returns false. Any error, such as an
        /// unreadable file, also yields false.
        /// </summary>
        public bool HasSavedSession()
        {
            try
            {
                using (var connection = new SQLiteConnection("Data Source=" + _dbPath + ";Version=3;"))
                {
                    connection.Open();
                    using (var command = new SQLiteCommand("SELECT COUNT(*) FROM ProxySession", connection))
                    {
                        // COUNT(*) comes back as a boxed integer, and Convert.ToInt32 turns it
                        // into an int for the comparison.
                        var count = Convert.ToInt32(command.ExecuteScalar());
                        return count > 0;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
