/*
 * Runs PSOperations against an Exchange store kept as a folder, named by a process-wide
 * environment variable. A file called server holds the server name, and deleting it makes the
 * server unreachable. After a grant, an empty identity is answered the same as the administrator
 * account. Failures are logged to PSOperations-*.csv files in the install's Logs folder.
 */
using System;
using System.IO;
using ExSignLib;
using Xunit;

namespace ExSign.Tests
{
    /// <summary>
    /// PSOperations on the Exchange management shell stand-in, whose store is a fresh folder.
    /// </summary>
    public class PSOperationsTests : Install
    {
        private readonly string store;
        private readonly string logs;

        /// <summary>
        /// Each test creates its own store and overwrites the process-wide variable pointing at it.
        /// </summary>
        public PSOperationsTests()
        {
            store = Path.Combine(InstallPath, "exchange");
            logs = Path.Combine(InstallPath, "Logs");
            Directory.CreateDirectory(store);
            Environment.SetEnvironmentVariable("EXCHANGE_STANDIN_STORE", store);
            File.WriteAllText(Path.Combine(store, "server"), "exchange.example.com");
        }

        [Fact]
        public void ImpersonationRoleIsGrantedWhenMissing()
        {
            using (PSOperations ps = new PSOperations(0, logs))
            {
                // Before the grant, the empty identity has no role assignment.
                Assert.False(ps.GetManagementRoleAssignment(""));
                Assert.True(ps.SetManagementRoleAssignment("administrator@example.com", ""));
                Assert.True(ps.GetManagementRoleAssignment(""));
                Assert.True(ps.GetManagementRoleAssignment("administrator@example.com"));
                Assert.False(ps.GetManagementRoleAssignment("bob@example.com"));
            }
        }

        [Fact]
        public void GetEWSGivesTheServerName()
        {
            using (PSOperations ps = new PSOperations(0, logs))
            {
                Assert.Equal("exchange.example.com", ps.GetEWS(""));
            }
        }

        /// <summary>
        /// With no server file, every call returns false or an empty string instead of throwing,
        /// and together they write exactly one log file.
        /// </summary>
        [Fact]
        public void UnreachableServerGivesFalseAndEmptyAndIsLogged()
        {
            File.Delete(Path.Combine(store, "server"));
            using (PSOperations ps = new PSOperations(0, logs))
            {
                Assert.False(ps.GetManagementRoleAssignment(""));
                Assert.False(ps.SetManagementRoleAssignment("administrator@example.com", ""));
                Assert.Equal("", ps.GetEWS(""));
            }
            Assert.Single(Directory.GetFiles(logs, "PSOperations-*.csv"));
        }
    }
}
