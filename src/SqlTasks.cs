/*
 * Runs SQL Server work for a local agent. It finds candidate servers and install folders, connects
 * with Windows authentication, and lists databases, text columns and company names. It also runs
 * guarded read queries, applies scoped single-table writes, and inserts balanced vouchers into
 * MUHFIS and MUHHAR. Execute dispatches on the task type, and every connection is built through
 * ConnectionString and Open. Write and voucher tasks first rebuild and validate their command
 * against currentScope, then commit only when the row count (and, for rule 2.1.0, a read-back)
 * matches. Connect and Companies update the caller's config dictionary (sql_server,
 * sql_trusted_server, company_source), which later calls read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Taldario.Native {
    /// <summary>
    /// Holds no state of its own; whatever must persist between calls is written into the config
    /// dictionary that the caller passes to Execute.
    /// </summary>
    static class SqlTasks {
        /// <summary>
        /// database_id &gt; 4 skips the four built-in system databases, and state = 0 keeps only
        /// ONLINE databases, so Connect offers only user databases that can be opened.
        /// </summary>
        internal const string DatabaseListSql =
            "SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 ORDER BY name";

        // Must run inside the same transaction, after MUHHAR/MUHFIS locks.
        // The source invoice number and tax identity are checked before the
        // voucher is created. A posted match ("duplicate") and an unclear
        // match ("review") both abort the batch.
        internal const string DocumentDuplicateSql =
            "DECLARE @existingRef int, @existingNo nvarchar(80), @existingDate datetime, " +
            "@documentMatch varchar(16); SELECT TOP (1) @existingRef = h.MUHHARREFNO, " +
            "@existingNo = f.MUHFISNO, @existingDate = f.MUHFISTAR, @documentMatch = CASE " +
            "WHEN f.MUHFISREFNO IS NOT NULL AND " +
            "LTRIM(RTRIM(h.MUHHARVKNTCKNO)) = @documentTaxId AND " +
            "LTRIM(RTRIM(h.MUHHARBELTUR)) = @beltur THEN 'duplicate' ELSE 'review' END " +
            "FROM MUHHAR AS h WITH (UPDLOCK, HOLDLOCK) LEFT JOIN MUHFIS AS f " +
            "WITH (UPDLOCK, HOLDLOCK) ON f.MUHFISREFNO = h.MUHHARREFNO WHERE " +
            "UPPER(LTRIM(RTRIM(h.MUHHAREVRAKNO)) COLLATE Latin1_General_100_BIN2) = " +
            "UPPER(LTRIM(RTRIM(@voucher)) COLLATE Latin1_General_100_BIN2) AND " +
            "(LTRIM(RTRIM(h.MUHHARVKNTCKNO)) = @documentTaxId OR " +
            "h.MUHHARVKNTCKNO IS NULL OR " +
            "LEN(LTRIM(RTRIM(h.MUHHARVKNTCKNO))) NOT IN (10, 11) OR " +
            "LTRIM(RTRIM(h.MUHHARVKNTCKNO)) LIKE '%[^0-9]%') " +
            "ORDER BY CASE WHEN f.MUHFISREFNO IS NOT NULL AND " +
            "LTRIM(RTRIM(h.MUHHARVKNTCKNO)) = @documentTaxId AND " +
            "LTRIM(RTRIM(h.MUHHARBELTUR)) = @beltur THEN 0 ELSE 1 END, " +
            "h.MUHHARREFNO; IF @documentMatch IS NOT NULL BEGIN DECLARE " +
            "@documentError nvarchar(2048) = " +
            "CASE WHEN @documentMatch = 'duplicate' THEN " +
            "N'TALDARIO_DOCUMENT_ALREADY_POSTED' ELSE " +
            "N'TALDARIO_DOCUMENT_MATCH_REVIEW_REQUIRED' END + N' | MUHFIS/MUHHAR | ref=' + " +
            "CONVERT(nvarchar(20), @existingRef) + N' | fis=' + COALESCE(@existingNo, " +
            "N'(baslik yok)') + N' | tarih=' + COALESCE(CONVERT(nvarchar(10), " +
            "@existingDate, 23), N'?'); THROW 51001, @documentError, 1; END; ";

        /// <summary>
        /// Pulls server names out of configuration text. A line counts when it sits under a [sql],
        /// [database], [connection] or [sqlserver] header, or when it looks like a connection
        /// string: it has both a catalog key and an authentication or provider key. For example,
        /// "Data Source=SRV\INST;Initial Catalog=X;Integrated Security=True" outside any section
        /// yields "SRV\INST". The result is deduplicated and sorted case-insensitively.
        /// </summary>
        internal static string[] ParseEtaServers(string text) {
            var servers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var section = "";
            // Splitting on both '\r' and '\n' with RemoveEmptyEntries means CRLF files produce no
            // empty lines in between.
            foreach (var raw in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                var line = raw.Trim();
                // Comment lines are dropped before header detection, so a commented-out header
                // does not change the current section.
                if (line.StartsWith(";") || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) {
                    // The section stays in effect until the next header, and the header line
                    // itself never yields a server.
                    section = line; continue;
                }
                // Anchored with \A and \z, so only an exact header such as "[SQL]" matches; "[sql
                // server]" or "[sql] ; note" do not.
                var sqlSection = Regex.IsMatch(section, @"\A\[(?:sql|database|connection|sqlserver)\]\z", RegexOptions.IgnoreCase);
                // Both a catalog key and an auth or provider key are required, so a stray
                // "Server=" line in an unrelated section is ignored.
                var connection = Regex.IsMatch(line, @"(?:Initial Catalog|Database)\s*=", RegexOptions.IgnoreCase) &&
                    Regex.IsMatch(line, @"(?:Integrated Security|Trusted_Connection|User ID|UID|Provider)\s*=", RegexOptions.IgnoreCase);
                // A line is skipped only when it is neither in a SQL-like section nor shaped like
                // a connection string.
                if (!sqlSection && !connection) continue;
                // The value stops at ';', a double quote or an angle bracket. In a .config
                // attribute such as connectionString="Data Source=x;..." this captures just "x".
                // Several matches on one line are each considered.
                foreach (Match match in Regex.Matches(line, @"(?:Data Source|Server|Address|Network Address)\s*=\s*([^;\r\n""<>]+)", RegexOptions.IgnoreCase)) {
                    // Whitespace is trimmed first and then single quotes, so " 'SRV' " becomes
                    // "SRV".
                    var server = match.Groups[1].Value.Trim().Trim('\'');
                    // Uses the same character whitelist and 1–255 length as ConnectionString, so
                    // every name returned here can later be used as sql_server.
                    if (Regex.IsMatch(server,
                            @"\A[\p{L}\p{N}_.\\,:\[\]-]{1,255}\z")) servers.Add(server);
                }
            }
            // Sorted ordinal-ignore-case so that repeated scans of the same files give the same
            // order.
            return servers.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Works in two phases. First it collects install folders, keyed case-insensitively, from
        /// running processes whose names match the eta pattern and from uninstall registry entries
        /// whose DisplayName matches. Then it reads the top-level .ini, .udl and .config files of
        /// each folder through ParseEtaServers. It returns one object per folder and server pair,
        /// with a label that combines product text, server and folder.
        /// </summary>
        public static Dictionary<string, object>[] EtaSources() {
            var sources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The using disposes each Process, including those skipped by the name filter.
            foreach (var process in System.Diagnostics.Process.GetProcesses()) using (process) {
                try {
                    // Requires "eta" at the start, followed by "sql", "sys", "v" or "w" plus a
                    // digit, a digit or one of _-., or the end of the name. So "eta" and "etasql2"
                    // match but "etalon" does not.
                    if (!Regex.IsMatch(process.ProcessName,
                            @"\Aeta(?:sql|sys|v[0-9]|w[0-9]|[0-9_\-.]|$)",
                            RegexOptions.IgnoreCase)) continue;
                    // MainModule can throw for processes of another bitness or with denied access.
                    // The exception filter below swallows those cases so that one process cannot
                    // stop discovery.
                    var executable = process.MainModule.FileName;
                    // Keyed by the executable's folder, so two processes started from the same
                    // folder collapse into one entry, and the last one seen sets the label.
                    sources[Path.GetDirectoryName(executable)] =
                        process.MainModule.FileVersionInfo.ProductName + " " +
                        process.MainModule.FileVersionInfo.FileVersion;
                } catch (Exception exc) when (exc is System.ComponentModel.Win32Exception ||
                                              exc is InvalidOperationException ||
                                              exc is NotSupportedException) { }
            }
            // Visits all four combinations of user or machine hive and 32- or 64-bit view, because
            // uninstall entries may sit in any of them.
            foreach (var hive in new[] { Microsoft.Win32.RegistryHive.CurrentUser,
                                         Microsoft.Win32.RegistryHive.LocalMachine })
            foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry32,
                                         Microsoft.Win32.RegistryView.Registry64 }) {
                try {
                    using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view))
                    using (var uninstall = baseKey.OpenSubKey(
                               @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")) {
                        // continue inside the using still disposes baseKey before the next view is
                        // tried.
                        if (uninstall == null) continue;
                        foreach (var id in uninstall.GetSubKeyNames()) using (var item = uninstall.OpenSubKey(id)) {
                            // A subkey that cannot be opened gets an empty name, and the regex
                            // below then rejects it.
                            var name = item == null ? "" : Convert.ToString(item.GetValue("DisplayName"));
                            // DisplayName must start with "ETA" followed by whitespace, a digit,
                            // one of .:- or the end of the name, case-insensitively.
                            if (!Regex.IsMatch(name, @"\AETA(?:\s|[0-9.:-]|$)",
                                    RegexOptions.IgnoreCase)) continue;
                            var location = Convert.ToString(item.GetValue("InstallLocation"));
                            // Entries without an InstallLocation give no folder to scan, so they
                            // are skipped.
                            if (!string.IsNullOrWhiteSpace(location)) {
                                // A registry entry overwrites a label that came from a process for
                                // the same folder, because the registry is scanned after the
                                // processes.
                                sources[location] = name + " " + Convert.ToString(item.GetValue("DisplayVersion"));
                            }
                        }
                    }
                } catch (UnauthorizedAccessException) { } catch (System.Security.SecurityException) { }
            }
            // Discovery is bounded, never recursive, and reads only local
            // ETA configuration files; only server names are returned.
            if (sources.Count > 16) throw new InvalidOperationException("ETA_DISCOVERY_LIMIT");
            // One entry per distinct server in each folder; the same server found in two folders
            // appears twice, with different labels.
            var discovered = new List<Dictionary<string, object>>();
            foreach (var folder in sources.Keys) {
                var servers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try {
                    // A folder that is a reparse point raises InvalidOperationException. That type
                    // is not among the exceptions caught below, so it ends the whole discovery
                    // call instead of just skipping the folder.
                    if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
                        throw new InvalidOperationException("ETA_DISCOVERY_PATH_NOT_VERIFIED");
                    // EnumerateFiles without a search option lists only the folder itself, not
                    // subfolders. Take(513) stops the listing one file past the cap, so an
                    // oversized folder is detected without enumerating it fully.
                    var candidates = Directory.EnumerateFiles(folder)
                        .Where(f => new[] { ".ini", ".udl", ".config" }.Contains(
                            Path.GetExtension(f).ToLowerInvariant()))
                        .Take(513).ToArray();
                    // Like the other ETA_DISCOVERY_LIMIT throws, this one is not caught here and
                    // propagates to the caller.
                    if (candidates.Length > 512) throw new InvalidOperationException("ETA_DISCOVERY_LIMIT");
                    // Running total of candidate file sizes in this folder. The size of each file
                    // is added before its own checks, so the 4 MiB cap counts every file that was
                    // reached.
                    long bytes = 0;
                    foreach (var path in candidates) {
                        var info = new FileInfo(path);
                        bytes += info.Length;
                        if (bytes > 4L * 1024 * 1024) throw new InvalidOperationException("ETA_DISCOVERY_LIMIT");
                        // A single file over 256 KiB, or a file that is a reparse point, aborts
                        // discovery with an uncaught exception rather than being skipped.
                        if (info.Length > 256 * 1024 ||
                            (info.Attributes & FileAttributes.ReparsePoint) != 0)
                            throw new InvalidOperationException("ETA_DISCOVERY_SETTINGS_NOT_VERIFIED");
                        // Each file is read whole and its servers are merged into the folder's
                        // set.
                        foreach (var server in ParseEtaServers(File.ReadAllText(path))) servers.Add(server);
                    }
                } catch (IOException) { } catch (UnauthorizedAccessException) {
                } catch (System.Security.SecurityException) {}
                // IOException (which includes missing files or folders), access and security
                // errors only end the scan of this folder. Servers already parsed from earlier
                // files are still emitted here.
                foreach (var server in servers.OrderBy(s => s,
                                                       StringComparer.OrdinalIgnoreCase)) {
                    // The label joins the product text from the registry or process with the
                    // server and folder, using " · " as separator.
                    discovered.Add(Data.Object("server", server, "label",
                        sources[folder] + " · " + server + " · " + folder));
                }
            }
            return discovered.ToArray();
        }

        /// <summary>
        /// Flattens discovery to server names. Distinct keeps the first occurrence, so the order
        /// follows folder order and then the sorted order within each folder.
        /// </summary>
        public static string[] EtaServers() {
            return EtaSources().Select(source => Data.Text(source, "server", ""))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Treats the machine name, "." and "localhost", alone or followed by "\instance", as
        /// local. Connect uses this to decide whether certificate trust is set automatically.
        /// </summary>
        static bool IsLocalServer(string server) {
            var machine = Environment.MachineName;
            return string.Equals(server, machine, StringComparison.OrdinalIgnoreCase) ||
                   server.StartsWith(machine + @"\", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(server, ".", StringComparison.OrdinalIgnoreCase) ||
                   server.StartsWith(@".\", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(server, "localhost", StringComparison.OrdinalIgnoreCase) ||
                   server.StartsWith(@"localhost\", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Proposes servers to probe. It adds the default instance and named instances from running
        /// local SQL Server services, the Server value of every ODBC DSN, and client alias names
        /// from both hives and both registry views. Everything goes into one case-insensitive set
        /// and is returned sorted; Connect tries at most the first 16.
        /// </summary>
        public static string[] Candidates() {
            var servers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var service in System.ServiceProcess.ServiceController.GetServices()) using (service) {
                // Stopped instances are left out, because Connect would fail to reach them anyway.
                if (service.Status != System.ServiceProcess.ServiceControllerStatus.Running) continue;
                // The default instance is addressed by the bare machine name. A service
                // "MSSQL$SQLEXPRESS" becomes "HOST\SQLEXPRESS", since Substring(6) drops the six
                // characters of "MSSQL$".
                if (service.ServiceName == "MSSQLSERVER") servers.Add(Environment.MachineName);
                else if (service.ServiceName.StartsWith("MSSQL$", StringComparison.OrdinalIgnoreCase))
                    servers.Add(Environment.MachineName + @"\" + service.ServiceName.Substring(6));
            }
            foreach (var hive in new[] { Microsoft.Win32.RegistryHive.CurrentUser,
                                         Microsoft.Win32.RegistryHive.LocalMachine })
            foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry32,
                                           Microsoft.Win32.RegistryView.Registry64 }) {
                try {
                    using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view)) {
                        using (var odbc = baseKey.OpenSubKey(@"SOFTWARE\ODBC\ODBC.INI")) {
                            // Only string Server values are used; `as string` turns other value
                            // types into null, and those are skipped with blank ones.
                            if (odbc != null) foreach (var name in odbc.GetSubKeyNames()) using (var source = odbc.OpenSubKey(name)) {
                                if (source != null) {
                                    var value = source.GetValue("Server") as string;
                                    if (!string.IsNullOrWhiteSpace(value)) servers.Add(value.Trim());
                                }
                            }
                        }
                        // Each value name under ConnectTo is an alias usable as a server name. The
                        // empty name is the key's default value and is not an alias.
                        using (var connectTo = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\MSSQLServer\Client\ConnectTo")) {
                            if (connectTo != null) foreach (var alias in connectTo.GetValueNames())
                                if (alias != "") servers.Add(alias);
                        }
                    }
                } catch (UnauthorizedAccessException) { } catch (System.Security.SecurityException) { }
            }
            // Sorted so that the subset Connect probes is stable between runs.
            return servers.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        /// <summary>
        /// Builds a connection string that allows only Windows integrated authentication. It throws
        /// when sql_authentication is anything but "windows", or when any SQL credential key is
        /// non-empty. The server must pass the same whitelist as ParseEtaServers, and the database
        /// must be 1–128 characters with no control characters. Encryption is always on. The server
        /// certificate is trusted only when sql_trusted_server names exactly this server.
        /// </summary>
        public static string ConnectionString(Dictionary<string, object> config, string database, int timeout = 12) {
            // sql_authentication defaults to "windows", so a config that never set it passes this
            // check.
            if (Data.Text(config, "sql_authentication", "windows") != "windows" ||
                new[] { "sql_username", "sql_password", "uid", "pwd" }
                .Any(key => Data.Text(config, key, "") != ""))
                throw new ArgumentException("SQL erisimi Windows hesabiyla yapilir.");
            var server = Data.Text(config, "sql_server", "");
            if (!Regex.IsMatch(server, @"\A[\p{L}\p{N}_.\\,:\[\]-]{1,255}\z"))
                throw new ArgumentException("SQL sunucusu secilmeli.");
            // The name goes through SqlConnectionStringBuilder, which escapes values, so a ';' in
            // the name stays part of InitialCatalog.
            if (database.Length == 0 || database.Length > 128 || database.Any(char.IsControl))
                throw new ArgumentException("Veritabani adi gecersiz.");
            return new SqlConnectionStringBuilder {
                DataSource = server, InitialCatalog = database, IntegratedSecurity = true,
                Encrypt = true,
                TrustServerCertificate = string.Equals(server,
                    Data.Text(config, "sql_trusted_server", ""), StringComparison.OrdinalIgnoreCase),
                ConnectTimeout = timeout, ApplicationName = "TALDARIO Native Agent"
            }.ConnectionString;
        }
        /// <summary>
        /// Opens the connection and returns it only after a successful open. On failure or
        /// cancellation it disposes the connection before rethrowing, so a caller only ever owns an
        /// opened connection.
        /// </summary>
        static async Task<SqlConnection> Open(Dictionary<string, object> config, string database, CancellationToken token, int timeout = 12) {
            var connection = new SqlConnection(ConnectionString(config, database, timeout));
            try { await connection.OpenAsync(token).ConfigureAwait(false); return connection; }
            catch { connection.Dispose(); throw; }
        }
        /// <summary>
        /// Turns provider values into forms the response encoder can carry: DBNull becomes null,
        /// DateTime and DateTimeOffset become round-trip "o" strings, byte arrays become Base64,
        /// and Guid and TimeSpan become strings. Any other value passes through unchanged.
        /// </summary>
        static object Normal(object value) {
            if (value == DBNull.Value) return null;
            if (value is DateTime) return ((DateTime)value).ToString("o");
            if (value is DateTimeOffset) return ((DateTimeOffset)value).ToString("o");
            if (value is byte[]) return Convert.ToBase64String((byte[])value);
            if (value is Guid || value is TimeSpan) return value.ToString();
            return value;
        }
        /// <summary>
        /// Runs the command with a 30-second timeout and returns columns, rows, row_count and
        /// truncated. Rows are read until the limit is reached or the running UTF-8 size of the
        /// encoded rows passes 180000 bytes. truncated is true only when a further row actually
        /// existed. With limit 1, a single-row result returns truncated false, while a two-row
        /// result returns one row and truncated true.
        /// </summary>
        static async Task<Dictionary<string, object>> Read(SqlCommand command, int limit, CancellationToken token) {
            command.CommandTimeout = 30;
            using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false)) {
                var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                var rows = new List<object[]>();
                var truncated = false;
                long utf8Bytes = 0;
                while (await reader.ReadAsync(token).ConfigureAwait(false)) {
                    var row = Enumerable.Range(0, reader.FieldCount)
                        .Select(i => Normal(reader.GetValue(i))).ToArray();
                    // Each row is normalized first and then measured as encoded text, so the byte
                    // cap tracks the size of the response and not the raw column sizes.
                    utf8Bytes += Encoding.UTF8.GetByteCount(Data.Encode(row));
                    // The size is added before this check, so the row that pushes the total past
                    // 180000 bytes is counted but never stored.
                    if (rows.Count == limit || utf8Bytes > 180000) { truncated = true; break; }
                    rows.Add(row);
                }
                return Data.Object("columns", names, "rows", rows.ToArray(),
                                   "row_count", rows.Count, "truncated", truncated);
            }
        }
        /// <summary>
        /// Turns the "rows" entry of a Read response back into object arrays so callers can index
        /// columns by position.
        /// </summary>
        static object[][] Rows(Dictionary<string, object> response) {
            return Data.Items(response, "rows").Select(row => ((IEnumerable<object>)row).ToArray()).ToArray();
        }
        /// <summary>
        /// Picks a server, proves it is reachable with Windows authentication, and reports its
        /// name, the login and its online user databases. With no server in the payload or config,
        /// it probes up to 16 candidates against master with a 3-second timeout and requires
        /// exactly one success. The config is updated only after the identity query succeeds.
        /// </summary>
        static async Task<Dictionary<string, object>> Connect(Dictionary<string, object> config, Dictionary<string, object> payload, CancellationToken token) {
            var requested = Data.Text(payload, "server", Data.Text(config, "sql_server", ""));
            if (requested == "") {
                var discovered = new List<string>();
                var attempts = new List<string>();
                foreach (var candidate in Candidates().Take(16)) {
                    try {
                        // Local candidates are trusted for the certificate check, so a self-signed
                        // local instance can still answer the probe.
                        var candidateConfig = Data.Object("sql_server", candidate,
                            "sql_trusted_server", IsLocalServer(candidate) ? candidate : "");
                        // The opened connection is disposed at once; only the fact that it opened
                        // counts.
                        using (await Open(candidateConfig, "master", token, 3).ConfigureAwait(false)) discovered.Add(candidate);
                    } catch (OperationCanceledException) {
                        throw;
                    } catch (Exception exc) { attempts.Add(candidate + ": " + exc.Message); }
                }
                // Zero successes report every candidate's error, while two or more require the
                // user to choose, so the agent never picks among several reachable servers on its
                // own.
                if (discovered.Count != 1) throw new InvalidOperationException(
                    discovered.Count > 1 ? "Birden fazla SQL sunucusu var; hedef secilmeli." :
                    "Windows SQL baglantisi dogrulanamadi. " + string.Join(" | ", attempts));
                requested = discovered[0];
            }
            // The ternary binds looser than ||, so the server is trusted when the payload sets
            // trust_certificate or when it is local, and otherwise gets "".
            var probeConfig = Data.Object("sql_server", requested,
                "sql_trusted_server", Data.Flag(payload, "trust_certificate") || IsLocalServer(requested) ? requested : "");
            using (var connection = await Open(probeConfig, "master", token).ConfigureAwait(false)) {
                Dictionary<string, object> identity;
                // Reports the server's own name and the login that actually authenticated, which
                // can differ from the endpoint text the user typed.
                using (var identityCommand = new SqlCommand("SELECT CONVERT(nvarchar(128), SERVERPROPERTY('ServerName')), ORIGINAL_LOGIN()", connection))
                    identity = await Read(identityCommand, 1, token).ConfigureAwait(false);
                Dictionary<string, object> databases;
                string warning = "";
                using (var command = new SqlCommand(DatabaseListSql, connection)) {
                    // A failure to list databases does not fail the connection. It becomes
                    // database_warning with an empty list, while cancellation is still rethrown.
                    try { databases = await Read(command, 10000, token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception exc) {
                        databases = Data.Object("rows", new object[0][], "truncated", false);
                        warning = exc.Message;
                    }
                }
                // A saved company source belongs to the previous server, so it is dropped when the
                // endpoint changes. The comparison ignores case, so a change only in letter case
                // keeps it.
                if (!string.Equals(requested, Data.Text(config, "sql_server", ""), StringComparison.OrdinalIgnoreCase))
                    config.Remove("company_source");
                // Written only after the probe and identity query succeed, so a failed connect
                // leaves the earlier server in place.
                config["sql_server"] = requested;
                config["sql_trusted_server"] = probeConfig["sql_trusted_server"];
                // The identity SELECT has no FROM or WHERE, so it always returns exactly one row.
                var identityRow = Rows(identity)[0];
                return Data.Object("endpoint", requested, "server", identityRow[0],
                    "login", identityRow[1], "authentication", "windows",
                    "databases", Rows(databases).Select(row => row[0]).ToArray(),
                    "database_warning", warning, "truncated",
                    Data.Flag(databases, "truncated"));
            }
        }
        /// <summary>
        /// Lists every user table with its character columns (system type ids 167, 175, 231 and
        /// 239: varchar, char, nvarchar, nchar) in the payload's database. Columns are grouped per
        /// schema and table, in column_id order.
        /// </summary>
        static async Task<Dictionary<string, object>> Catalog(Dictionary<string, object> config, Dictionary<string, object> payload, CancellationToken token) {
            var database = Data.Text(payload, "database", "");
            using (var connection = await Open(config, database, token).ConfigureAwait(false))
            using (var command = new SqlCommand(@"SELECT s.name, t.name, c.name FROM sys.tables t
JOIN sys.schemas s ON s.schema_id = t.schema_id JOIN sys.columns c ON c.object_id = t.object_id
WHERE t.is_ms_shipped = 0 AND c.system_type_id IN (167,175,231,239) ORDER BY s.name,t.name,c.column_id", connection)) {
                var response = await Read(command, 1000, token).ConfigureAwait(false);
                // A partial catalog would hide tables, so crossing the 1000-column cap is an error
                // instead of a truncated result.
                if (Data.Flag(response, "truncated")) throw new InvalidOperationException("Katalog cok buyuk; mukellef kaynaginin veritabanini secin.");
                // GroupBy keeps the order in which groups first appear, so the tables stay in the
                // query's schema and table order.
                var tables = Rows(response).GroupBy(row => Tuple.Create((string)row[0], (string)row[1])).Select(group => Data.Object(
                    "schema", group.Key.Item1, "table", group.Key.Item2, "columns", group.Select(row => row[2]).ToArray())).ToArray();
                return Data.Object("database", database, "tables", tables);
            }
        }
        /// <summary>
        /// Wraps a name in brackets and doubles any ']', so "a]b" becomes "[a]]b]". Names must be
        /// 1–128 characters with no control characters.
        /// </summary>
        static string Quote(string value) {
            if (value.Length == 0 || value.Length > 128 || value.Any(char.IsControl)) throw new ArgumentException("SQL alan adi gecersiz.");
            return "[" + value.Replace("]", "]]") + "]";
        }
        /// <summary>
        /// Reads distinct, trimmed, non-empty company names from a chosen column. The source comes
        /// from the payload, or else from config.company_source, and must hold exactly database,
        /// schema, table and name_column. A fresh Catalog call confirms that this table and
        /// character column still exist before any name is read. On success the source is saved
        /// into config.
        /// </summary>
        static async Task<Dictionary<string, object>> Companies(Dictionary<string, object> config, Dictionary<string, object> payload, CancellationToken token) {
            var source = payload.ContainsKey("source") ? Data.Map(payload, "source") : Data.Map(config, "company_source");
            if (source.Count != 4 || new[] { "database", "schema", "table", "name_column" }.Any(key => Data.Text(source, key, "") == ""))
                throw new ArgumentException("Mukellef kaynagi SQL katalogundan secilmeli.");
            // The source map doubles as the Catalog payload, because Catalog only reads its
            // "database" key.
            var catalog = await Catalog(config, source, token).ConfigureAwait(false);
            bool known = Data.Items(catalog, "tables").Cast<Dictionary<string, object>>().Any(table =>
                Data.Text(table, "schema", "") == Data.Text(source, "schema", "") &&
                Data.Text(table, "table", "") == Data.Text(source, "table", "") &&
                Data.Items(table, "columns").Contains(Data.Text(source, "name_column", "")));
            if (!known) throw new ArgumentException("Mukellef kaynagi guncel katalogda bulunamadi.");
            var column = Quote(Data.Text(source, "name_column", ""));
            var table = Quote(Data.Text(source, "schema", "")) + "." + Quote(Data.Text(source, "table", ""));
            // TOP (1001) with a read limit of 1000 lets Read detect and flag more than 1000
            // companies.
            using (var connection = await Open(config, Data.Text(source, "database", ""), token).ConfigureAwait(false))
            using (var command = new SqlCommand("SELECT DISTINCT TOP (1001) LTRIM(RTRIM(" + column + ")) AS company_name FROM " + table +
                " WHERE " + column + " IS NOT NULL AND LTRIM(RTRIM(" + column + ")) <> N'' ORDER BY company_name", connection)) {
                var response = await Read(command, 1000, token).ConfigureAwait(false);
                // The source is saved only after the query succeeds, so a later call with no
                // payload source reuses a source that was known to work.
                config["company_source"] = source;
                return Data.Object("companies", Rows(response).Select(row => Data.Object("name", row[0])).ToArray(),
                    "source", source, "server", Data.Text(config, "sql_server", ""),
                    "authentication", "windows", "read_at", Data.Now(),
                    "truncated", Data.Flag(response, "truncated"));
            }
        }
        /// <summary>
        /// Accepts free SQL only when it starts with SELECT or WITH, has no ';', has none of the
        /// listed keywords as whole words (including INTO, which blocks SELECT INTO) and is at most
        /// 8000 characters. The keyword check scans the whole text, string literals included. The
        /// command has no connection yet; Execute attaches one.
        /// </summary>
        public static SqlCommand ReadCommand(Dictionary<string, object> payload) {
            var sql = Data.Text(payload, "sql", "").Trim();
            if (sql.Length > 8000 || !Regex.IsMatch(sql, @"\A(SELECT|WITH)\b", RegexOptions.IgnoreCase) || sql.Contains(";") ||
                Regex.IsMatch(sql, @"\b(INSERT|UPDATE|DELETE|MERGE|DROP|ALTER|CREATE|TRUNCATE|EXEC(?:UTE)?|GRANT|REVOKE|DENY|BACKUP|RESTORE|DBCC|INTO)\b", RegexOptions.IgnoreCase))
                throw new ArgumentException("Bu gorev salt okunur SQL sorgusu icindir.");
            var parameters = Data.Items(payload, "params");
            // Up to 100 values are allowed, so names run from @p0 to @p99. This matches the
            // two-digit @p\d{1,2} pattern in ScopedReadTableCommand.
            if (parameters.Length > 100) throw new ArgumentException("SQL parametre sayisi gecersiz.");
            var command = new SqlCommand(sql);
            try {
                // Parameters are positional: the i-th element of params binds to @p{i}. Values go
                // through AddParameter's type checks.
                for (var i = 0; i < parameters.Length; i++) AddParameter(command, "@p" + i, parameters[i]);
                return command;
            } catch { command.Dispose(); throw; }
        }

        // Explicit read scope: user database, schema and table are never
        // inferred. sys/INFORMATION_SCHEMA are rejected.
        static string ScopedReadTableSql(bool hasExternalColumn) {
            // Counts user tables with exactly this schema and table name. The is_external filter
            // is added only when the capability probe found that column in sys.tables.
            return "SELECT COUNT(*) FROM sys.tables AS t\r\n" +
                "JOIN sys.schemas AS s ON s.schema_id = t.schema_id\r\n" +
                "WHERE s.name = @schema AND t.name = @table AND t.type = 'U'\r\n" +
                "AND t.is_ms_shipped = 0" + (hasExternalColumn ? " AND t.is_external = 0" : "");
        }
        /// <summary>
        /// Returns -1 when sys.tables is unknown or has no columns. Otherwise it returns how many
        /// columns of sys.tables are named is_external, which is 0 or 1.
        /// </summary>
        internal static SqlCommand ScopedReadCatalogCommand() {
            return new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(N'sys.tables') IS NULL OR COUNT(*) = 0 THEN -1\r\n" +
                "ELSE COUNT(CASE WHEN name = N'is_external' THEN 1 END) END\r\n" +
                "FROM sys.all_columns WHERE object_id = OBJECT_ID(N'sys.tables')") {
                CommandTimeout = 30
            };
        }
        /// <summary>
        /// Accepts only an int of 0 or 1. A -1 from the probe, a null or any other value stops the
        /// read before the table check runs.
        /// </summary>
        internal static bool ScopedReadHasExternalColumn(object count) {
            if (!(count is int) || ((int)count != 0 && (int)count != 1))
                throw new ArgumentException("SQL tablo katalog yetenekleri dogrulanamadi; okuma yapilmadi.");
            return (int)count == 1;
        }
        internal static SqlCommand ScopedReadTableCommand(
            Dictionary<string, object> payload, bool hasExternalColumn = true) {
            if (!payload.ContainsKey("source_table")) return null;
            var source = Data.Map(payload, "source_table");
            if (source.Count != 2 || !source.ContainsKey("schema") ||
                !source.ContainsKey("table") || !(source["schema"] is string) ||
                !(source["table"] is string)) throw new ArgumentException(
                    "Okuma tablosu ve semasi acikca secilmeli.");
            var schema = (string)source["schema"];
            var table = (string)source["table"];
            // Field rejects names containing brackets or other characters outside its whitelist,
            // so fq is a plain "[schema].[table]". Regex.Escape then makes it match literally.
            var fq = Field(schema) + "." + Field(table);
            // Compared ignoring case, so "SYS" and "Information_Schema" are rejected too.
            if (string.Equals(schema, "sys", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(schema, "information_schema", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Sistem nesneleri personel okuma kapsamina girmez.");
            // One bracketed identifier with Field's character set and no ']' inside, so a quoted
            // name cannot end early.
            var id = @"\[[\p{L}_][\p{L}\p{N}_$ ]{0,127}\]";
            var predicate = id + @" (?:(?:=|<>|>=|<=|>|<) @p\d{1,2}|IS (?:NOT )?NULL)";
            var order = id + @" (?:ASC|DESC)";
            // Spacing is exact: single spaces and ", " separators only. "SELECT TOP (50) [A], [B]
            // FROM [dbo].[T] WHERE [Id] > @p0 ORDER BY [A] ASC" matches, while tabs, newlines,
            // functions or joins do not.
            var pattern = @"\ASELECT TOP \(([1-9]\d{0,2})\) " + id + @"(?:, " + id +
                @")* FROM " + Regex.Escape(fq) + @"(?: WHERE " + predicate +
                @"(?: AND " + predicate + @")*)?(?: ORDER BY " + order +
                @"(?:, " + order + @")*)?\z";
            // The raw payload text is matched without trimming, unlike ReadCommand, so leading or
            // trailing spaces make the match fail.
            var match = Regex.Match(Data.Text(payload, "sql", ""), pattern,
                RegexOptions.CultureInvariant);
            // The pattern already rules out TOP (0) and more than three digits; this also caps the
            // row count at 200.
            if (!match.Success || int.Parse(match.Groups[1].Value,
                    CultureInfo.InvariantCulture) > 200)
                throw new ArgumentException("Okuma sorgusu secilen tek tabloyla uyusmuyor.");
            // Built assuming the is_external column exists; Execute replaces CommandText once the
            // capability probe has answered.
            var scoped = new SqlCommand(ScopedReadTableSql(hasExternalColumn)) { CommandTimeout = 30 };
            scoped.Parameters.Add(new SqlParameter("@schema", SqlDbType.NVarChar, 128) { Value = schema });
            scoped.Parameters.Add(new SqlParameter("@table", SqlDbType.NVarChar, 128) { Value = table });
            return scoped;
        }
        /// <summary>
        /// Exactly one matching row is required; zero means the name is not a plain user table in
        /// this database.
        /// </summary>
        internal static void RequireScopedReadTable(object count) {
            if (!(count is int) || (int)count != 1)
                throw new ArgumentException("Okuma hedefi secili veritabaninda normal kullanici tablosu degil.");
        }
        /// <summary>
        /// Binds only null, string, bool, int, long, decimal or double. Null becomes DBNull, and
        /// NaN or infinite doubles are rejected. AddWithValue infers the SQL type from the CLR
        /// type.
        /// </summary>
        static void AddParameter(SqlCommand command, string name, object value) {
            if (value != null && !(value is string) && !(value is bool) && !(value is int) &&
                !(value is long) && !(value is decimal) && !(value is double)) throw new ArgumentException("SQL parametre degeri gecersiz.");
            if (value is double && (double.IsInfinity((double)value) || double.IsNaN((double)value))) throw new ArgumentException("SQL sayisal degeri gecersiz.");
            command.Parameters.AddWithValue(name, value ?? (object)DBNull.Value);
        }
        // ETA reference fields are ANSI; binding them as varchar avoids an
        // implicit nvarchar conversion on the column side.
        static void AddAnsi(SqlCommand command, string name, string value) {
            // No size is set, so the provider sizes each varchar parameter from its value. Null
            // becomes DBNull.
            command.Parameters.Add(new SqlParameter(name, SqlDbType.VarChar) {
                Value = value ?? (object)DBNull.Value
            });
        }
        /// <summary>
        /// Stricter than Quote: the name must start with a letter or underscore and may contain
        /// only letters, digits, '_', '$' and spaces, up to 128 characters. It therefore never
        /// contains ']', and the quoting is a plain wrap.
        /// </summary>
        static string Field(string name) {
            if (!Regex.IsMatch(name, @"\A[\p{L}_][\p{L}\p{N}_$ ]{0,127}\z")) throw new ArgumentException("SQL alan adi gecersiz.");
            return Quote(name);
        }
        public static SqlCommand WriteCommand(Dictionary<string, object> payload, Dictionary<string, object> currentScope) {
            var scope = Data.Map(payload, "scope");
            // Comparing text values means a scope that was removed (null) or changed in any of
            // these keys is refused before anything else is checked.
            if (currentScope == null || scope.Count == 0 || new[] { "id", "database", "schema", "table", "max_rows", "expires_at", "authorization" }.Any(key => Data.Text(scope, key, "") != Data.Text(currentScope, key, ""))
                    || !Data.Items(scope, "operations").SequenceEqual(Data.Items(currentScope, "operations")))
                throw new ArgumentException("Yazma hedefi kaldirilmis veya degismis.");
            // The payload cannot carry its own SQL or target; the table can only come from the
            // approved scope.
            if (new[] { "sql", "params", "database", "schema", "table" }.Any(payload.ContainsKey))
                throw new ArgumentException("Yazma hedefi gorev kapsamindan alinir.");
            // Session-authorized scopes skip the expiry check; every other scope needs an
            // expires_at in the future.
            if (Data.Text(scope, "authorization", "") != "session") {
                DateTimeOffset expires;
                if (!DateTimeOffset.TryParse(Data.Text(scope, "expires_at", ""), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expires) || expires <= DateTimeOffset.UtcNow)
                    throw new ArgumentException("Yazma hedefinin suresi dolmus.");
            }
            var fqtable = Field(Data.Text(scope, "schema", "")) + "." + Field(Data.Text(scope, "table", ""));
            var database = Data.Text(scope, "database", "");
            var schema = Data.Text(scope, "schema", "");
            var operation = Data.Text(payload, "operation", "");
            // The database rule allows '.' and '-', which Field does not, and the system databases
            // and schemas are refused in any letter case.
            if (!Regex.IsMatch(database, @"\A[\p{L}\p{N}_$ .-]{1,128}\z") || new[] { "master", "model", "msdb", "tempdb" }.Contains(database.ToLowerInvariant()) || new[] { "sys", "information_schema" }.Contains(schema.ToLowerInvariant())) throw new ArgumentException("Yazma hedefi gecersiz.");
            int expected, maximum;
            // expected_rows must be between 1 and max_rows, and max_rows between 1 and 500. With
            // max_rows "20", an expected_rows of 0 or 21 fails. The operation must be allowed by
            // the scope, and an insert must expect exactly one row.
            if (!int.TryParse(Data.Text(payload, "expected_rows", ""), out expected) || !int.TryParse(Data.Text(scope, "max_rows", ""), out maximum) || maximum < 1 || maximum > 500 || expected < 1 || expected > maximum ||
                    !new[] { "insert", "update", "delete" }.Contains(operation) || !Data.Items(scope, "operations").Contains(operation) ||
                    (operation == "insert" && expected != 1)) throw new ArgumentException("Yazma gorevi kapsamla uyusmuyor.");
            var evidence = Data.Map(payload, "evidence");
            // Unlike VoucherCommand, only the count of prior_months_checked is enforced here, not
            // which months they are.
            if (Data.Text(evidence, "company", "") == "" || Data.Text(evidence, "period", "") == "" ||
                Data.Items(evidence, "prior_months_checked").Length != 2 || !Data.Flag(evidence, "duplicate_check"))
                throw new ArgumentException("Yazma kaniti eksik.");
            var command = new SqlCommand();
            try {
                var values = Data.Map(payload, "values");
                var where = Data.Map(payload, "where");
                // Inserts and updates need 1–100 values; a delete ignores any values it was given.
                if (operation != "delete" && (values.Count < 1 || values.Count > 100)) throw new ArgumentException("Yazilacak alanlar gecersiz.");
                // Updates and deletes need 1–100 WHERE entries, so they can never touch every row
                // without a filter.
                if (operation != "insert" && (where.Count < 1 || where.Count > 100)) throw new ArgumentException("Satir secimi gecersiz.");
                var sets = new List<string>();
                var columns = new List<string>();
                var insertValues = new List<string>();
                foreach (var item in operation == "delete" ? new Dictionary<string, object>() : values) {
                    // Names come from the running parameter count, so @v and @w never collide. Two
                    // values give @v0 and @v1, and the first WHERE parameter is then @w2.
                    var parameter = "@v" + command.Parameters.Count;
                    var column = Field(item.Key);
                    AddParameter(command, parameter, item.Value);
                    sets.Add(column + " = " + parameter);
                    columns.Add(column);
                    insertValues.Add(parameter);
                }
                var predicates = new List<string>();
                foreach (var item in operation == "insert" ? new Dictionary<string, object>() : where) {
                    var column = Field(item.Key);
                    // A null WHERE value becomes "IS NULL" with no parameter, since "= NULL" would
                    // match nothing. The next parameter number does not advance.
                    if (item.Value == null) predicates.Add(column + " IS NULL");
                    else {
                        var parameter = "@w" + command.Parameters.Count;
                        AddParameter(command, parameter, item.Value);
                        predicates.Add(column + " = " + parameter);
                    }
                }
                // An insert has no WHERE. An update becomes "UPDATE t SET a = @v0 WHERE b = @w1",
                // and a delete drops the SET part. Predicates are always joined with AND.
                command.CommandText = operation == "insert" ? "INSERT INTO " + fqtable + " (" + string.Join(", ", columns) +
                    ") VALUES (" + string.Join(", ", insertValues) + ")" :
                    (operation == "update" ? "UPDATE " + fqtable + " SET " + string.Join(", ", sets) : "DELETE FROM " + fqtable) +
                    " WHERE " + string.Join(" AND ", predicates);
                return command;
            } catch { command.Dispose(); throw; }
        }
        /// <summary>
        /// Reads a money field that must be an int, long, decimal or finite double. It converts the
        /// value to decimal and requires 0 ≤ value ≤ 999999999999.99 with at most two decimal
        /// places, so 10.5 passes and 10.005 is rejected.
        /// </summary>
        static decimal VoucherMoney(Dictionary<string, object> data, string key) {
            object value; if (!data.TryGetValue(key, out value) ||
                (!(value is int) && !(value is long) && !(value is decimal) &&
                 !(value is double)) || (value is double &&
                 (double.IsNaN((double)value) || double.IsInfinity((double)value))))
                throw new ArgumentException("Fis tutari sayisal ve sonlu olmali.");
            decimal parsed;
            // A double too large for decimal, such as 1e30, raises OverflowException here, which
            // is turned into a validation error.
            try { parsed = Convert.ToDecimal(value, CultureInfo.InvariantCulture); }
            catch (OverflowException) { throw new ArgumentException("Fis tutari sayisal siniri asiyor."); }
            if (parsed < 0 || parsed > 999999999999.99m || decimal.Round(parsed, 2) != parsed)
                throw new ArgumentException("Fis tutari negatif olamaz ve kurus hassasiyetinde olmali.");
            return parsed;
        }
        /// <summary>
        /// Requires a non-blank string of at most `maximum` characters with no control characters.
        /// The value is returned untrimmed, so surrounding spaces are kept and written as given.
        /// </summary>
        static string VoucherText(Dictionary<string, object> data, string key, int maximum) {
            object value; if (!data.TryGetValue(key, out value) || !(value is string) ||
                string.IsNullOrWhiteSpace((string)value) || ((string)value).Length > maximum ||
                ((string)value).Any(char.IsControl))
                throw new ArgumentException("Fis metin alani eksik veya gecersiz: " + key);
            return (string)value;
        }
        public static SqlCommand VoucherCommand(Dictionary<string, object> payload, Dictionary<string, object> currentScope) {
            var scope = Data.Map(payload, "scope");
            // Same scope-equality check as WriteCommand, so a removed or changed scope stops the
            // voucher before any validation.
            if (currentScope == null || scope.Count == 0 || new[] { "id", "database", "schema", "table", "max_rows", "expires_at", "authorization" }.Any(key => Data.Text(scope, key, "") != Data.Text(currentScope, key, ""))
                    || !Data.Items(scope, "operations").SequenceEqual(Data.Items(currentScope, "operations")))
                throw new ArgumentException("Yazma hedefi kaldirilmis veya degismis.");
            // Only scope, voucher, voucher_no and evidence may be present, so no target or SQL can
            // come in through the payload.
            if (payload.Keys.Any(key => !new[] { "scope", "voucher", "voucher_no", "evidence" }.Contains(key)))
                throw new ArgumentException("Fis hedefi ve satirlari onayli kapsama bagli olmali.");
            if (Data.Text(scope, "authorization", "") != "session") {
                DateTimeOffset expires;
                if (!DateTimeOffset.TryParse(Data.Text(scope, "expires_at", ""), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expires) || expires <= DateTimeOffset.UtcNow)
                    throw new ArgumentException("Yazma hedefinin suresi dolmus.");
            }
            var database = Data.Text(scope, "database", "");
            var schema = Data.Text(scope, "schema", "");
            int maximum;
            // Besides the WriteCommand-style target checks, the scope id must be non-blank and the
            // scope must allow "insert".
            if (string.IsNullOrWhiteSpace(Data.Text(scope, "id", "")) || !Regex.IsMatch(database, @"\A[\p{L}\p{N}_$ .-]{1,128}\z") ||
                new[] { "master", "model", "msdb", "tempdb" }.Contains(database.ToLowerInvariant()) ||
                new[] { "sys", "information_schema" }.Contains(schema.ToLowerInvariant()) ||
                !int.TryParse(Data.Text(scope, "max_rows", ""), out maximum) || maximum < 1 || maximum > 500 ||
                !Data.Items(scope, "operations").Contains("insert"))
                throw new ArgumentException("Fis ekleme hedefi gecersiz.");
            var voucher = Data.Map(payload, "voucher");
            var evidence = Data.Map(payload, "evidence");
            // A voucher without ruleVersion follows the older rules; any value other than "2.1.0"
            // is rejected.
            var ruleV21 = Data.Text(voucher, "ruleVersion", "") == "2.1.0";
            if (voucher.ContainsKey("ruleVersion") && !ruleV21)
                throw new ArgumentException("Fis kural surumu desteklenmiyor.");
            // batchId must be a hyphenated GUID in "D" form, so the seal built from it always has
            // the same 42-character shape.
            var batchId = VoucherText(voucher, "batchId", 36);
            var voucherNo = VoucherText(payload, "voucher_no", 80);
            Guid batchGuid;
            if (!Guid.TryParseExact(batchId, "D", out batchGuid))
                throw new ArgumentException("Fis batch muhru gecersiz.");
            var seal = "[DNK:" + batchId + "]";
            VoucherText(voucher, "firmId", 80);
            // The header description must hold exactly one seal-shaped token, and it must be this
            // batch's seal; a second or foreign seal is refused.
            var headerSeals = Regex.Matches(VoucherText(voucher, "description", 2000), @"\[DNK:[a-fA-F0-9-]{36}\]");
            if (VoucherText(voucher, "voucherType", 20) != "mahsup" || headerSeals.Count != 1 || headerSeals[0].Value != seal)
                throw new ArgumentException("Fis turu veya baslik muhru gecersiz.");
            var voucherDateText = VoucherText(voucher, "voucherDate", 10);
            var period = VoucherText(voucher, "period", 7);
            DateTime voucherDate;
            // The date must be exactly yyyy-MM-dd, and its year-month must equal both the
            // voucher's period and the evidence period.
            if (!DateTime.TryParseExact(voucherDateText, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out voucherDate) ||
                voucherDate.ToString("yyyy-MM", CultureInfo.InvariantCulture) != period ||
                Data.Text(evidence, "period", "") != period)
                throw new ArgumentException("Fis tarihi ve kanit donemi uyusmuyor.");
            var monthStart = new DateTime(voucherDate.Year, voucherDate.Month, 1);
            // Rule 2.1.0 accepts only the last day of the month; the 30th of a 31-day month is
            // rejected.
            if (ruleV21 && voucherDate != monthStart.AddMonths(1).AddDays(-1))
                throw new ArgumentException("Aylik mahsup tarihi ay sonu olmali.");
            // Year 1 is refused because AddMonths(-2) below would fall before DateTime.MinValue
            // and throw.
            if (monthStart.Year < 2) throw new ArgumentException("Fis donemi desteklenmiyor.");
            // For a voucher in month M the list holds M-2 and then M-1 as "yyyy-MM", which is
            // already ascending string order.
            var priorMonths = new[] { monthStart.AddMonths(-2).ToString("yyyy-MM", CultureInfo.InvariantCulture),
                                      monthStart.AddMonths(-1).ToString("yyyy-MM", CultureInfo.InvariantCulture) };
            // The evidence months are sorted as strings before comparison, so they may arrive in
            // either order but must be exactly those two months.
            if (string.IsNullOrWhiteSpace(Data.Text(evidence, "company", "")) || !Data.Flag(evidence, "duplicate_check") ||
                !Data.Items(evidence, "prior_months_checked").OrderBy(item => Convert.ToString(item))
                    .SequenceEqual(priorMonths.Cast<object>()))
                throw new ArgumentException("Onceki iki takvim ayi veya mukerrerlik kaniti eksik.");
            var lines = Data.Items(voucher, "lines");
            var hasSource = voucher.ContainsKey("sourceDocument");
            var source = Data.Map(voucher, "sourceDocument");
            // Without a source invoice, duplicates are keyed on voucher_no and the voucher date,
            // with no tax id.
            var documentNo = voucherNo;
            var documentTaxId = "";
            var documentDate = voucherDate;
            if (hasSource) {
                // A source document is accepted only as an invoice whose belgeTuru is "FAT".
                if (Data.Text(source, "type", "") != "invoice" || Data.Text(voucher, "belgeTuru", "") != "FAT")
                    throw new ArgumentException("Fatura kaynak belge turu gecersiz.");
                documentNo = VoucherText(source, "number", 80);
                documentTaxId = VoucherText(source, "counterpartyTaxId", 11);
                // The counterparty id must be 10 or 11 digits; VoucherText has already capped it
                // at 11 characters.
                if (!Regex.IsMatch(documentTaxId, @"\A[0-9]{10,11}\z") ||
                    !DateTime.TryParseExact(VoucherText(source, "issueDate", 10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out documentDate))
                    throw new ArgumentException("Fatura kaynak tarihi veya karsi taraf kimligi gecersiz.");
            }
            // SQL Server allows at most 2100 parameters per request. Six shared parameters (eight
            // with a source invoice) are reserved, and each line uses five, or ten under rule
            // 2.1.0. That caps rule 2.1.0 at (2100 - 6) / 10 = 209 lines and the older rules at
            // 2094 / 5 = 418. Lines are also capped by max_rows and need at least two.
            if (lines.Length < 2 || lines.Length > maximum || lines.Length > (2100 - (hasSource ? 8 : 6)) / (ruleV21 ? 10 : 5))
                throw new ArgumentException("Fis satir sayisi hedef sinirini asiyor.");
            var command = new SqlCommand { CommandTimeout = 5 };
            try {
                var beltur = Data.Text(voucher, "belgeTuru", "");
                // Unknown belgeTuru values fall back to "FAT", and that value is what gets written
                // to MUHFISBELTUR and MUHHARBELTUR.
                if (beltur != "FAT" && beltur != "DEK") beltur = "FAT";
                var kaynak = beltur == "DEK" ? 4 : 3;
                // Money is bound as decimal(28,9), which holds the two-decimal amounts from
                // VoucherMoney without rounding.
                Action<string, decimal> addMoney = (name, value) => command.Parameters.Add(
                    new SqlParameter(name, SqlDbType.Decimal) { Precision = 28, Scale = 9, Value = value });
                command.Parameters.Add(new SqlParameter("@date", SqlDbType.DateTime) { Value = voucherDate });
                // @voucher holds the invoice number when there is a source document and voucher_no
                // otherwise; DocumentDuplicateSql matches on it.
                AddAnsi(command, "@voucher", documentNo);
                if (hasSource) {
                    AddAnsi(command, "@documentTaxId", documentTaxId);
                    command.Parameters.Add(new SqlParameter("@documentDate", SqlDbType.DateTime) { Value = documentDate });
                }
                AddAnsi(command, "@seal", seal);
                AddAnsi(command, "@beltur", beltur);
                AddParameter(command, "@kaynak", kaynak);
                decimal debitTotal = 0, creditTotal = 0;
                var rows = new List<string>();
                var bankChecks = new List<string>();
                if (ruleV21 && beltur == "DEK")
                    AddAnsi(command, "@bankAccount", VoucherText(Data.Map(voucher, "group"), "bankAccount", 40));
                for (var i = 0; i < lines.Length; i++) {
                    var line = lines[i] as Dictionary<string, object>;
                    // lineNo is compared as text and must be 1, 2, 3… in array order; a gap,
                    // repeat or reordering is refused.
                    if (line == null || Data.Text(line, "lineNo", "") != (i + 1).ToString(CultureInfo.InvariantCulture))
                        throw new ArgumentException("Fis satir sirasi gecersiz.");
                    var account = VoucherText(line, "accountCode", 40);
                    var text = VoucherText(line, "description", ruleV21 ? 240 : 80);
                    var lineSeals = Regex.Matches(text, @"\[DNK:[a-fA-F0-9-]{36}\]");
                    // Older-rule lines must carry the batch seal inside their 80-character
                    // description. Rule 2.1.0 lines instead write the seal into the third extra
                    // text column through @seal.
                    if (!ruleV21 && (lineSeals.Count != 1 || lineSeals[0].Value != seal))
                        throw new ArgumentException("Fis satir muhru batch ile uyusmuyor.");
                    var debit = VoucherMoney(line, "debit");
                    var credit = VoucherMoney(line, "credit");
                    // Each line posts to exactly one side: one of debit or credit must be positive
                    // and the other zero.
                    if ((debit == 0 && credit == 0) || (debit > 0 && credit > 0))
                        throw new ArgumentException("Fis satiri tek yonlu ve sifirdan buyuk olmali.");
                    debitTotal += debit;
                    creditTotal += credit;
                    // 1 marks a debit and 2 a credit; ReadBackVoucher checks MUHHARBATIPI against
                    // the same mapping.
                    var direction = debit > 0 ? 1 : 2;
                    var amount = debit > 0 ? debit : credit;
                    var prefix = "@l" + i.ToString(CultureInfo.InvariantCulture);
                    AddParameter(command, prefix + "no", i + 1);
                    AddAnsi(command, prefix + "acc", account);
                    AddParameter(command, prefix + "bt", direction);
                    addMoney(prefix + "tut", amount);
                    // Rule 2.1.0 splits a description into 80-character pieces: characters 0–79 go
                    // here, 80–159 into txt1, 160 onward into txt2. A 200-character text gives
                    // pieces of 80, 80 and 40.
                    AddAnsi(command, prefix + "txt", ruleV21 ? text.Substring(0, Math.Min(80, text.Length)) : text);
                    var dateParameter = "@date";
                    var documentParameter = "@voucher";
                    // Without a source invoice, the older rules write an empty SQL literal as the
                    // tax id instead of binding a parameter.
                    var taxParameter = hasSource ? "@documentTaxId" : "''";
                    var extraText = "'', '', ''";
                    var documentDateParameter = hasSource ? "@documentDate" : "@date";
                    if (ruleV21) {
                        DateTime sourceDate;
                        // Each rule 2.1.0 line needs its own source date, inside the voucher's
                        // period.
                        if (!DateTime.TryParseExact(VoucherText(line, "sourceDate", 10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out sourceDate) ||
                            sourceDate.ToString("yyyy-MM", CultureInfo.InvariantCulture) != period)
                            throw new ArgumentException("Hareket kaynak tarihi donemle uyusmuyor.");
                        var lineDocument = VoucherText(line, "documentNo", 80);
                        // The line's tax id is optional, but when given it must be 10 or 11
                        // digits.
                        var lineTaxId = Data.Text(line, "counterpartyTaxId", "");
                        if (lineTaxId != "" && !Regex.IsMatch(lineTaxId, @"\A[0-9]{10,11}\z"))
                            throw new ArgumentException("Hareket VKN/TCKN gecersiz.");
                        // With a source invoice, every line must repeat the invoice's date, number
                        // and tax id exactly.
                        if (hasSource && (sourceDate != documentDate || lineDocument != documentNo || lineTaxId != documentTaxId))
                            throw new ArgumentException("Hareket kaynak belgeyle uyusmuyor.");
                        command.Parameters.Add(new SqlParameter(prefix + "date", SqlDbType.DateTime) { Value = sourceDate });
                        AddAnsi(command, prefix + "doc", lineDocument);
                        AddAnsi(command, prefix + "tax", lineTaxId);
                        AddAnsi(command, prefix + "txt1", text.Length > 80 ? text.Substring(80, Math.Min(80, text.Length - 80)) : "");
                        AddAnsi(command, prefix + "txt2", text.Length > 160 ? text.Substring(160) : "");
                        // The line's own date, document number and tax id replace the shared
                        // parameters in this row's VALUES tuple.
                        dateParameter = documentDateParameter = prefix + "date";
                        documentParameter = prefix + "doc";
                        taxParameter = prefix + "tax";
                        extraText = prefix + "txt1, " + prefix + "txt2, @seal";
                        // For DEK vouchers, a line booked to the group's bank account adds a
                        // check. If MUHHAR already has a row for that account with the same
                        // trimmed, case-insensitive document number, the batch stops with error
                        // 51003.
                        if (beltur == "DEK" && account == Data.Text(Data.Map(voucher, "group"), "bankAccount", ""))
                            bankChecks.Add("IF EXISTS (SELECT 1 FROM MUHHAR WITH (UPDLOCK, HOLDLOCK) WHERE MUHHARMUHKOD=@bankAccount AND " +
                                "UPPER(LTRIM(RTRIM(MUHHAREVRAKNO)) COLLATE Latin1_General_100_BIN2)=UPPER(LTRIM(RTRIM(" + documentParameter +
                                ")) COLLATE Latin1_General_100_BIN2)) THROW 51003, 'TALDARIO_BANK_DOCUMENT_REVIEW_REQUIRED', 1; ");
                    }
                    // The tuple follows the MUHHAR column list position by position. @ref and
                    // @yevno are T-SQL variables declared later in the same batch, not client
                    // parameters.
                    rows.Add("(" + dateParameter + ", @ref, " + prefix + "no, " + prefix + "acc, " + prefix + "txt, " +
                        prefix + "bt, " + prefix + "tut, '', '', 0, '', " + documentParameter + ", '', " + extraText +
                        ", 0, '', 4, @yevno, 4, 0, @kaynak, 0, '', '', 0, 0, '19000101', '19000101', 0, 0, 0, 0, 0, 0, 0, 0, 0, " +
                        documentDateParameter + ", 0, '19000101', 0, 0, @beltur, " + taxParameter +
                        ", '', 0, '', '', '', '', 0, 0)");
                }
                // Total debit must be positive and equal total credit, and both must match the
                // totals stated in the voucher. Lines of 100 debit and 60 + 40 credit pass only if
                // totalDebit and totalCredit are both 100.
                if (debitTotal <= 0 || debitTotal != creditTotal ||
                    VoucherMoney(voucher, "totalDebit") != debitTotal || VoucherMoney(voucher, "totalCredit") != creditTotal)
                    throw new ArgumentException("Fis borc alacak taldario degil.");
                addMoney("@tot", debitTotal);
                // XACT_ABORT makes any error roll back the whole transaction, and waits on locks
                // end after 5000 ms. The batch refuses an existing seal (51000), a posted or
                // unclear invoice match (51001) and bank document matches (51003). It then
                // allocates @ref and @yevno as MAX + 1 under range locks. Under rule 2.1.0 it
                // moves @ref past MUHFISIPTAL's highest reference when that table exists (51002 if
                // it lacks MUHFISREFNO). @fisno continues the "MA-" sequence, for example
                // "MA-000041" becomes "MA-000042". The inserts follow, and @@ROWCOUNT is captured
                // into @writtenRows before the SET assignments, which would change it.
                command.CommandText =
                    "SET XACT_ABORT ON; SET LOCK_TIMEOUT 5000; IF EXISTS (SELECT 1 FROM MUHHAR WITH (UPDLOCK, HOLDLOCK) WHERE CHARINDEX(@seal, MUHHARACIKLAMA) > 0" +
                    (ruleV21 ? " OR MUHHARACIKLAMA3 = @seal" : "") +
                    ") BEGIN; THROW 51000, 'TALDARIO_VOUCHER_ALREADY_EXISTS', 1; END; " +
                    (hasSource ? DocumentDuplicateSql : "") +
                    string.Join("", bankChecks) +
                    "DECLARE @ref int, @yevno int, @fisno varchar(40); SELECT @ref = ISNULL(MAX(MUHFISREFNO), 0) + 1, " +
                    "@yevno = ISNULL(MAX(MUHFISYEVNO), 0) + 1 FROM MUHFIS WITH (UPDLOCK, HOLDLOCK); " +
                    (ruleV21 ? "IF OBJECT_ID(N'dbo.MUHFISIPTAL', N'U') IS NOT NULL BEGIN IF COL_LENGTH(N'dbo.MUHFISIPTAL', N'MUHFISREFNO') IS NULL " +
                        "THROW 51002, 'TALDARIO_CANCELLED_REF_SCHEMA_UNKNOWN', 1; EXEC sp_executesql N'SELECT @next = CASE WHEN ISNULL(MAX(MUHFISREFNO), 0) >= @next " +
                        "THEN MAX(MUHFISREFNO) + 1 ELSE @next END FROM dbo.MUHFISIPTAL WITH (UPDLOCK, HOLDLOCK)', N'@next int OUTPUT', @next=@ref OUTPUT; END; " : "") +
                    "SELECT @fisno = 'MA-' + RIGHT('000000' + CAST(ISNULL(MAX(TRY_CONVERT(int, SUBSTRING(MUHFISNO, 4, 20))), 0) + 1 AS varchar(10)), 6) " +
                    "FROM MUHFIS WITH (UPDLOCK, HOLDLOCK) WHERE MUHFISNO LIKE 'MA-%'; " +
                    "INSERT INTO MUHFIS (MUHFISTAR, MUHFISNO, MUHFISCINSI, MUHFISYEVNO, MUHFISREFNO, MUHFISKAYITONC, MUHFISBORCTOP, " +
                    "MUHFISALACAKTOP, MUHFISDOVBORCTOP, MUHFISDOVALACAKTOP, MUHFISMASMER, MUHFISOZELKOD1, MUHFISOZELKOD2, MUHFISOZELKOD3, " +
                    "MUHFISOZELFLAG, MUHFISKAYNAK, MUHFISBASFLAG, MUHFISMATATEFLAG, MUHFISHAZKOD, MUHFISHAZTAR, MUHFISHAZNOT, MUHFISKONTKOD, " +
                    "MUHFISKONTTAR, MUHFISKONTNOT, MUHFISONAYKOD, MUHFISONAYTAR, MUHFISONAYNOT, MUHFISSEVNO, MUHFISISYKOD, MUHFISDOVTAR, " +
                    "MUHFISDOVKOD, MUHFISDOVTUR, MUHFISDOVKUR, MUHFISKASDOVTOP, MUHFISTRNTAR, MUHFISTRNREFNO, MUHFISTRNTIPI, MUHFISTFRSFLAG, " +
                    "MUHFISBELTUR, MUHFISEKCHAR1, MUHFISEKCHAR2, MUHFISEKINT1, MUHFISEKINT2, MUHFISEKTUT1, MUHFISEKTUT2, MUHFISEDURUM, " +
                    "MUHFISSAAT, MUHFISEKCHAR3, MUHFISEKCHAR4, MUHFISEKCHAR5) VALUES (@date, @fisno, 4, @yevno, @ref, 4, @tot, @tot, 0, 0, " +
                    "'', '', '', '', 0, @kaynak, 0, 0, '01', @date, '', '01', @date, '', '01', @date, '', 1, 'MERKEZ', @date, '', '', 0, 0, " +
                    "@date, 0, 0, 0, @beltur, '', '', 0, 0, 0, 0, 0, '12:00', '', '', ''); " +
                    "INSERT INTO MUHHAR (MUHHARTAR, MUHHARREFNO, MUHHARSIRANO, MUHHARMUHKOD, MUHHARACIKLAMA, MUHHARBATIPI, MUHHARTUTAR, " +
                    "MUHHARDOVKOD, MUHHARDOVTUR, MUHHARDOVTUTAR, MUHHARMASMER, MUHHAREVRAKNO, MUHHAROZELKOD, MUHHARACIKLAMA1, " +
                    "MUHHARACIKLAMA2, MUHHARACIKLAMA3, MUHHARMIKTUT, MUHHARNO, MUHHARCINSI, MUHHARYEVNO, MUHHARKAYITONC, MUHHAROZELFLAG, " +
                    "MUHHARKAYNAK, MUHHARMATATEFLAG, MUHHAREKCHAR1, MUHHAREKCHAR2, MUHHAREKINT1, MUHHAREKINT2, MUHHAREKDATE1, " +
                    "MUHHAREKDATE2, MUHHAREKTUT1, MUHHAREKTUT2, MUHHAREKMIK1, MUHHAREKMIK2, MUHHAREKDOVTUT1, MUHHAREKDOVTUT2, " +
                    "MUHHAREKORAN1, MUHHAREKORAN2, MUHHARDOVKUR, MUHHAREVRAKTAR, MUHHARTFRSFLAG, MUHHARVADESİ, MUHHARVADEORAN, " +
                    "MUHHARVADETUTAR, MUHHARBELTUR, MUHHARVKNTCKNO, MUHHARTEVKOD, MUHHARTEVORAN, MUHHARISTISNAKOD, MUHHARSTKKOD, " +
                    "MUHHARSTKCINSI, MUHHARSTKBIRIM, MUHHARSTKFIYAT, MUHHARSTKINDTUT) VALUES " +
                    string.Join(", ", rows) +
                    (ruleV21 ? "; DECLARE @writtenRows int = @@ROWCOUNT; SET @writtenRef = @ref; SET @writtenNo = @fisno; SELECT @writtenRows;" :
                               "; SELECT @@ROWCOUNT;");
                if (ruleV21) {
                    // Read by Execute after the batch runs, so ReadBackVoucher can fetch exactly
                    // the header and lines this batch wrote.
                    command.Parameters.Add(new SqlParameter("@writtenRef", SqlDbType.Int) { Direction = ParameterDirection.Output });
                    command.Parameters.Add(new SqlParameter("@writtenNo", SqlDbType.VarChar, 40) { Direction = ParameterDirection.Output });
                }
                return command;
            } catch { command.Dispose(); throw; }
        }
        /// <summary>
        /// sys.columns reports max_length in bytes, so nvarchar and nchar lengths are halved to get
        /// characters: nvarchar with max_length 160 holds 80, and a required 81 throws. -1 means a
        /// MAX column and always passes. Any non-text type throws.
        /// </summary>
        internal static void RequireTextCapacity(string column, string sqlType, int bytes, int required) {
            var characters = sqlType == "nvarchar" || sqlType == "nchar" ? bytes / 2 : bytes;
            if (!new[] { "varchar", "char", "nvarchar", "nchar" }.Contains(sqlType) || (bytes != -1 && characters < required))
                throw new InvalidOperationException("ETA_TEXT_CAPACITY | " + column + " | veri kesilmedi");
        }
        // Rule 2.1.0 vouchers check the MUHHAR text column capacity inside the
        // transaction so that no value is ever silently truncated.
        static async Task CheckVoucherColumns(SqlConnection connection,
                                              SqlTransaction transaction,
                                              Dictionary<string, object> voucher,
                                              CancellationToken token) {
            // Holds the longest text each MUHHAR column must accept. MUHHARACIKLAMA3 needs 42
            // characters, the fixed length of "[DNK:" plus a 36-character GUID plus "]".
            var widths = new Dictionary<string, int>();
            widths["MUHHARACIKLAMA3"] = 42;
            foreach (var raw in Data.Items(voucher, "lines")) {
                var line = (Dictionary<string, object>)raw;
                var text = Data.Text(line, "description", "");
                // Mirrors the 80/80/rest description split used in VoucherCommand, so each piece
                // is checked against the column it will be written to.
                var parts = new[] { new KeyValuePair<string, int>("MUHHARACIKLAMA", Math.Min(80, text.Length)),
                    new KeyValuePair<string, int>("MUHHARACIKLAMA1", Math.Min(80, Math.Max(0, text.Length - 80))),
                    new KeyValuePair<string, int>("MUHHARACIKLAMA2", Math.Max(0, text.Length - 160)),
                    new KeyValuePair<string, int>("MUHHAREVRAKNO", Data.Text(line, "documentNo", "").Length),
                    new KeyValuePair<string, int>("MUHHARVKNTCKNO", Data.Text(line, "counterpartyTaxId", "").Length) };
                // Keeps the maximum across all lines, since one column definition must fit the
                // widest value.
                foreach (var part in parts) widths[part.Key] = widths.ContainsKey(part.Key) ? Math.Max(widths[part.Key], part.Value) : part.Value;
            }
            using (var schema = new SqlCommand(
                "SELECT c.name, t.name, c.max_length FROM sys.columns c " +
                "JOIN sys.types t ON t.user_type_id=c.system_type_id AND t.user_type_id=t.system_type_id " +
                "WHERE c.object_id=OBJECT_ID(N'dbo.MUHHAR', N'U')",
                connection, transaction)) using (var reader = await schema.ExecuteReaderAsync(token).ConfigureAwait(false)) {
                while (await reader.ReadAsync(token).ConfigureAwait(false)) {
                    var name = reader.GetString(0);
                    // Columns of MUHHAR that the voucher does not write are ignored.
                    if (!widths.ContainsKey(name)) continue;
                    RequireTextCapacity(name, reader.GetString(1),
                                        Convert.ToInt32(reader[2]), widths[name]);
                    // Each checked column is removed, so whatever is left afterwards is missing
                    // from dbo.MUHHAR.
                    widths.Remove(name);
                }
            }
            // A missing column stops the write inside the transaction, before the insert runs.
            if (widths.Count != 0) throw new InvalidOperationException("ETA_TEXT_SCHEMA | " + string.Join(",", widths.Keys));
        }
        /// <summary>
        /// Maps column names to values, with DBNull as null and DateTime as an invariant round-trip
        /// string. The same form is used for field comparisons and for the hashes in the receipt.
        /// </summary>
        static Dictionary<string, object> SnapshotRow(SqlDataReader reader) {
            var data = new Dictionary<string, object>();
            for (var i = 0; i < reader.FieldCount; i++) {
                var value = reader.GetValue(i);
                data[reader.GetName(i)] = value == DBNull.Value ? null :
                    (value is DateTime ? ((DateTime)value).ToString("o",
                        CultureInfo.InvariantCulture) : value);
            }
            return data;
        }
        /// <summary>
        /// Re-reads what the insert wrote, inside the same transaction, and compares it with the
        /// voucher. There must be exactly one MUHFIS header with matching totals and date, and
        /// MUHHAR rows in MUHHARSIRANO order that match each line's account, description pieces,
        /// seal, document, tax id, dates, side and amount. It returns a receipt with the voucher
        /// number and Data.Hash values of the header and every line.
        /// </summary>
        static async Task<Dictionary<string, object>> ReadBackVoucher(
            SqlConnection connection, SqlTransaction transaction,
            Dictionary<string, object> voucher, int reference,
            CancellationToken token) {
            var lines = new List<Dictionary<string, object>>();
            Dictionary<string, object> head = null;
            using (var command = new SqlCommand(
                "SELECT * FROM dbo.MUHFIS WHERE MUHFISREFNO=@ref; " +
                "SELECT * FROM dbo.MUHHAR WHERE MUHHARREFNO=@ref ORDER BY MUHHARSIRANO;",
                connection, transaction)) {
                command.Parameters.AddWithValue("@ref", reference);
                using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false)) {
                    if (await reader.ReadAsync(token).ConfigureAwait(false)) head = SnapshotRow(reader);
                    // A second header row is as fatal as none; the reference must identify exactly
                    // one MUHFIS row.
                    if (head == null || await reader.ReadAsync(token).ConfigureAwait(false))
                        throw new InvalidOperationException("ETA_READBACK_HEADER");
                    if (Convert.ToDecimal(head["MUHFISBORCTOP"]) != VoucherMoney(voucher, "totalDebit") ||
                        Convert.ToDecimal(head["MUHFISALACAKTOP"]) != VoucherMoney(voucher, "totalCredit") ||
                        Data.Text(head, "MUHFISTAR", "").Substring(0, 10) != Data.Text(voucher, "voucherDate",
                                                                                       ""))
                        throw new InvalidOperationException("ETA_READBACK_TOTALS");
                    // Moves from the MUHFIS result set to the MUHHAR rows of the same batch.
                    await reader.NextResultAsync(token).ConfigureAwait(false);
                    var expectedLines = Data.Items(voucher, "lines");
                    var expectedIndex = 0;
                    while (await reader.ReadAsync(token).ConfigureAwait(false)) {
                        if (expectedIndex >= expectedLines.Length) throw new InvalidOperationException("ETA_READBACK_EXTRA_ROW");
                        var observed = SnapshotRow(reader);
                        var expected = (Dictionary<string, object>)expectedLines[expectedIndex];
                        var description = Data.Text(expected, "description", "");
                        var sameDescription = true;
                        foreach (var item in new[] { new { name = "MUHHARACIKLAMA", index = 0 },
                                                     new { name = "MUHHARACIKLAMA1", index = 1 },
                                                     new { name = "MUHHARACIKLAMA2", index = 2 } }) {
                            // Rebuilds each 80-character description piece the same way
                            // VoucherCommand split it. Trailing spaces are ignored on both sides,
                            // since fixed-width columns may pad them.
                            var offset = item.index * 80;
                            var required = description.Length > offset ?
                                description.Substring(offset, Math.Min(80, description.Length - offset)) : "";
                            sameDescription &= Data.Text(observed, item.name, "").TrimEnd() == required.TrimEnd();
                        }
                        var debit = VoucherMoney(expected, "debit");
                        var credit = VoucherMoney(expected, "credit");
                        // Any difference in a row throws with that row's 1-based number. The
                        // exception escapes before Commit, so the transaction is rolled back.
                        if (Convert.ToInt32(observed["MUHHARSIRANO"]) != expectedIndex + 1 ||
                            Data.Text(observed, "MUHHARMUHKOD", "").TrimEnd() != Data.Text(expected, "accountCode", "") ||
                            !sameDescription ||
                            Data.Text(observed, "MUHHARACIKLAMA3", "").TrimEnd() != "[DNK:" + Data.Text(voucher,
                                "batchId", "") + "]" ||
                            Data.Text(observed, "MUHHAREVRAKNO", "").TrimEnd() != Data.Text(expected, "documentNo", "") ||
                            Data.Text(observed, "MUHHARVKNTCKNO", "").TrimEnd() != Data.Text(expected, "counterpartyTaxId", "") ||
                            Data.Text(observed, "MUHHARTAR", "").Substring(0, 10) != Data.Text(expected, "sourceDate", "") ||
                            Data.Text(observed, "MUHHAREVRAKTAR", "").Substring(0, 10) != Data.Text(expected, "sourceDate", "") ||
                            Convert.ToInt32(observed["MUHHARBATIPI"]) != (debit > 0 ? 1 : 2) ||
                            Convert.ToDecimal(observed["MUHHARTUTAR"]) != debit + credit)
                            throw new InvalidOperationException("ETA_READBACK_ROW | " + (expectedIndex + 1));
                        // The hash covers the observed row, with every column of MUHHAR, not just
                        // the ones compared above.
                        lines.Add(Data.Object("line_no", expectedIndex + 1,
                            "sha256", Data.Hash(Encoding.UTF8.GetBytes(Data.Encode(observed)))));
                        expectedIndex++;
                    }
                    // Fewer rows than lines also fails, so a partial insert can never be
                    // committed.
                    if (expectedIndex != expectedLines.Length)
                        throw new InvalidOperationException("ETA_READBACK_MISSING_ROW");
                }
            }
            return Data.Object("version", 1, "batch_id", voucher["batchId"],
                "reference", reference, "voucher_no", head["MUHFISNO"],
                "header_sha256", Data.Hash(Encoding.UTF8.GetBytes(Data.Encode(head))),
                "line_hashes", lines.ToArray());
        }
        /// <summary>
        /// Dispatches on the task type. Connect, catalog and companies are delegated; voucher and
        /// write tasks run in their own transaction. "eta.sql.discover" and "eta.sql.query" run a
        /// validated read of up to 500 rows. Any other type throws.
        /// </summary>
        public static async Task<Dictionary<string, object>> Execute(Dictionary<string, object> config, string type, Dictionary<string, object> payload, Dictionary<string, object> currentScope, CancellationToken token) {
            if (type == "eta.sql.connect") return await Connect(config, payload, token).ConfigureAwait(false);
            if (type == "eta.sql.catalog") return await Catalog(config, payload, token).ConfigureAwait(false);
            if (type == "eta.sql.companies") return await Companies(config, payload, token).ConfigureAwait(false);
            if (type == "eta.accounting.voucher") {
                // The voucher command is fully validated before a connection opens, so a rejected
                // payload never reaches the server.
                using (var insertCommand = VoucherCommand(payload, currentScope)) {
                    using (var timed = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                        // One 5-second budget covers opening, the column checks, the insert, the
                        // read-back and the commit.
                        timed.CancelAfter(5000);
                        try {
                            using (var connection = await Open(config, Data.Text(currentScope, "database", ""), timed.Token, 5).ConfigureAwait(false)) {
                                // Serializable isolation, together with the UPDLOCK/HOLDLOCK
                                // hints, keeps the duplicate checks and MAX + 1 numbering valid
                                // until commit.
                                using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable)) {
                                    insertCommand.Connection = connection; insertCommand.Transaction = transaction;
                                    var voucher = Data.Map(payload, "voucher");
                                    Dictionary<string, object> receipt = null;
                                    if (Data.Text(voucher, "ruleVersion", "") == "2.1.0")
                                        await CheckVoucherColumns(connection, transaction, voucher, timed.Token).ConfigureAwait(false);
                                    // Inserts, variable assignments and sp_executesql produce no
                                    // result sets, so the scalar is the final row-count SELECT.
                                    var affected = Convert.ToInt32(await insertCommand.ExecuteScalarAsync(timed.Token).ConfigureAwait(false));
                                    // Throwing before Commit lets disposal of the transaction roll
                                    // back the header and every line.
                                    if (affected != Data.Items(voucher, "lines").Length) throw new InvalidOperationException("Fis satir sayisi eslesmedi; fisin tamami geri alindi.");
                                    if (Data.Text(voucher, "ruleVersion", "") == "2.1.0")
                                        receipt = await ReadBackVoucher(connection, transaction, voucher,
                                            Convert.ToInt32(insertCommand.Parameters["@writtenRef"].Value),
                                            timed.Token).ConfigureAwait(false);
                                    // A timeout that fires after the read-back still prevents the
                                    // commit.
                                    timed.Token.ThrowIfCancellationRequested();
                                    transaction.Commit();
                                    // duplicate_check_basis names what the batch compared against:
                                    // invoice number, counterparty and batch; bank account,
                                    // document and batch; or only the batch seal.
                                    var committed = Data.Object("committed", true, "affected_rows", affected,
                                        "operation", "insert", "voucher_no", payload["voucher_no"],
                                        "batch_id", voucher["batchId"],
                                        "database", currentScope["database"], "table", "MUHFIS/MUHHAR",
                                        "duplicate_check_basis",
                                        voucher.ContainsKey("sourceDocument") ? "document_number_counterparty_and_batch" :
                                        (Data.Text(voucher, "ruleVersion", "") == "2.1.0" && Data.Text(voucher, "belgeTuru", "") == "DEK" ? "bank_account_document_and_batch" : "batch_only"));
                                    if (receipt != null) {
                                        committed["rule_version"] = "2.1.0";
                                        committed["readback_verified"] = true;
                                        committed["actual_voucher_no"] = receipt["voucher_no"];
                                        committed["receipt"] = receipt;
                                        // A balanced write is not a trial
                                        // balance (mizan) reconciliation; the
                                        // user must see that control is pending.
                                        committed["mizan_reconciled"] = false;
                                        committed["reversal_available"] = false;
                                    }
                                    return committed;
                                }
                            }
                        } catch (OperationCanceledException) {
                            // The caller's own cancellation is rethrown as is. Only the 5-second
                            // timer becomes a TimeoutException, and then the result is reported as
                            // unverified.
                            if (!token.IsCancellationRequested) throw new TimeoutException("Fis yazma islemi bes saniyede tamamlanamadi; sonuc dogrulanmadi.");
                            throw;
                        }
                    }
                }
            }
            // A scoped write runs at the default isolation level with a 30-second timeout, and
            // commits only when the affected row count equals expected_rows.
            if (type == "eta.sql.write") {
                using (var writeCommand = WriteCommand(payload, currentScope)) {
                    using (var connection = await Open(config, Data.Text(currentScope, "database", ""), token).ConfigureAwait(false)) {
                        using (var transaction = connection.BeginTransaction()) {
                            writeCommand.Connection = connection;
                            writeCommand.Transaction = transaction;
                            writeCommand.CommandTimeout = 30;
                            var affected = await writeCommand.ExecuteNonQueryAsync(token).ConfigureAwait(false);
                            // expected_rows already passed int.TryParse in WriteCommand, so this
                            // conversion works on a validated number.
                            if (affected != Convert.ToInt32(payload["expected_rows"])) throw new InvalidOperationException("Beklenen satir sayisi eslesmedi; islem geri alindi.");
                            token.ThrowIfCancellationRequested();
                            transaction.Commit();
                            return Data.Object("committed", true, "affected_rows", affected,
                                "operation", payload["operation"], "database", currentScope["database"],
                                "table", Data.Text(currentScope, "schema", "") + "." + Data.Text(currentScope, "table", ""));
                        }
                    }
                }
            }
            // Discovery is rewritten into a fixed table listing on the payload's database, or on
            // master when none is given, and then takes the ordinary read path.
            if (type == "eta.sql.discover") payload = Data.Object("database", Data.Text(payload, "database", "master"), "sql",
                "SELECT DB_NAME() AS database_name, s.name AS schema_name, t.name AS table_name FROM sys.tables t JOIN sys.schemas s ON s.schema_id=t.schema_id ORDER BY s.name,t.name");
            else if (type != "eta.sql.query") throw new ArgumentException("SQL gorev turu desteklenmiyor.");
            // ReadCommand validates the SQL and parameters. scopedCatalog stays null unless the
            // payload names source_table.
            using (var command = ReadCommand(payload))
            using (var scopedCatalog = ScopedReadTableCommand(payload, true)) {
                // When an explicit table was chosen, a fresh catalog capability
                // test and a table check run on the same connection before a
                // row is read.
                using (var connection = await Open(config, Data.Text(payload, "database",
                           payload.ContainsKey("source_table") ? "" : "master"), token, 12).ConfigureAwait(false)) {
                    // The capability probe and the table check use the same connection and
                    // database as the read that follows.
                    if (scopedCatalog != null) {
                        using (var capabilities = ScopedReadCatalogCommand()) {
                            capabilities.Connection = connection;
                            scopedCatalog.CommandText = ScopedReadTableSql(ScopedReadHasExternalColumn(
                                await capabilities.ExecuteScalarAsync(token).ConfigureAwait(false)));
                        }
                        scopedCatalog.Connection = connection;
                        RequireScopedReadTable(await scopedCatalog.ExecuteScalarAsync(token).ConfigureAwait(false));
                    }
                    command.Connection = connection;
                    // Results are capped at 500 rows and about 180000 bytes by Read.
                    return await Read(command, 500, token).ConfigureAwait(false);
                }
            }
        }
    }
}
