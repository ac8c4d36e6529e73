/*
 * Pins down the text that WireGuardConfig.ToWgQuickConfig produces and how WireGuardConfig
 * equality behaves. The two helpers build new lists and objects on every call. That lets each test
 * change one instance without touching another.
 */
using System.Collections.Generic;
using SecureEdgeShared.Model;
using Xunit;

namespace SecureEdge.Tests
{
    public class SharedModelTests
    {
        /// <summary>
        /// Each call makes new AllowedIps and Endpoint objects; only the public key differs from
        /// peer to peer.
        /// </summary>
        private static WireGuardPeer Peer(string publicKey) => new WireGuardPeer
        {
            AllowedIps = new List<AddressAndSubnetMask> { new AddressAndSubnetMask { Ip = "100.64.0.0", Mask = 10 } },
            Endpoint = new Endpoint { Ip = "198.51.100.7", Port = 51820 },
            PersistentKeepalive = 25,
            PublicKey = publicKey
        };

        private static WireGuardConfig Config(params WireGuardPeer[] peers) => new WireGuardConfig
        {
            Name = "Office",
            OrgCode = "ORG",
            Interface = new WireGuardInterface
            {
                Addresses = new List<AddressAndSubnetMask>
                {
                    new AddressAndSubnetMask { Ip = "100.64.1.2", Mask = 24 },
                    new AddressAndSubnetMask { Ip = "100.64.9.9", Mask = 32 }
                },
                DnsServers = new List<string> { "100.64.0.1" },
                DnsSearchDomain = "corp.internal",
                Mtu = 1420
            },
            Peers = new List<WireGuardPeer>(peers)
        };

        [Fact]
        public void AConfigRendersAsWgQuickText()
        {
            Assert.Equal(
                "[Interface]\nAddress = 100.64.1.2/24, 100.64.9.9/32\nDNS = 127.0.0.1, corp.internal\nMTU = 1420\nPrivateKey = cHJpdmF0ZQ==\nTable = Off" +
                "\n\n[Peer]\nAllowedIPs = 0.0.0.0/1, 128.0.0.0/1\nEndpoint = 198.51.100.7:51820\nPersistentKeepalive = 25\nPresharedKey = \nPublicKey = QQ==" +
                "\n\n[Peer]\nAllowedIPs = 0.0.0.0/1, 128.0.0.0/1\nEndpoint = 198.51.100.7:51820\nPersistentKeepalive = 25\nPresharedKey = \nPublicKey = Qg==",
                Config(Peer("QQ=="), Peer("Qg==")).ToWgQuickConfig("cHJpdmF0ZQ=="));
        }

        [Fact]
        public void ConfigsAreEqualByValueInOrderAndWhateverTheirInstalledFlag()
        {
            var config = Config(Peer("QQ=="), Peer("Qg=="));
            var same = Config(Peer("QQ=="), Peer("Qg=="));
            same.IsInstalled = true;

            Assert.True(config == same);
            Assert.Equal(config.GetHashCode(), same.GetHashCode());
            // The same two peers in swapped order make the configs unequal, so peer order counts
            // toward equality.
            Assert.True(config != Config(Peer("Qg=="), Peer("QQ==")));
            // The change comes after the earlier checks passed, so equality is worked out from the
            // nested values as they are now.
            same.Interface.Addresses[1].Mask = 31;
            Assert.False(config.Equals(same));
            Assert.False(config.Equals(null));
        }
    }
}
