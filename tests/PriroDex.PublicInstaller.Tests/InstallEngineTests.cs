/*
 * Exercises the install engine end to end against locally running servers. Each test gets a fresh
 * temporary root folder, a new confirmed account whose session token goes into the
 * InstallSelection, and a message list that collects the engine's progress lines. A full Install
 * always stops at the signature check, so tests of the later steps call Register and
 * InstallVerifiedPackage directly with the payload zip from the stubs state folder. Dispose reads
 * the runtime pid before it deletes the root, because the state file lives inside it, and then
 * ends that process. The tests check the folders left behind, the cell status on the server and
 * the order of the progress phases.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace PriroDex.PublicInstaller.Tests
{
    /// <summary>
    /// The install engine against the running stand-in. Its package is refused at the signature
    /// check, so the steps behind it start from InstallVerifiedPackage with a zip of stubs/payload.
    /// </summary>
    public class InstallEngineTests : IDisposable
    {
        /// <summary>
        /// Shared by every account the tests create; each account gets a fresh email address, so
        /// reusing it causes no clash.
        /// </summary>
        private const string Password = "richtig-langes-passwort";
        /// <summary>
        /// Unique per test, because xUnit builds a new instance of the class for each test; the "N"
        /// format gives 32 hex digits without dashes.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "prirodex-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Collects every progress line the engine reports; tests read it back by position and by
        /// the text before the first colon.
        /// </summary>
        private readonly List<string> messages = new List<string>();

        public void Dispose()
        {
            // Must run before the delete on the next line, because the state file sits inside
            // root; tests that never start a runtime have no such file.
            int pid = PublicJson.GetInt(PublicJson.DeserializeObject(ReadOrEmpty(Path.Combine(root, "runtime", "runtime-state.json"))), "pid");
            if (Directory.Exists(root)) Directory.Delete(root, true);
            // GetProcessById throws ArgumentException when no process with that id is running, for
            // example when the runtime has already exited; that case is ignored so teardown still
            // finishes.
            try { if (pid > 0) Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { }
        }

        /// <summary>
        /// Lets Dispose run for tests that never got as far as starting a runtime.
        /// </summary>
        private static string ReadOrEmpty(string path) { return File.Exists(path) ? File.ReadAllText(path) : ""; }

        private InstallSelection Selection(string action)
        {
            // Shortcuts are turned off and startup is left empty, so the run creates no shortcuts
            // of its own.
            var selection = new InstallSelection { RootPath = root, InstallAction = action, CellRequestedName = "Testcell", CreateShortcuts = false, Startup = "" };
            // Each call registers a new account, so two selections never share a token; the cast
            // throws if the login answer holds the token as another type.
            selection.AccountSessionToken = (string)StubServer.NewAccount(StubServer.NewEmail(), Password)["token"];
            return selection;
        }

        private InstallResult InstallBehindSignatureCheck(InstallSelection selection)
        {
            // The same message list receives the progress of both calls below.
            var run = new InstallRun(selection, messages.Add);
            // Register runs first and its result is handed on, so the cell exists on the server
            // before the payload is applied; passing the local zip skips the download and the
            // signature check.
            return InstallEngine.InstallVerifiedPackage(run, InstallEngine.Register(run), StubServer.PayloadZip);
        }

        private static int DesktopZips()
        {
            // Counts diagnostic zips on the real desktop; tests compare the count before and after
            // a run, since earlier runs may already have left some there.
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // A missing desktop folder counts as zero instead of throwing.
            return Directory.Exists(desktop) ? Directory.GetFiles(desktop, "PriroDex-Diagnose-*.zip").Length : 0;
        }

        private void AssertNoProgramLifeOrRuntime()
        {
            // Used after failed or cancelled installs: none of these four working folders may
            // remain, while the cache and diagnostics may.
            Assert.False(Directory.Exists(Path.Combine(root, "program")));
            Assert.False(Directory.Exists(Path.Combine(root, "life")));
            Assert.False(Directory.Exists(Path.Combine(root, "runtime")));
            Assert.False(Directory.Exists(Path.Combine(root, "staging")));
        }

        [Fact]
        public void InspectTellsEmptyCompletedAndIncompleteFoldersApart()
        {
            // Only RootPath is set, because inspection just reads files and needs no account.
            var selection = new InstallSelection { RootPath = root };
            Directory.CreateDirectory(Path.Combine(root, "life"));
            // A life folder with no identity file in it is classified as incomplete.
            Assert.Equal("incomplete", InstallEngine.InspectExistingInstallation(selection).Classification);

            File.WriteAllText(Path.Combine(root, "life", "cell-identity.json"), "{\"cellId\":\"cell-a\",\"cellRequestedName\":\"Ava\"}");
            // installation.json names a different cell than the identity file, so the two disagree
            // and the result must be incomplete with no valid cell.
            File.WriteAllText(Path.Combine(root, "installation.json"), "{\"cellId\":\"cell-b\",\"version\":\"0.1.9\"}");
            ExistingInstallationInfo foreign = InstallEngine.InspectExistingInstallation(selection);
            // Now the cell IDs match, so the classification becomes valid, with each field read
            // from one of the two files; no genesis file is written, so HasGenesis stays false.
            File.WriteAllText(Path.Combine(root, "installation.json"), "{\"cellId\":\"cell-a\",\"version\":\"0.1.9\",\"installationId\":\"inst-1\"}");
            ExistingInstallationInfo valid = InstallEngine.InspectExistingInstallation(selection);
            // Deleting root afterwards shows that a missing folder is classified "none" rather
            // than throwing.
            Directory.Delete(root, true);
            ExistingInstallationInfo empty = InstallEngine.InspectExistingInstallation(selection);

            Assert.True(foreign.IsIncomplete);
            Assert.False(foreign.HasValidCell);
            Assert.Equal("valid", valid.Classification);
            Assert.Equal("cell-a", valid.CellId);
            Assert.Equal("Ava", valid.CellName);
            Assert.Equal("0.1.9", valid.InstalledVersion);
            Assert.Equal("inst-1", valid.InstallationId);
            Assert.False(valid.HasGenesis);
            Assert.Equal("none", empty.Classification);
            Assert.False(empty.HasAnyInstallation);
        }

        [Fact]
        public void DiscoveryFindsAnInstallationBelowTheTypedFolder()
        {
            // The installation sits one level below the typed folder, in a name with a space,
            // marked by its program subfolder; the unrelated sibling folder must not be reported.
            string below = Path.Combine(root, "Meine Cell");
            Directory.CreateDirectory(Path.Combine(below, "program"));
            Directory.CreateDirectory(Path.Combine(root, "Fotos"));

            IList<string> found = InstallEngine.DiscoverInstallationRoots(root);

            // Results are compared as full paths, so the engine returns normalised paths.
            Assert.Equal(Path.GetFullPath(below), found[0]);
            Assert.DoesNotContain(Path.GetFullPath(Path.Combine(root, "Fotos")), found);
        }

        [Fact]
        public void NewInstallStopsAtTheSignatureCheckAndCleansUp()
        {
            // Taken before the run, because a failed install leaves exactly one new diagnostics
            // zip on the desktop.
            int zips = DesktopZips();

            var error = Assert.Throws<InvalidOperationException>(() => InstallEngine.Install(Selection("new"), messages.Add));

            Assert.Equal("Payload-Signatur ungültig.", error.Message);
            Assert.StartsWith("Installationspaket wird geprueft", messages[0]);
            // The package download runs to completion before it is refused at the signature check.
            Assert.Contains(messages, m => m.StartsWith("Download: ") && m.Contains("(100.0%)"));
            AssertNoProgramLifeOrRuntime();
            // The downloaded package stays in the cache after the failure, while the working
            // folders are removed.
            Assert.True(File.Exists(Path.Combine(root, "cache", "prirodex-payload.zip")));
            Assert.Equal(zips + 1, DesktopZips());
            // The assert matches a raw JSON fragment, so it depends on the exact key order and
            // spacing the log writes.
            Assert.Contains("\"Phase\":\"Signatur prüfen\",\"Status\":\"failed\"", File.ReadAllText(InstallerDiagnostics.LogPath));
        }

        [Fact]
        public void CancellationDuringTheDownloadEndsCancelledAndCleansUp()
        {
            InstallSelection selection = Selection("new");
            int zips = DesktopZips();

            Assert.Throws<OperationCanceledException>(() => InstallEngine.Install(selection, m =>
            {
                messages.Add(m);
                // Cancellation is requested from inside the progress callback at the first
                // download message, so it takes effect mid-download.
                if (m.StartsWith("Download: ")) InstallEngine.RequestCancellation(selection);
            }));

            AssertNoProgramLifeOrRuntime();
            Assert.False(File.Exists(Path.Combine(root, "cache", "prirodex-payload.zip")));
            // Only the partial ".download" file is kept and the finished name never appears; the
            // resume test below starts from such a half file.
            Assert.True(File.Exists(Path.Combine(root, "cache", "prirodex-payload.zip.download")));
            Assert.Equal(zips + 1, DesktopZips());
        }

        [Fact]
        public void ARefusedRegistrationShowsTheServersAnswerWithoutTheToken()
        {
            InstallSelection selection = Selection("new");
            // An invalid token makes the server refuse the registration.
            selection.AccountSessionToken = "abgelaufener-konto-token-0123456789";

            var error = Assert.Throws<InvalidOperationException>(() => InstallEngine.Install(selection, messages.Add));

            Assert.Contains("Die Anmeldung ist abgelaufen.", error.Message);
            // The server's answer reaches the exception message while the token itself must not.
            Assert.DoesNotContain(selection.AccountSessionToken, error.Message);
            AssertNoProgramLifeOrRuntime();
        }

        [Fact]
        public void NewInstallBehindTheSignatureCheckBringsTheCellToLife()
        {
            InstallSelection selection = Selection("new");

            // Runs every step after the signature check; the asserts below check identity,
            // genesis, stored credential, server status, running runtime and version.
            InstallResult result = InstallBehindSignatureCheck(selection);

            Dictionary<string, object> identity = PublicJson.DeserializeObject(File.ReadAllText(Path.Combine(root, "life", "cell-identity.json")));
            Assert.Equal(result.CellId, identity["cellId"]);
            Assert.True(File.Exists(Path.Combine(root, "life", "genesis-nullstate.json")));
            Assert.True(SecureCredentialStore.Exists(selection.InstallationszugangPath));
            Assert.Equal("completed", StubServer.Cell(selection.AccountSessionToken, result.CellId)["installation_status"]);
            // This running runtime is the process whose pid Dispose later ends.
            Assert.Equal("running", PublicJson.GetString(PublicJson.DeserializeObject(File.ReadAllText(Path.Combine(root, "runtime", "runtime-state.json"))), "state"));
            Dictionary<string, object> installation = PublicJson.DeserializeObject(File.ReadAllText(Path.Combine(root, "installation.json")));
            Assert.Equal("0.1.10", installation["version"]);
            Assert.Equal(Path.Combine(root, "program"), result.InstallationPath);
            Assert.Equal("new", result.Action);
            Assert.False(Directory.Exists(Path.Combine(root, "staging")));
            Assert.Equal("valid", InstallEngine.InspectExistingInstallation(new InstallSelection { RootPath = root }).Classification);
            // Phases are recovered by cutting each message at its first colon and dropping
            // repeats, so this array fixes both the set and the order of the twelve phases.
            Assert.Equal(new[] { "Installationspaket wird geprueft", "Programmdateien werden vorbereitet", "Vorhandene Installation wird untersucht", "Konto und Cell-Zuordnung werden geprueft", "Cell-Identitaet wird vorbereitet", "Serverregistrierung wird abgeschlossen", "Genesis wird erzeugt oder geprueft", "Habitat wird initialisiert oder geprueft", "Runtime wird gestartet", "Lebenszeichen wird geprueft", "Oberflaeche und Tray werden eingerichtet", "Installation wird abgeschlossen" },
                messages.Select(m => m.Split(':')[0]).Distinct().ToArray());
        }

        [Fact]
        public void RepairRebuildsAMissingGenesis()
        {
            InstallSelection selection = Selection("new");
            string cellId = InstallBehindSignatureCheck(selection).CellId;
            // The genesis that HasGenesis checks lives under runtime, apart from the
            // genesis-nullstate file in life.
            string genesis = Path.Combine(root, "runtime", "cell-genesis.json");
            File.Delete(genesis);
            Assert.False(InstallEngine.InspectExistingInstallation(selection).HasGenesis);
            // Switching the action on the same selection reuses account and root, and repair must
            // keep the cell ID.
            selection.InstallAction = "repair";

            InstallResult repaired = InstallBehindSignatureCheck(selection);

            Assert.Equal(cellId, repaired.CellId);
            Assert.True(InstallEngine.InspectExistingInstallation(selection).HasGenesis);
            // Exactly one backup folder shows the repair made a single backup.
            Assert.Single(Directory.GetDirectories(Path.Combine(root, "backups")));
        }

        [Fact]
        public void ResetAllDecommissionsTheOldCellAndInstallsANewOne()
        {
            InstallSelection selection = Selection("new");
            string oldCell = InstallBehindSignatureCheck(selection).CellId;
            // reset-all on the same selection registers a new cell and leaves the old one marked
            // decommissioned on the server.
            selection.InstallAction = "reset-all";

            string newCell = InstallBehindSignatureCheck(selection).CellId;

            Assert.NotEqual(oldCell, newCell);
            Assert.Equal("decommissioned", StubServer.Cell(selection.AccountSessionToken, oldCell)["installation_status"]);
            Assert.Equal(newCell, InstallEngine.InspectExistingInstallation(selection).CellId);

            // The server echoes the trimmed cell ID it was sent.
            var padded = new InstallSelection { CellId = " " + newCell + " ", AccountSessionToken = selection.AccountSessionToken };
            Assert.Equal(newCell, new RegisteredDecommissionClient().DecommissionBeforeFullDelete(padded, "").CellId);
        }

        [Fact]
        public void DownloadResumesAndRefusesWrongHashesAndForeignHosts()
        {
            // The real package bytes give both the expected file and the true hash, so only the
            // fields changed below can fail.
            byte[] package = File.ReadAllBytes(StubServer.PayloadZip);
            var manifest = new InstallerManifest
            {
                Ok = true, PackageUrl = "https://download.packagehub.example/releases/prirodex-payload.zip", PackageSha256 = InstallEngine.Sha256Hex(package),
                PackageSize = package.Length, Signature = "AAAA", SignatureAlgorithm = "rsa-sha256-payload"
            };
            Directory.CreateDirectory(root);
            // The first half of the package is laid down as a partial download; the verifier must
            // resume from it, so the first progress line never shows 0.0%.
            File.WriteAllBytes(Path.Combine(root, "prirodex-payload.zip.download"), package.Take(package.Length / 2).ToArray());

            var resumed = Assert.Throws<InvalidOperationException>(() => new PayloadDownloadVerifier().DownloadAndVerify(manifest, root, messages.Add));
            Assert.Equal("Payload-Signatur ungültig.", resumed.Message);
            // The resumed file matches the package byte for byte, so only the signature is
            // refused.
            Assert.Equal(package, File.ReadAllBytes(Path.Combine(root, "prirodex-payload.zip")));
            Assert.DoesNotContain("(0.0%)", messages[0]);

            // Sixty-four zeros have the length of a SHA-256 hex string but fail the hash
            // comparison.
            manifest.PackageSha256 = new string('0', 64);
            var wrongHash = Assert.Throws<InvalidOperationException>(() => new PayloadDownloadVerifier().DownloadAndVerify(manifest, root));
            Assert.Equal("Payload-Hash stimmt nicht mit Manifest überein.", wrongHash.Message);

            // Only the host changes; the verifier refuses any package URL outside its download
            // host.
            manifest.PackageUrl = "https://api.prirodex.example/releases/prirodex-payload.zip";
            var foreign = Assert.Throws<InvalidOperationException>(() => new PayloadDownloadVerifier().DownloadAndVerify(manifest, root));
            Assert.Equal("Paket-Download muss von download.packagehub.example kommen.", foreign.Message);
        }
    }
}
