/*
 * Finds the local server state folder by walking up from the test binaries until stubs/server.js
 * appears, and wraps the account calls tests need. NewAccount chains account creation,
 * confirmation with the code read from the outbox file, and login; Cell looks up one cell's server
 * record through the account's cell list. The static fields are set once on first use, so a
 * missing stubs folder fails every test that touches the class with a type initialisation error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PriroDex.PublicInstaller.Tests
{
    /// <summary>
    /// Reaches the running stand-in servers of stubs/ (started by stubs/start.sh) and their outbox.
    /// </summary>
    internal static class StubServer
    {
        public const string AccountApi = "https://api.habitat-network.example";
        public static readonly string StateDirectory = FindStateDirectory();
        public static readonly string PayloadZip = Path.Combine(StateDirectory, "prirodex-payload.zip");

        private static string FindStateDirectory()
        {
            // Walks parent folders up to the drive root; the loop ends when Parent returns null.
            for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "stubs", "server.js"))) return Path.Combine(dir.FullName, "stubs", "state");
            throw new InvalidOperationException("stubs/ not found");
        }

        public static string NewEmail()
        {
            // Twelve hex digits of a new GUID keep addresses unique across runs, so accounts never
            // collide.
            return "test-" + Guid.NewGuid().ToString("N").Substring(0, 12) + "@example.org";
        }

        /// <summary>The last code of that kind mailed to the address, as the outbox holds it.</summary>
        public static string LastCode(string email, string kind)
        {
            // Address and kind are framed by spaces, so one address cannot match inside a longer
            // one; LastOrDefault picks the newest code when several were mailed.
            string line = File.ReadAllLines(Path.Combine(StateDirectory, "outbox.txt")).LastOrDefault(l => l.Contains(" " + email + " " + kind + " "));
            Assert.NotNull(line);
            // The code is the last space-separated word of the outbox line.
            return line.Split(' ').Last();
        }

        /// <summary>Creates, confirms and logs in a new account; returns its login answer.</summary>
        public static Dictionary<string, object> NewAccount(string email, string password)
        {
            // Each assert stops the chain at the first step the server refuses.
            Assert.True(ServerRegistrationClient.CreateAccount(AccountApi, email, "cell-" + Guid.NewGuid().ToString("N").Substring(0, 16), "DE", "18+", password).Ok);
            Assert.True(ServerRegistrationClient.CheckConfirmation(AccountApi, email, LastCode(email, "confirmation")).Ok);
            InstallerUiResponse login = ServerRegistrationClient.Login(AccountApi, email, password);
            Assert.True(login.Ok);
            return login.Data;
        }

        public static Dictionary<string, object> Cell(string accountToken, string cellId)
        {
            InstallerUiResponse cells = AccountRecoveryClient.ListCells(AccountApi, accountToken);
            Assert.True(cells.Ok);
            // Single throws if the account lists the cell zero times or more than once.
            return ((System.Collections.IEnumerable)cells.Data["cells"]).Cast<Dictionary<string, object>>().Single(c => (string)c["cell_id"] == cellId);
        }
    }
}
