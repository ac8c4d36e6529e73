/*
 * Holds an IP address string with a prefix length, compares two such pairs by value, and renders
 * them in slash notation for the tunnel's address lists. Equality, the == operator and the hash
 * code all use the same two fields.
 */
using System;

namespace SecureEdgeShared.Model
{
    [Serializable]
    public class AddressAndSubnetMask : IEquatable<AddressAndSubnetMask>
    {
        public string Ip { get; set; }
        /// <summary>
        /// The prefix length is stored and printed as given, with no range check.
        /// </summary>
        public int Mask { get; set; }

        public override bool Equals(Object obj)
        {
            AddressAndSubnetMask address = obj as AddressAndSubnetMask;

            return address != null && this.Equals(address);
        }

        public bool Equals(AddressAndSubnetMask subnet)
        {
            return this.Ip == subnet.Ip &&
                this.Mask == subnet.Mask;
        }

        public static bool operator ==(AddressAndSubnetMask lhs, AddressAndSubnetMask rhs)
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

        public static bool operator !=(AddressAndSubnetMask lhs, AddressAndSubnetMask rhs)
        {
            return !(lhs == rhs);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(this.Ip, this.Mask);
        }

        /// <summary>
        /// A Mask of 24 appends "/24" to Ip, and a null Ip leaves just "/24".
        /// </summary>
        public override String ToString()
        {
            return Ip + "/" + Mask;
        }
    }
}
