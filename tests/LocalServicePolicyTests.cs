using System;
using System.Linq;
using Xunit;

namespace Taldario.Native.Tests {
    public class LocalServicePolicyTests {
        /// <summary>
        /// The tests treat this "lpc:" plus machine-name form as the only accepted server.
        /// </summary>
        static readonly string Local = "lpc:" + Environment.MachineName;

        [Fact]
        public void AcceptsOnlyThisMachineAndAnExplicitInstance() {
            // The server matches this machine regardless of case.
            new LocalServicePolicy(Local.ToUpperInvariant(), false, false);
            new LocalServicePolicy(Local + "\\SQL_2019", false, false);
            // Rejected: null, a bare name, another machine, a "tcp:" prefix, an empty instance, an
            // instance starting with a digit, a 17-character instance and a semicolon.
            foreach (var server in new[] { null, Environment.MachineName, "lpc:other", "tcp:" + Environment.MachineName, Local + "\\", Local + "\\1SQL", Local + "\\ABCDEFGHIJKLMNOPQ", Local + "\\SQL;x" })
                SqlTasksTests.Refused("Servis yalniz bu bilgisayardaki acikca secilmis SQL ornegine baglanir.", () => new LocalServicePolicy(server, true, true));
        }

        [Fact]
        public void AdvertisesWriteCapabilitiesOnlyWhenWritesAreAllowed() {
            // A read-only policy lists exactly these four; allowing writes appends four more after
            // them.
            Assert.Equal(new[] { "system.inventory", "eta.sql.read", "eta.sql.scoped_read", "eta.sql.catalog" }, new LocalServicePolicy(Local, false, false).Capabilities);
            Assert.Equal(new[] { "eta.sql.write", "eta.accounting.voucher", "eta.accounting.document_check.v1", "eta.accounting.rules.v2" },
                new LocalServicePolicy(Local, true, false).Capabilities.Skip(4));
        }

        [Fact]
        public void ApplyPinsTheServerAndDropsTheOldCompanySource() {
            // The stored server differs from the policy only in case, so it counts as the same
            // target.
            var config = Data.Object("sql_server", Local.ToUpperInvariant(), "company_source", Data.Object("database", "x"));
            new LocalServicePolicy(Local, false, true).Apply(config);
            Assert.True(config.ContainsKey("company_source"));
            // Apply rewrites the server in the policy's spelling and records it as the trusted
            // server.
            Assert.Equal(Local, config["sql_server"]);
            Assert.Equal(Local, config["sql_trusted_server"]);
            config["sql_server"] = "OTHER";
            // A different stored server drops company_source and clears the trusted server.
            new LocalServicePolicy(Local, false, false).Apply(config);
            Assert.False(config.ContainsKey("company_source"));
            Assert.Equal("", config["sql_trusted_server"]);
        }

        [Fact]
        public void CheckAllowsReadsAndAllowedWritesButNeverATargetChange() {
            var reading = new LocalServicePolicy(Local, false, false);
            var writing = new LocalServicePolicy(Local, true, false);
            foreach (var type in new[] { "system.inventory", "eta.sql.connect", "eta.sql.catalog", "eta.sql.companies", "eta.sql.discover" })
                reading.Check(type, Data.Object("server", Local.ToUpperInvariant(), "trust_certificate", false));
            const string refused = "Bu servis icin gorev izni yok; yazma yerel kurulumda ayrica acilmalidir.";
            foreach (var type in new[] { "eta.sql.write", "eta.accounting.voucher" }) {
                SqlTasksTests.Refused(refused, () => reading.Check(type, Data.Object()));
                writing.Check(type, Data.Object());
            }
            // Even with writes allowed, types outside the policy's list are refused.
            foreach (var type in new[] { "eta.accounting.document_check.v1", "eta.sql.read", "shell" })
                SqlTasksTests.Refused(refused, () => writing.Check(type, Data.Object()));
            // A payload can change neither the server nor the certificate setting.
            SqlTasksTests.Refused("SQL hedefi web goreviyle degistirilemez.", () => reading.Check("eta.sql.connect", Data.Object("server", "localhost")));
            SqlTasksTests.Refused("Sertifika ilkesi web goreviyle degistirilemez.", () => reading.Check("eta.sql.connect", Data.Object("trust_certificate", true)));
            reading.Check("eta.sql.query", Data.Object("source_table", Data.Object()));
            // Service queries must name a source_table; raw SQL alone is refused.
            SqlTasksTests.Refused("Servis sorgusu dogrulanan tek kaynak tabloyla sinirli olmalidir.", () => reading.Check("eta.sql.query", Data.Object("sql", "SELECT 1")));
        }
    }
}
