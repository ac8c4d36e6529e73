/*
 * Bundles one tunnel's interface settings, name, org code and remote peers, decides whether two
 * configs describe the same tunnel, and joins the sections into one tunnel configuration text. The
 * interface writes its own section using the private key, and each peer then appends its own
 * section. IsInstalled takes no part in equality or hashing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SecureEdgeShared.Model
{
    [Serializable]
    public class WireGuardConfig : IEquatable<WireGuardConfig>
    {
        public bool IsInstalled { get; set; }
        public WireGuardInterface Interface { get; set; }
        public string Name { get; set; }
        public string OrgCode { get; set; }
        public IList<WireGuardPeer> Peers { get; set; }

        public override bool Equals(Object obj)
        {
            WireGuardConfig config = obj as WireGuardConfig;

            return config != null && this.Equals(config);
        }

        public bool Equals(WireGuardConfig config)
        {
            if (config == null)
                return false;

            // Interface is compared with the overloaded ==, so null on both sides counts as equal.
            // Peers must match in the same order, so the same peers reordered compare unequal.
            return this.Interface == config.Interface &&
                this.Name == config.Name &&
                this.OrgCode == config.OrgCode &&
                this.Peers.SequenceEqual(config.Peers);
        }

        public static bool operator ==(WireGuardConfig lhs, WireGuardConfig rhs)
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

        public static bool operator !=(WireGuardConfig lhs, WireGuardConfig rhs)
        {
            return !(lhs == rhs);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(this.Interface, this.Name, this.OrgCode, this.Peers?.Aggregate(0, (hash, peer) => HashCode.Combine(hash, peer)));
        }

        /// <summary>
        /// The private key comes in as an argument and reaches only the interface section.
        /// </summary>
        public String ToWgQuickConfig(String privateKey)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(this.Interface.ToWgQuickConfig(privateKey));
            foreach (WireGuardPeer peer in this.Peers)
            {
                // The double newline leaves one blank line before each peer section. Nothing
                // follows the last section, and with no peers only the interface section is
                // returned.
                builder.Append("\n\n" + peer.ToWgQuickConfig());
            }
            return builder.ToString();
        }
    }
}
