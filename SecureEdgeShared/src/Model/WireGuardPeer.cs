/*
 * Describes one remote peer (allowed ranges, endpoint, keepalive and keys), compares peers by
 * value on all five fields, and writes the [Peer] section of the tunnel configuration text.
 * WireGuardConfig appends that section after the interface section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SecureEdgeShared.Model
{
    [Serializable]
    public class WireGuardPeer : IEquatable<WireGuardPeer>
    {
        public IList<AddressAndSubnetMask> AllowedIps { get; set; }
        public Endpoint Endpoint { get; set; }
        public int PersistentKeepalive { get; set; }
        public string PresharedKey { get; set; }
        public string PublicKey { get; set; }

        public override Boolean Equals(Object obj)
        {
            WireGuardPeer peer = obj as WireGuardPeer;

            return peer != null && this.Equals(peer);
        }

        public Boolean Equals(WireGuardPeer peer)
        {
            // AllowedIps must match in the same order. Endpoint is compared with its overloaded
            // ==, so two null endpoints are equal.
            return this.AllowedIps.SequenceEqual(peer.AllowedIps) &&
                this.Endpoint == peer.Endpoint && 
                this.PersistentKeepalive == peer.PersistentKeepalive &&
                this.PresharedKey == peer.PresharedKey &&
                this.PublicKey == peer.PublicKey;
        }

        public static Boolean operator ==(WireGuardPeer lhs, WireGuardPeer rhs)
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

        public static bool operator !=(WireGuardPeer lhs, WireGuardPeer rhs)
        {
            return !(lhs == rhs);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(this.AllowedIps?.Aggregate(0, (hash, address) => HashCode.Combine(hash, address)), Endpoint, this.PersistentKeepalive, this.PresharedKey, this.PublicKey);
        }

        public String ToWgQuickConfig()
        {
            StringBuilder builder = new StringBuilder("[Peer]");
            // The AllowedIPs line is fixed rather than built from AllowedIps. The two /1 halves
            // together cover every IPv4 address, so all IPv4 traffic may pass through this peer.
            builder.Append("\nAllowedIPs = 0.0.0.0/1, 128.0.0.0/1");
            builder.Append("\nEndpoint = " + this.Endpoint.ToString());
            // A PersistentKeepalive of 0 is written as 0, which wg-quick reads as keepalive off.
            builder.Append("\nPersistentKeepalive = " + this.PersistentKeepalive);
            // A null key leaves an empty value after the equals sign.
            builder.Append("\nPresharedKey = " + this.PresharedKey);
            builder.Append("\nPublicKey = " + this.PublicKey);

            return builder.ToString();
        }
    }
}
