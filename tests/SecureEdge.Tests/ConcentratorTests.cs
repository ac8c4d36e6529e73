/*
 * Each test starts a ConcentratorStandIn for its own scope and takes a fresh device through
 * association and pairing with AssociateAndPair. It then changes the device on the concentrator
 * side with standIn.Admin and calls CheckIn to see what SecureEdgeService stored in
 * SettingsService. Without approve: true the device stays Pending until an approve action; with
 * it, the first check-in after pairing ends Configured. Results are read from SettingsService
 * properties, and some tests build a second SettingsService to show that a value was stored rather
 * than only held by the instance under test.
 */
using System.Threading.Tasks;
using SecureEdge.Service;
using SecureEdge.ViewModel;
using Xunit;

namespace SecureEdge.Tests
{
    /// <summary>The tray app's associate, pair, check-in, reject, rekey and log-out flows, through SecureEdgeService and SettingsService, against the concentrator stand-in.</summary>
    public class ConcentratorTests
    {
        /// <summary>
        /// xUnit builds a new instance of this class for every test, so each test gets its own
        /// settings from TestEnvironment.NewSettings and its own service over them.
        /// </summary>
        private readonly SettingsService settings = TestEnvironment.NewSettings();
        private readonly SecureEdgeService service;

        public ConcentratorTests()
        {
            service = new SecureEdgeService(settings);
        }

        private async Task AssociateAndPair()
        {
            var associate = new AssociateViewModel(service) { OrganizationCode = ConcentratorStandIn.OrganizationCode };
            await associate.Associate();
            Assert.Null(associate.ErrorMessage);
            Assert.Same(ISecureEdgeService.Result.Success, await service.PerformPair("access-token"));
        }

        /// <summary>
        /// Fails the test unless the check-in request itself succeeds, then returns the state that
        /// the check-in left in settings for the caller to compare.
        /// </summary>
        private async Task<ISettingsService.ConfigurationState> CheckIn()
        {
            Assert.True((await service.PerformConcentratorCheckIn()).IsSuccessful);
            return settings.State;
        }

        [Fact]
        public async Task AssociatingStoresTheOrganizationForAKnownCodeAndNothingForAnUnknownOne()
        {
            using var standIn = new ConcentratorStandIn();
            var associate = new AssociateViewModel(service) { OrganizationCode = "UNKNOWN" };

            await associate.Associate();

            // An unknown code gives this message and leaves the settings untouched: no
            // organization code is stored and the state is still Unassociated.
            Assert.Equal("No organization has this code.", associate.ErrorMessage);
            Assert.Null(settings.OrganizationCode);
            Assert.Equal(ISettingsService.ConfigurationState.Unassociated, settings.State);

            associate.OrganizationCode = ConcentratorStandIn.OrganizationCode;
            await associate.Associate();

            Assert.Null(associate.ErrorMessage);
            Assert.Equal("Demo Organization", settings.OrganizationName);
            Assert.Equal(ISettingsService.ConfigurationState.Associated, settings.State);
            // A second SettingsService reads Associated back, so the association was stored and
            // not only kept in this instance.
            Assert.Equal(ISettingsService.ConfigurationState.Associated, new SettingsService().State);
        }

        [Fact]
        public async Task APairedDeviceWaitsForApprovalThenStoresTheConfig()
        {
            using var standIn = new ConcentratorStandIn();
            await AssociateAndPair();
            Assert.Equal(ISettingsService.ConfigurationState.Pending, settings.State);
            // Before the admin approves, the check-in request succeeds but the device stays
            // Pending.
            Assert.Equal(ISettingsService.ConfigurationState.Pending, await CheckIn());

            standIn.Admin("approve");

            Assert.Equal(ISettingsService.ConfigurationState.Configured, await CheckIn());
            Assert.Equal(ConcentratorStandIn.OrganizationCode, settings.Config.OrgCode);
            Assert.Equal("127.0.0.1", settings.Config.Peers[0].Endpoint.Ip);
            Assert.Equal(settings.Config, new SettingsService().Config);
        }

        [Fact]
        public async Task ARejectedDeviceEndsRejectedWithItsReason()
        {
            using var standIn = new ConcentratorStandIn(approve: true);
            await AssociateAndPair();
            Assert.Equal(ISettingsService.ConfigurationState.Configured, await CheckIn());

            // A reject with soft_client_config_status=Rejected maps to the Safecheck reason and
            // clears the stored config. The plain reject below maps to the Admin reason.
            standIn.Admin("reject", "?soft_client_config_status=Rejected");

            Assert.Equal(ISettingsService.ConfigurationState.Rejected, await CheckIn());
            Assert.Equal(ISettingsService.RejectionReason.Safecheck, settings.RejectReason);
            Assert.Null(settings.Config);

            standIn.Admin("reject");

            Assert.Equal(ISettingsService.ConfigurationState.Rejected, await CheckIn());
            Assert.Equal(ISettingsService.RejectionReason.Admin, settings.RejectReason);
        }

        [Fact]
        public async Task ReKeyStoresNewKeysThatTheNextCheckInIsAcceptedWith()
        {
            using var standIn = new ConcentratorStandIn(approve: true);
            await AssociateAndPair();
            Assert.Equal(ISettingsService.ConfigurationState.Configured, await CheckIn());
            var firstPublicKey = settings.WireGuardPublicKey;

            standIn.Admin("rekey");

            // After a rekey on the concentrator side, the check-in drops the device back to Paired
            // and clears its public key. PerformReKey then stores a different key and sets
            // Configured by itself, without waiting for another check-in.
            Assert.Equal(ISettingsService.ConfigurationState.Paired, await CheckIn());
            Assert.Null(settings.WireGuardPublicKey);

            Assert.Same(ISecureEdgeService.Result.Success, await service.PerformReKey("access-token"));

            Assert.NotEqual(firstPublicKey, settings.WireGuardPublicKey);
            Assert.Equal(ISettingsService.ConfigurationState.Configured, settings.State);
            Assert.Equal(ISettingsService.ConfigurationState.Configured, await CheckIn());
        }

        [Fact]
        public async Task ARequestWithAWrongSignatureIsRefused()
        {
            using var standIn = new ConcentratorStandIn();
            await AssociateAndPair();
            settings.ClientSecret = "not-the-secret";

            var result = await new SecureEdgeService(settings).PerformConcentratorCheckIn();

            Assert.Equal("invalid_signature", result.ErrorType);
            Assert.Equal(ISettingsService.ConfigurationState.Pending, settings.State);
        }

        [Fact]
        public async Task LogOutKeepsThePairingSoThatLoggingInAgainEndsConfiguredWithANewKey()
        {
            using var standIn = new ConcentratorStandIn(approve: true);
            await AssociateAndPair();
            Assert.Equal(ISettingsService.ConfigurationState.Configured, await CheckIn());
            var firstPublicKey = settings.WireGuardPublicKey;

            // Log-out clears the config but keeps the pairing, so PerformReKey with a new token is
            // enough to reach Configured again, under a key that differs from the first.
            Assert.True(await service.PerformLogOut());

            Assert.Equal(ISettingsService.ConfigurationState.Paired, settings.State);
            Assert.Null(settings.Config);

            Assert.Same(ISecureEdgeService.Result.Success, await service.PerformReKey("new-access-token"));

            Assert.Equal(ISettingsService.ConfigurationState.Configured, settings.State);
            Assert.NotNull(settings.WireGuardPublicKey);
            Assert.NotEqual(firstPublicKey, settings.WireGuardPublicKey);
        }
    }
}
