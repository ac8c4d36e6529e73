/*
 * Holds the local side of a tunnel (addresses, DNS servers, search domain, MTU), compares two of
 * them field by field, and writes the [Interface] section of the tunnel configuration text.
 * WireGuardConfig compares it and renders it, passing in the private key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SecureEdgeShared.Model
{
    [Serializable]
    public class WireGuardInterface : IEquatable<WireGuardInterface>
    {
        public IList<AddressAndSubnetMask> Addresses { get; set; }
        public IList<String> DnsServers { get; set; }
        public String DnsSearchDomain { get; set; }
        public int Mtu { get; set; }

        public override bool Equals(Object obj)
        {
            WireGuardInterface wireGuardInterface = obj as WireGuardInterface;

            return wireGuardInterface != null && this.Equals(wireGuardInterface);
        }

        public bool Equals(WireGuardInterface interfaze)
        {
            // Both lists are compared element by element in order, so the same addresses in
            // another order count as a change.
            return this.Addresses.SequenceEqual(interfaze.Addresses) &&
                this.DnsServers.SequenceEqual(interfaze.DnsServers) &&
                this.DnsSearchDomain == interfaze.DnsSearchDomain &&
                this.Mtu == interfaze.Mtu;
        }

        public static bool operator ==(WireGuardInterface lhs, WireGuardInterface rhs)
        {
            if (Object.ReferenceEquals(lhs, null))
            {
                if (Object.ReferenceEquals(rhs, null))
                    return true;
                else
                    return false;
            }
            if (Object.ReferenceEquals(rhs, null))
                return false;
            return lhs.Equals(rhs);
        }

        public static bool operator !=(WireGuardInterface lhs, WireGuardInterface rhs)
        {
            return !(lhs == rhs);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(this.Addresses?.Aggregate(0, (hash, address) => HashCode.Combine(hash, address)),
                this.DnsServers?.Aggregate(0, (hash, server) => HashCode.Combine(hash, server)), this.DnsSearchDomain, this.Mtu);
        }


        public String ToWgQuickConfig(String privateKey)
        {
            StringBuilder builder = new StringBuilder("[Interface]");
            // The first address opens the Address line and later ones follow separated by commas,
            // so two entries give "Address = a/24, b/32". An empty list writes no Address line at
            // all.
            for (int i = 0; i < this.Addresses.Count; i++)
            {
                if (i == 0)
                {
                    builder.Append("\nAddress = ");
                    builder.Append(this.Addresses[i]);
                }
                else
                {
                    builder.Append(", " + this.Addresses[i]);
                }
            }
            builder.Append("\nDNS = 127.0.0.1");
            if (this.DnsSearchDomain != null && this.DnsSearchDomain.Length > 0)
                builder.Append(", " + this.DnsSearchDomain);

            // The MTU is written as stored, so 0 gives "MTU = 0".
            builder.Append("\nMTU = " + this.Mtu);
            builder.Append("\nPrivateKey = " + privateKey);
            // Table = Off tells wg-quick not to add routes for the tunnel itself.
            builder.Append("\nTable = Off");

            return builder.ToString();
        }
    }
}
