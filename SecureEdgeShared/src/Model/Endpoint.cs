/*
 * Holds a remote host as an IP string plus a port, compares endpoints by value on both fields, and
 * renders them as host:port for a peer's Endpoint line.
 */
using System;

namespace SecureEdgeShared.Model
{
    [Serializable]
    public class Endpoint : IEquatable<Endpoint>
    {
        public string Ip { get; set; }
        public int Port { get; set; }

        public override bool Equals(Object obj)
        {
            Endpoint endpoint = obj as Endpoint;

            return endpoint != null && this.Equals(endpoint);
        }

        public bool Equals(Endpoint endpoint)
        {
            return this.Ip == endpoint.Ip &&
                this.Port == endpoint.Port;
        }

        /// <summary>
        /// Two nulls are equal, and one null against an object is not; otherwise the typed Equals
        /// decides.
        /// </summary>
        public static bool operator ==(Endpoint lhs, Endpoint rhs)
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

        public static bool operator !=(Endpoint lhs, Endpoint rhs)
        {
            return !(lhs == rhs);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(this.Ip, this.Port);
        }

        /// <summary>
        /// A Port of 51820 renders as Ip followed by ":51820", and a null Ip gives just ":51820".
        /// </summary>
        public override String ToString()
        {
            return Ip + ":" + Port;
        }
    }
}
