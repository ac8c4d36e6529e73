/*
 * Tests the tray app's settings state machine and its persistence, X25519 key generation, and the
 * alert flags of UIService. Each settings test starts from NewSettings, so no saved configuration
 * exists at first. SettingsService instances made later read the same file, which is how the tests
 * check what survives a restart.
 */
using System;
using System.Collections.Generic;
using Org.BouncyCastle.Crypto.Parameters;
using SecureEdge.Model;
using SecureEdge.Service;
using Xunit;

namespace SecureEdge.Tests
{
    public class TrayAppTests
    {
        [Fact]
        public void SettingsStateChangesAreRaisedAndSurviveARestart()
        {
            var settings = TestEnvironment.NewSettings();
            var changes = new List<(ISettingsService.ConfigurationState, ISettingsService.ConfigurationState)>();
            // Changes are recorded as (initial, new) pairs. The FindAll below drops pairs whose
            // two states are equal, so any event raised without a real change is ignored.
            settings.StateChanged += (sender, args) => changes.Add((args.InitialState, args.NewState));
            Assert.Equal(ISettingsService.ConfigurationState.Unassociated, settings.State);

            // Each group of fields moves the state one step: organization code and client id give
            // Associated, client key and secret give Paired, the WireGuard public key gives
            // Pending, and IsRejected gives Rejected.
            settings.OrganizationCode = "ORG";
            settings.OAuthClientId = "client";
            settings.UpdateState();
            settings.ClientKey = "key";
            settings.ClientSecret = "secret";
            settings.UpdateState();
            settings.WireGuardPublicKey = "public";
            settings.UpdateState();
            settings.IsRejected = true;
            settings.UpdateState();

            Assert.Equal(new[]
            {
                (ISettingsService.ConfigurationState.Unassociated, ISettingsService.ConfigurationState.Associated),
                (ISettingsService.ConfigurationState.Associated, ISettingsService.ConfigurationState.Paired),
                (ISettingsService.ConfigurationState.Paired, ISettingsService.ConfigurationState.Pending),
                (ISettingsService.ConfigurationState.Pending, ISettingsService.ConfigurationState.Rejected),
            }, changes.FindAll(change => change.Item1 != change.Item2));
            var clientUuid = settings.ClientUuid;

            // A fresh instance reads the saved file, so both the state and ClientUuid come back as
            // they were saved.
            var restarted = new SettingsService();
            Assert.Equal(ISettingsService.ConfigurationState.Rejected, restarted.State);
            Assert.Equal(clientUuid, restarted.ClientUuid);

            restarted.ResetClientStateToPaired();
            Assert.Equal(ISettingsService.ConfigurationState.Paired, restarted.State);
            restarted.ResetClientState();
            // The reset is checked through fresh instances, showing it is written to the file and
            // that ClientUuid is kept.
            Assert.Equal(ISettingsService.ConfigurationState.Unassociated, new SettingsService().State);
            Assert.Equal(clientUuid, new SettingsService().ClientUuid);
        }

        [Fact]
        public void AKeypairsPublicKeyIsTheX25519PublicKeyOfItsPrivateKey()
        {
            var keypair = Keypair.Generate();

            // The private key decodes to a raw X25519 key, and the public key BouncyCastle derives
            // from it must match keypair.Public as Base64.
            var privateKey = new X25519PrivateKeyParameters(Convert.FromBase64String(keypair.Private));
            Assert.Equal(keypair.Public, Convert.ToBase64String(privateKey.GeneratePublicKey().GetEncoded()));
            // A second generation giving a different private key shows that keys are freshly made
            // on each call.
            Assert.NotEqual(keypair.Private, Keypair.Generate().Private);
        }

        [Fact]
        public void TheRejectedAlertOutlivesItsAcknowledgementAndNamesTheReason()
        {
            var settings = TestEnvironment.NewSettings();
            var uiService = new UIService(settings);
            // The reason is set before the alert is raised and changed after acknowledgement
            // below, showing that AlertMessage follows the current RejectReason on each read.
            settings.RejectReason = ISettingsService.RejectionReason.Safecheck;

            uiService.HasRejectedAlert = true;

            Assert.True(uiService.HasAlert && uiService.HasUnacknowledgedAlert);
            Assert.Contains("security policy", uiService.AlertMessage);

            // Acknowledging clears only the unacknowledged flag; the rejected alert itself stays.
            uiService.AcknowledgeAlerts();

            Assert.True(uiService.HasAlert);
            Assert.False(uiService.HasUnacknowledgedAlert);
            settings.RejectReason = ISettingsService.RejectionReason.Admin;
            Assert.Contains("administrator", uiService.AlertMessage);
        }

        [Fact]
        public void AcknowledgingTheNeedsRekeyAlertAsksForTheLogInAndClearsIt()
        {
            var uiService = new UIService(TestEnvironment.NewSettings());
            int acknowledged = 0;
            uiService.NeedsReKeyAcknowledged += (sender, args) => acknowledged++;
            uiService.HasNeedsRekeyAlert = true;
            uiService.HasCheckInAlert = true;

            // One acknowledgement raises NeedsReKeyAcknowledged, clears the rekey alert and marks
            // the check-in alert as acknowledged, which leaves no alert showing.
            uiService.AcknowledgeAlerts();

            Assert.Equal(1, acknowledged);
            Assert.False(uiService.HasNeedsRekeyAlert);
            Assert.True(uiService.HasAcknowledgedCheckInAlert);
            Assert.False(uiService.HasAlert);

            // With the rekey alert already cleared, a second acknowledgement raises no event.
            uiService.AcknowledgeAlerts();
            Assert.Equal(1, acknowledged);
        }
    }
}
