using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace PriroDex.PublicInstaller.Tests
{
    /// <summary>
    /// The account jobs of the wizard, through the clients it calls, against the running stand-in.
    /// </summary>
    public class AccountTests
    {
        private const string Api = StubServer.AccountApi;
        private const string Password = "richtig-langes-passwort";

        [Fact]
        public void NewAccountIsCreatedConfirmedAndLoggedIn()
        {
            string email = StubServer.NewEmail();
            Assert.True(AccountRecoveryClient.CheckAvailability(Api, email, "cell-handle", "Neue Cell " + Guid.NewGuid().ToString("N")).Ok);
            Assert.True(ServerRegistrationClient.CreateAccount(Api, email, "cell-" + Guid.NewGuid().ToString("N").Substring(0, 16), "DE", "18+", Password).Ok);
            Assert.True(ServerRegistrationClient.CheckConfirmation(Api, email, StubServer.LastCode(email, "confirmation")).Ok);

            InstallerUiResponse login = ServerRegistrationClient.Login(Api, email, Password);

            Assert.True(login.Ok);
            Assert.Equal(email, login.Data["email"]);
            Assert.True(((string)login.Data["token"]).Length >= 32);
        }

        [Fact]
        public void RefusalsCarryTheServersMessageAndAreFinal()
        {
            string email = StubServer.NewEmail();
            StubServer.NewAccount(email, Password);

            InstallerUiResponse taken = AccountRecoveryClient.CheckAvailability(Api, email, "x", "Cell " + Guid.NewGuid().ToString("N"));
            InstallerUiResponse wrong = ServerRegistrationClient.Login(Api, email, "falsches-passwort-123");

            Assert.False(taken.Ok);
            Assert.Equal("email-taken", taken.Error.Code);
            Assert.Equal("Für diese E-Mail-Adresse besteht bereits ein Konto.", taken.Error.Message);
            Assert.False(taken.Error.Retryable);
            Assert.False(wrong.Ok);
            Assert.Equal("E-Mail-Adresse oder Passwort ist falsch.", wrong.Error.Message);
            Assert.False(wrong.Error.Retryable);
            Assert.Equal(InstallerDiagnostics.LogPath, wrong.Error.LogPath);
        }

        [Fact]
        public void LoginByIdentityListsTheAccountsCells()
        {
            string email = StubServer.NewEmail();
            string username = (string)StubServer.NewAccount(email, Password)["username"];
            InstallerUiResponse login = AccountRecoveryClient.LoginByIdentity(Api, username, Password);
            Assert.True(login.Ok);
            string token = (string)login.Data["token"];
            var register = new Dictionary<string, object> { { "accountToken", token }, { "requestedName", "Luna" } };
            string cellId = PublicJson.Deserialize<InstallerRegistrationResult>(PublicRuntimeSupport.PostJson(BrireMexUrls.Api("v1/installer/register.php"), register, s => s)).CellId;

            Dictionary<string, object> cell = StubServer.Cell(token, cellId);

            Assert.Equal("Luna", cell["requested_name"]);
            Assert.Equal("registered", cell["installation_status"]);
            Assert.True((bool)cell["canResume"]);
        }

        [Fact]
        public void ForgottenPasswordIsReset()
        {
            string email = StubServer.NewEmail();
            StubServer.NewAccount(email, Password);
            Assert.True(AccountRecoveryClient.RequestPasswordReset(Api, email).Ok);

            InstallerUiResponse reset = AccountRecoveryClient.CompletePasswordReset(Api, email, StubServer.LastCode(email, "password-reset"), "ein-neues-passwort-2026");

            Assert.True(reset.Ok);
            Assert.True(AccountRecoveryClient.LoginByIdentity(Api, email, "ein-neues-passwort-2026").Ok);
            Assert.False(AccountRecoveryClient.LoginByIdentity(Api, email, Password).Ok);
        }

        [Fact]
        public void ResentCodeConfirmsTheAccount()
        {
            string email = StubServer.NewEmail();
            Assert.True(ServerRegistrationClient.CreateAccount(Api, email, "cell-" + Guid.NewGuid().ToString("N").Substring(0, 16), "DE", "18+", Password).Ok);
            string first = StubServer.LastCode(email, "confirmation");
            InstallerUiResponse unconfirmed = ServerRegistrationClient.Login(Api, email, Password);

            Assert.True(ServerRegistrationClient.ResendConfirmation(Api, email, Password).Ok);
            string second = StubServer.LastCode(email, "confirmation");

            Assert.Equal("not-confirmed", unconfirmed.Error.Code);
            Assert.NotEqual(first, second);
            Assert.True(ServerRegistrationClient.CheckConfirmation(Api, email, second).Ok);
            Assert.True(ServerRegistrationClient.Login(Api, email, Password).Ok);
        }

        [Fact]
        public void ABaseUrlForAnotherHostIsRefusedWithoutARequest()
        {
            InstallerUiResponse response = ServerRegistrationClient.Login("https://api.packagehub.example", "a@example.org", Password);

            Assert.False(response.Ok);
            // A request would have ended in a network error: that host is not served here.
            Assert.Equal("client-error", response.Error.Code);
            Assert.Equal("Ungültiger API-Endpunkt.", response.Error.Message);
        }

        [Fact]
        public void ServerCallsAreLoggedWithoutSecrets()
        {
            string email = StubServer.NewEmail();
            string token = (string)StubServer.NewAccount(email, Password)["token"];

            string log = File.ReadAllText(InstallerDiagnostics.LogPath);

            Assert.Contains(email, log);
            Assert.DoesNotContain(token, log);
            Assert.DoesNotContain(Password, log);
        }
    }
}
