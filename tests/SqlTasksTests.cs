using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using Xunit;

namespace Taldario.Native.Tests {
    public class SqlTasksTests {
        const string Batch = "3f2504e0-4f89-41d3-9a0c-0305e82c3301";
        /// <summary>
        /// The seal is "[DNK:" plus the batch GUID and ties the header and lines to one batch.
        /// </summary>
        const string Seal = "[DNK:" + Batch + "]";

        // Payloads are written as the hub sends them, in JSON (single quotes stand for double).
        internal static Dictionary<string, object> Json(string json) { return Data.Decode(json.Replace('\'', '"')); }
        /// <summary>
        /// With an empty expiry this scope passes for "session" authorization; "approval" needs a
        /// future expiry.
        /// </summary>
        static Dictionary<string, object> Scope(string operation, string expires = "", string authorization = "session") {
            return Json("{'id':'s1','database':'Muhasebe','schema':'dbo','table':'FIRMA','max_rows':10,'expires_at':'" + expires +
                "','authorization':'" + authorization + "','operations':['" + operation + "']}");
        }
        static Dictionary<string, object> Evidence(string period, string first, string second) {
            return Json("{'company':'Ornek','period':'" + period + "','prior_months_checked':['" + first + "','" + second + "'],'duplicate_check':true}");
        }
        static Dictionary<string, object> Write(string operation, string body) {
            var payload = Json("{'operation':'" + operation + "','expected_rows':1," + body + "}");
            payload["scope"] = Scope(operation);
            // The evidence period is 2026-11, so the two prior months are 2026-09 and 2026-10.
            payload["evidence"] = Evidence("2026-11", "2026-09", "2026-10");
            return payload;
        }
        static Dictionary<string, object> Voucher(string date = "2026-11-30", string extra = "") {
            // The sample voucher balances at 150.25, and the header and both lines carry the seal.
            var payload = Json("{'voucher_no':'MA-1','voucher':{'batchId':'" + Batch + "','firmId':'01','voucherType':'mahsup'," +
                "'description':'Kasim " + Seal + "','voucherDate':'" + date + "','period':'" + date.Substring(0, 7) + "','belgeTuru':'DEK'," +
                "'totalDebit':150.25,'totalCredit':150.25," + extra + "'lines':[" +
                "{'lineNo':1,'accountCode':'770','description':'Kira " + Seal + "','debit':150.25,'credit':0}," +
                "{'lineNo':2,'accountCode':'102','description':'Banka " + Seal + "','debit':0,'credit':150.25}]}}");
            payload["scope"] = Scope("insert");
            // Prior months are derived from the date; for example, 2024-01-15 gives 2023-11 and
            // 2023-12 across the year boundary.
            var month = DateTime.ParseExact(date.Substring(0, 7), "yyyy-MM", CultureInfo.InvariantCulture);
            payload["evidence"] = Evidence(date.Substring(0, 7), month.AddMonths(-2).ToString("yyyy-MM", CultureInfo.InvariantCulture),
                month.AddMonths(-1).ToString("yyyy-MM", CultureInfo.InvariantCulture));
            return payload;
        }
        static Dictionary<string, object> V(Dictionary<string, object> payload) { return Data.Map(payload, "voucher"); }
        static Dictionary<string, object> Line(Dictionary<string, object> payload, int index) { return (Dictionary<string, object>) Data.Items(V(payload), "lines")[index]; }
        // Rule 2.1.0 moves the seal to its own column and asks each line for its source.
        static Dictionary<string, object> Rule21(string date = "2026-11-30") {
            var payload = Voucher(date, "'ruleVersion':'2.1.0','group':{'bankAccount':'102'},");
            foreach (var index in new[] { 0, 1 }) {
                // Under 2.1.0 the lines carry no seal but do carry a source date and a document
                // number.
                Line(payload, index)["description"] = "Satir " + index;
                Line(payload, index)["sourceDate"] = "2026-11-15";
                Line(payload, index)["documentNo"] = "D-" + index;
            }
            return payload;
        }
        internal static void Refused(string message, Action action) {
            // Assert.Throws matches the exact type, so a subclass of ArgumentException fails the
            // assertion.
            Assert.Equal(message, Assert.Throws<ArgumentException>(action).Message);
        }
        static object Value(SqlCommand command, string name) { return command.Parameters[name].Value; }

        [Fact]
        public void ParseEtaServersReadsSqlSectionsAndConnectionStrings() {
            // Only Server entries in the [SQL] section count, plus a Data Source in any connection
            // string that also names an Initial Catalog. Comment lines are skipped, and so are
            // invalid names.
            var text = "[general]\nServer=ignored\n[SQL]\nServer = MUHASEBE\\ETA\n; Server=commented\n# Data Source=commented\n" +
                "Server=bad name!\nServer=muhasebe\\eta\n[other]\nProvider=SQLOLEDB;Data Source='pc01,1433';Initial Catalog=Firma;\n" +
                "Data Source=nocatalog;Integrated Security=SSPI\n";
            // A repeat that differs only in case is dropped, the first spelling is kept, and
            // quotes are stripped.
            Assert.Equal(new[] { "MUHASEBE\\ETA", "pc01,1433" }, SqlTasks.ParseEtaServers(text));
        }

        [Fact]
        public void ConnectionStringUsesWindowsAuthenticationAndTrustsOnlyTheTrustedServer() {
            // In C# '\\\\' is '\\' in JSON and one backslash after decoding; the trusted server
            // matches case-insensitively.
            var built = new SqlConnectionStringBuilder(SqlTasks.ConnectionString(Json("{'sql_server':'PC\\\\SQL','sql_trusted_server':'pc\\\\sql'}"), "Muhasebe", 5));
            Assert.True(built.IntegratedSecurity);
            Assert.True(built.Encrypt);
            Assert.True(built.TrustServerCertificate);
            Assert.Equal("PC\\SQL", built.DataSource);
            Assert.Equal("Muhasebe", built.InitialCatalog);
            Assert.Equal(5, built.ConnectTimeout);
            // The trust flag is set only when the trusted server matches; this overload leaves the
            // timeout at its default.
            Assert.False(new SqlConnectionStringBuilder(SqlTasks.ConnectionString(Json("{'sql_server':'PC','sql_trusted_server':'OTHER'}"), "x")).TrustServerCertificate);
        }

        [Fact]
        public void ConnectionStringRefusesSqlLoginsAndBadNames() {
            // Any key for an SQL login refuses the connection; only Windows authentication is
            // built.
            foreach (var config in new[] { "{'sql_server':'PC','sql_authentication':'sql'}", "{'sql_server':'PC','sql_password':'x'}", "{'sql_server':'PC','uid':'sa'}" })
                Refused("SQL erisimi Windows hesabiyla yapilir.", () => SqlTasks.ConnectionString(Json(config), "x"));
            foreach (var server in new[] { "", "PC;Database=master", "PC SQL" })
                Refused("SQL sunucusu secilmeli.", () => SqlTasks.ConnectionString(Data.Object("sql_server", server), "x"));
            // 129 characters is one over the 128 limit; control characters are refused as well.
            foreach (var database in new[] { "", new string('d', 129), "a\nb" })
                Refused("Veritabani adi gecersiz.", () => SqlTasks.ConnectionString(Data.Object("sql_server", "PC"), database));
        }

        [Fact]
        public void ReadCommandAcceptsOnlyReadOnlySqlAndBindsParameters() {
            // Leading whitespace is trimmed, and UPDATED_AT inside a SELECT is not taken for an
            // UPDATE.
            using (var command = SqlTasks.ReadCommand(Json("{'sql':' WITH t AS (SELECT UPDATED_AT FROM x) SELECT * FROM t WHERE a = @p0 AND b = @p1 ','params':['x',1.5]}"))) {
                Assert.StartsWith("WITH", command.CommandText);
                Assert.Equal("x", Value(command, "@p0"));
                // JSON numbers are bound as decimal.
                Assert.Equal(1.5m, Value(command, "@p1"));
            }
            foreach (var sql in new[] { "DELETE FROM x", "SELECT 1; SELECT 2", "SELECT * INTO y FROM x" })
                Refused("Bu gorev salt okunur SQL sorgusu icindir.", () => SqlTasks.ReadCommand(Data.Object("sql", sql)));
            // 101 parameters is refused; DateTime values and NaN are refused as parameter values.
            Refused("SQL parametre sayisi gecersiz.", () => SqlTasks.ReadCommand(Data.Object("sql", "SELECT 1", "params", new object[101])));
            Refused("SQL parametre degeri gecersiz.", () => SqlTasks.ReadCommand(Data.Object("sql", "SELECT 1", "params", new object[] { DateTime.Now })));
            Refused("SQL sayisal degeri gecersiz.", () => SqlTasks.ReadCommand(Data.Object("sql", "SELECT 1", "params", new object[] { double.NaN })));
        }

        [Fact]
        public void ScopedReadRequiresTheExactShapeAgainstTheChosenTable() {
            // Without source_table the scoped check does not apply and returns null.
            Assert.Null(SqlTasks.ScopedReadTableCommand(Data.Object("sql", "SELECT 1")));
            var payload = Json("{'sql':'SELECT TOP (200) [KOD], [UNVAN] FROM [dbo].[FIRMA] WHERE [KOD] = @p0 AND [SIL] IS NOT NULL ORDER BY [UNVAN] DESC','source_table':{'schema':'dbo','table':'FIRMA'}}");
            using (var command = SqlTasks.ScopedReadTableCommand(payload)) {
                Assert.Equal("dbo", Value(command, "@schema"));
                Assert.Equal("FIRMA", Value(command, "@table"));
                // The table lookup excludes shipped objects and, when the flag is false, skips the
                // external-table filter.
                Assert.EndsWith("AND t.is_ms_shipped = 0 AND t.is_external = 0", command.CommandText);
            }
            using (var command = SqlTasks.ScopedReadTableCommand(payload, false)) Assert.EndsWith("AND t.is_ms_shipped = 0", command.CommandText);
            // TOP above 200, another table, and a parameter not named @pN are all refused.
            foreach (var sql in new[] { "SELECT TOP (201) [KOD] FROM [dbo].[FIRMA]", "SELECT TOP (5) [KOD] FROM [dbo].[CARI]", "SELECT TOP (5) [KOD] FROM [dbo].[FIRMA] WHERE [KOD] = @name" })
                Refused("Okuma sorgusu secilen tek tabloyla uyusmuyor.", () => SqlTasks.ScopedReadTableCommand(Json("{'sql':'" + sql + "','source_table':{'schema':'dbo','table':'FIRMA'}}")));
            // source_table must be an object with exactly a string schema and a string table.
            foreach (var source in new[] { "{'schema':'dbo'}", "{'schema':'dbo','table':'FIRMA','database':'x'}", "{'schema':'dbo','table':1}", "'dbo.FIRMA'" })
                Refused("Okuma tablosu ve semasi acikca secilmeli.", () => SqlTasks.ScopedReadTableCommand(Json("{'sql':'SELECT 1','source_table':" + source + "}")));
            // The sys schema is refused in any case.
            Refused("Sistem nesneleri personel okuma kapsamina girmez.", () => SqlTasks.ScopedReadTableCommand(Json("{'sql':'SELECT TOP (1) [name] FROM [SYS].[tables]','source_table':{'schema':'SYS','table':'tables'}}")));
            Refused("SQL alan adi gecersiz.", () => SqlTasks.ScopedReadTableCommand(Json("{'sql':'SELECT 1','source_table':{'schema':'dbo]','table':'FIRMA'}}")));
        }

        [Fact]
        public async System.Threading.Tasks.Task DiscoverConnectsToTheDatabaseTheTaskNames() {
            // A name the connection refuses shows that the task's database, not master, was used.
            var error = await Assert.ThrowsAsync<ArgumentException>(() => SqlTasks.Execute(Data.Object("sql_server", "localhost"), "eta.sql.discover",
                Data.Object("database", new string('x', 129)), null, System.Threading.CancellationToken.None));
            Assert.Equal("Veritabani adi gecersiz.", error.Message);
        }

        [Fact]
        public void ScopedReadCatalogAndTableChecksAcceptOnlyTheExpectedCounts() {
            // Only an int 0 or 1 is a valid catalog answer; long, null and other values are
            // refused.
            Assert.False(SqlTasks.ScopedReadHasExternalColumn(0));
            Assert.True(SqlTasks.ScopedReadHasExternalColumn(1));
            foreach (var count in new object[] { -1, 2, 1L, null })
                Refused("SQL tablo katalog yetenekleri dogrulanamadi; okuma yapilmadi.", () => SqlTasks.ScopedReadHasExternalColumn(count));
            SqlTasks.RequireScopedReadTable(1);
            // Only an int 1 confirms the table.
            foreach (var count in new object[] { 0, 2, "1", null })
                Refused("Okuma hedefi secili veritabaninda normal kullanici tablosu degil.", () => SqlTasks.RequireScopedReadTable(count));
        }

        [Fact]
        public void WriteCommandBuildsParameterizedStatementsFromTheScope() {
            using (var command = SqlTasks.WriteCommand(Write("update", "'values':{'UNVAN':'Yeni'},'where':{'KOD':'120'}"), Scope("update"))) {
                // Values and where clauses share one parameter counter: @v0, then @w1.
                Assert.Equal("UPDATE [dbo].[FIRMA] SET [UNVAN] = @v0 WHERE [KOD] = @w1", command.CommandText);
                Assert.Equal("Yeni", Value(command, "@v0"));
                Assert.Equal("120", Value(command, "@w1"));
            }
            using (var command = SqlTasks.WriteCommand(Write("insert", "'values':{'KOD':'120','UNVAN':null},'where':{'KOD':'x'}"), Scope("insert"))) {
                // Insert ignores "where", and a null value is bound as DBNull.
                Assert.Equal("INSERT INTO [dbo].[FIRMA] ([KOD], [UNVAN]) VALUES (@v0, @v1)", command.CommandText);
                Assert.Equal(2, command.Parameters.Count);
                Assert.Equal(DBNull.Value, Value(command, "@v1"));
            }
            using (var command = SqlTasks.WriteCommand(Write("delete", "'values':{'X':1},'where':{'SIL':null,'KOD':'120'}"), Scope("delete")))
                Assert.Equal("DELETE FROM [dbo].[FIRMA] WHERE [SIL] IS NULL AND [KOD] = @w0", command.CommandText);
        }

        [Fact]
        public void WriteCommandRefusesChangedScopesAndTargetsFromThePayload() {
            const string changed = "Yazma hedefi kaldirilmis veya degismis.";
            var payload = Write("update", "'values':{'UNVAN':'Yeni'},'where':{'KOD':'120'}");
            // The scope argument must match the payload's scope in table and operation, and null
            // is refused.
            Refused(changed, () => SqlTasks.WriteCommand(payload, null));
            var other = Scope("update"); other["table"] = "CARI";
            Refused(changed, () => SqlTasks.WriteCommand(payload, other));
            Refused(changed, () => SqlTasks.WriteCommand(payload, Scope("delete")));
            // The target always comes from the scope; a payload carrying any of these keys is
            // refused.
            foreach (var key in new[] { "sql", "params", "database", "schema", "table" }) {
                var redirected = Write("update", "'values':{'UNVAN':'Yeni'},'where':{'KOD':'120'}"); redirected[key] = "x";
                Refused("Yazma hedefi gorev kapsamindan alinir.", () => SqlTasks.WriteCommand(redirected, Scope("update")));
            }
            // master in any case, and names with separators, are refused as write targets.
            foreach (var database in new[] { "MASTER", "a;b" }) {
                var target = Write("update", "'values':{'UNVAN':'Yeni'},'where':{'KOD':'120'}");
                Data.Map(target, "scope")["database"] = database;
                var scope = Scope("update"); scope["database"] = database;
                Refused("Yazma hedefi gecersiz.", () => SqlTasks.WriteCommand(target, scope));
            }
        }

        [Fact]
        public void WriteCommandChecksExpiryRowCountsAndEvidence() {
            Func<string, Dictionary<string, object>> timed = expires => {
                var payload = Write("update", "'values':{'UNVAN':'Yeni'},'where':{'KOD':'120'}");
                payload["scope"] = Scope("update", expires, "approval");
                return payload;
            };
            var future = DateTimeOffset.UtcNow.AddMinutes(5).ToString("o");
            SqlTasks.WriteCommand(timed(future), Scope("update", future, "approval")).Dispose();
            // With "approval", an expired or empty expiry is refused.
            foreach (var expires in new[] { DateTimeOffset.UtcNow.AddMinutes(-1).ToString("o"), "" })
                Refused("Yazma hedefinin suresi dolmus.", () => SqlTasks.WriteCommand(timed(expires), Scope("update", expires, "approval")));
            const string mismatch = "Yazma gorevi kapsamla uyusmuyor.";
            // 11 expected rows exceeds the scope's max_rows of 10; an insert may expect only one
            // row.
            var tooMany = Write("update", "'values':{'UNVAN':'Yeni'},'where':{'KOD':'120'}"); tooMany["expected_rows"] = 11;
            Refused(mismatch, () => SqlTasks.WriteCommand(tooMany, Scope("update")));
            var twoInserts = Write("insert", "'values':{'KOD':'1'}"); twoInserts["expected_rows"] = 2;
            Refused(mismatch, () => SqlTasks.WriteCommand(twoInserts, Scope("insert")));
            var unknown = Write("truncate", "'values':{'KOD':'1'}");
            Refused(mismatch, () => SqlTasks.WriteCommand(unknown, Scope("truncate")));
            var oneMonth = Write("update", "'values':{'UNVAN':'Yeni'},'where':{'KOD':'120'}");
            // Evidence needs both prior months.
            oneMonth["evidence"] = Json("{'company':'Ornek','period':'2026-11','prior_months_checked':['2026-10'],'duplicate_check':true}");
            Refused("Yazma kaniti eksik.", () => SqlTasks.WriteCommand(oneMonth, Scope("update")));
            // Update requires a where map, and values must not be empty.
            Refused("Satir secimi gecersiz.", () => SqlTasks.WriteCommand(Write("update", "'values':{'UNVAN':'Yeni'}"), Scope("update")));
            Refused("Yazilacak alanlar gecersiz.", () => SqlTasks.WriteCommand(Write("update", "'values':{},'where':{'KOD':'1'}"), Scope("update")));
            // Column names are validated, not escaped.
            Refused("SQL alan adi gecersiz.", () => SqlTasks.WriteCommand(Write("update", "'values':{'UNVAN] = 1 --':'x'},'where':{'KOD':'1'}"), Scope("update")));
        }

        [Fact]
        public void VoucherCommandBuildsTheBalancedInsertWithItsParameters() {
            using (var command = SqlTasks.VoucherCommand(Voucher(), Scope("insert"))) {
                Assert.Equal(Seal, Value(command, "@seal"));
                Assert.Equal("MA-1", Value(command, "@voucher"));
                Assert.Equal("DEK", Value(command, "@beltur"));
                // The DEK document type pins source code 4; the parameter values below are the
                // ones the command must bind.
                Assert.Equal(4, Value(command, "@kaynak"));
                Assert.Equal(150.25m, Value(command, "@tot"));
                Assert.Equal(new DateTime(2026, 11, 30), Value(command, "@date"));
                Assert.Equal(2, Value(command, "@l1bt"));
                Assert.Equal(150.25m, Value(command, "@l1tut"));
                // The exists check under UPDLOCK and HOLDLOCK stops a second insert of the same
                // seal, and XACT_ABORT rolls back the batch on error.
                Assert.StartsWith("SET XACT_ABORT ON; SET LOCK_TIMEOUT 5000; IF EXISTS (SELECT 1 FROM MUHHAR WITH (UPDLOCK, HOLDLOCK) WHERE CHARINDEX(@seal, MUHHARACIKLAMA) > 0) BEGIN;", command.CommandText);
                Assert.EndsWith("; SELECT @@ROWCOUNT;", command.CommandText);
                Assert.DoesNotContain("MUHFISIPTAL", command.CommandText);
            }
            var unknownType = Voucher(); V(unknownType)["belgeTuru"] = "XYZ";
            using (var command = SqlTasks.VoucherCommand(unknownType, Scope("insert"))) {
                // An unknown document type falls back to FAT with source code 3.
                Assert.Equal("FAT", Value(command, "@beltur"));
                Assert.Equal(3, Value(command, "@kaynak"));
            }
        }

        [Fact]
        public void VoucherCommandRefusesUnbalancedOrBadlySealedVouchers() {
            Action<string, Action<Dictionary<string, object>>> refused = (message, change) => {
                var payload = Voucher(); change(payload);
                Refused(message, () => SqlTasks.VoucherCommand(payload, Scope("insert")));
            };
            // Equal header totals are refused when they differ from the line sums (150.26 against
            // 150.25).
            refused("Fis borc alacak taldario degil.", p => { V(p)["totalDebit"] = 150.26m; V(p)["totalCredit"] = 150.26m; });
            refused("Fis borc alacak taldario degil.", p => { Line(p, 1)["credit"] = 150; V(p)["totalCredit"] = 150; });
            // Each line must be either debit or credit, and above zero.
            refused("Fis satiri tek yonlu ve sifirdan buyuk olmali.", p => Line(p, 0)["credit"] = 1);
            refused("Fis satiri tek yonlu ve sifirdan buyuk olmali.", p => Line(p, 0)["debit"] = 0);
            // Amounts are non-negative and limited to two decimals; strings are refused.
            refused("Fis tutari negatif olamaz ve kurus hassasiyetinde olmali.", p => Line(p, 0)["debit"] = 12.345m);
            refused("Fis tutari negatif olamaz ve kurus hassasiyetinde olmali.", p => Line(p, 0)["debit"] = -1);
            refused("Fis tutari sayisal ve sonlu olmali.", p => Line(p, 0)["debit"] = "150.25");
            // The header must hold the seal exactly once, and its GUID must equal batchId.
            refused("Fis turu veya baslik muhru gecersiz.", p => V(p)["description"] = "Kasim " + Seal + " " + Seal);
            refused("Fis turu veya baslik muhru gecersiz.", p => V(p)["description"] = "Kasim [DNK:00000000-0000-0000-0000-000000000000]");
            refused("Fis satir muhru batch ile uyusmuyor.", p => Line(p, 1)["description"] = "Banka");
            refused("Fis batch muhru gecersiz.", p => V(p)["batchId"] = "not-a-guid");
            // Line numbers must run 1, 2, … in order, and one line is not enough.
            refused("Fis satir sirasi gecersiz.", p => Line(p, 1)["lineNo"] = 3);
            refused("Fis satir sayisi hedef sinirini asiyor.", p => V(p)["lines"] = Data.Items(V(p), "lines").Take(1).ToArray());
            refused("Fis hedefi ve satirlari onayli kapsama bagli olmali.", p => p["database"] = "x");
            refused("Fis kural surumu desteklenmiyor.", p => V(p)["ruleVersion"] = "2.0.0");
            var update = Voucher(); update["scope"] = Scope("update");
            Refused("Fis ekleme hedefi gecersiz.", () => SqlTasks.VoucherCommand(update, Scope("update")));
        }

        [Fact]
        public void VoucherCommandChecksThePeriodAndTheTwoPriorMonths() {
            // A January date accepts November and December of the previous year.
            SqlTasks.VoucherCommand(Voucher("2024-01-15"), Scope("insert")).Dispose();
            var wrongMonths = Voucher("2024-01-15");
            // The right months in the wrong year are refused.
            Data.Map(wrongMonths, "evidence")["prior_months_checked"] = new object[] { "2024-11", "2024-12" };
            Refused("Onceki iki takvim ayi veya mukerrerlik kaniti eksik.", () => SqlTasks.VoucherCommand(wrongMonths, Scope("insert")));
            // duplicate_check must be the boolean true, not the string.
            var noCheck = Voucher(); Data.Map(noCheck, "evidence")["duplicate_check"] = "true";
            Refused("Onceki iki takvim ayi veya mukerrerlik kaniti eksik.", () => SqlTasks.VoucherCommand(noCheck, Scope("insert")));
            var otherPeriod = Voucher(); V(otherPeriod)["period"] = "2026-10";
            Refused("Fis tarihi ve kanit donemi uyusmuyor.", () => SqlTasks.VoucherCommand(otherPeriod, Scope("insert")));
        }

        [Fact]
        public void Rule21NeedsMonthEndAndLineSourcesAndReturnsTheWrittenReference() {
            using (var command = SqlTasks.VoucherCommand(Rule21(), Scope("insert"))) {
                // Under 2.1.0 the duplicate check also looks at MUHHARACIKLAMA3, and document
                // numbers compare trimmed and uppercased under a binary collation.
                Assert.Contains(" OR MUHHARACIKLAMA3 = @seal", command.CommandText);
                Assert.Contains("MUHHAREVRAKNO)) COLLATE Latin1_General_100_BIN2)=UPPER(LTRIM(RTRIM(@l1doc))", command.CommandText);
                Assert.Equal("102", Value(command, "@bankAccount"));
                Assert.Equal(System.Data.ParameterDirection.Output, command.Parameters["@writtenRef"].Direction);
                Assert.EndsWith("SELECT @writtenRows;", command.CommandText);
            }
            // 2024-02-29 is a month end because 2024 is a leap year.
            var leap = Rule21("2024-02-29");
            foreach (var index in new[] { 0, 1 }) Line(leap, index)["sourceDate"] = "2024-02-01";
            SqlTasks.VoucherCommand(leap, Scope("insert")).Dispose();
            // A monthly voucher must fall on the last day of its month, and line source dates must
            // fall within its period.
            Refused("Aylik mahsup tarihi ay sonu olmali.", () => SqlTasks.VoucherCommand(Rule21("2026-11-29"), Scope("insert")));
            var outside = Rule21(); Line(outside, 1)["sourceDate"] = "2026-12-01";
            Refused("Hareket kaynak tarihi donemle uyusmuyor.", () => SqlTasks.VoucherCommand(outside, Scope("insert")));
            var badTax = Rule21(); Line(badTax, 0)["counterpartyTaxId"] = "12345";
            // A five-digit tax id is refused; ten digits pass in the invoice test below.
            Refused("Hareket VKN/TCKN gecersiz.", () => SqlTasks.VoucherCommand(badTax, Scope("insert")));
        }

        [Fact]
        public void SourceInvoiceMustBeAFatWithAValidCounterpartyThatEveryLineCarries() {
            Func<Dictionary<string, object>> invoice = () => {
                var payload = Rule21();
                V(payload)["belgeTuru"] = "FAT";
                V(payload)["sourceDocument"] = Json("{'type':'invoice','number':'FTR-9','counterpartyTaxId':'1234567890','issueDate':'2026-11-15'}");
                foreach (var index in new[] { 0, 1 }) { Line(payload, index)["documentNo"] = "FTR-9"; Line(payload, index)["counterpartyTaxId"] = "1234567890"; }
                return payload;
            };
            using (var command = SqlTasks.VoucherCommand(invoice(), Scope("insert"))) {
                // For an invoice, the voucher number comes from the source document, not from
                // voucher_no.
                Assert.Equal("FTR-9", Value(command, "@voucher"));
                Assert.Equal("1234567890", Value(command, "@documentTaxId"));
                Assert.Contains(SqlTasks.DocumentDuplicateSql, command.CommandText);
            }
            var dek = invoice(); V(dek)["belgeTuru"] = "DEK";
            Refused("Fatura kaynak belge turu gecersiz.", () => SqlTasks.VoucherCommand(dek, Scope("insert")));
            var badId = invoice(); Data.Map(V(badId), "sourceDocument")["counterpartyTaxId"] = "12345678x";
            Refused("Fatura kaynak tarihi veya karsi taraf kimligi gecersiz.", () => SqlTasks.VoucherCommand(badId, Scope("insert")));
            var otherDocument = invoice(); Line(otherDocument, 1)["documentNo"] = "FTR-8";
            // Every line's document number must equal the source invoice's number.
            Refused("Hareket kaynak belgeyle uyusmuyor.", () => SqlTasks.VoucherCommand(otherDocument, Scope("insert")));
        }

        [Fact]
        public void RequireTextCapacityCountsNationalTypesInBytes() {
            // nvarchar lengths are in bytes, so 160 bytes hold 80 characters; -1 means max and
            // fits any length.
            SqlTasks.RequireTextCapacity("MUHHARACIKLAMA", "nvarchar", 160, 80);
            SqlTasks.RequireTextCapacity("MUHHARACIKLAMA", "varchar", -1, 5000);
            SqlTasks.RequireTextCapacity("MUHHARACIKLAMA3", "char", 42, 42);
            // 82 nvarchar bytes hold 41 characters, one short of 42; text is refused at any size.
            foreach (var column in new[] { new { type = "nvarchar", bytes = 82 }, new { type = "varchar", bytes = 41 }, new { type = "text", bytes = 9999 } })
                Assert.Equal("ETA_TEXT_CAPACITY | X | veri kesilmedi",
                    Assert.Throws<InvalidOperationException>(() => SqlTasks.RequireTextCapacity("X", column.type, column.bytes, 42)).Message);
        }
    }
}
