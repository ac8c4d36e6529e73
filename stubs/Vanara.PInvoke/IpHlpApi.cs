/*
 * Stand-in for the Vanara.PInvoke.IpHlpApi and Vanara.PInvoke.Ws2_32 packages, which the registry
 * does not serve: only the members that the CoreDNS plug-in and the JalleRia service call, each
 * P/Invoking iphlpapi.dll with the native structure layouts. Off Windows every call fails with
 * DllNotFoundException, as the real package would.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Vanara.PInvoke
{
    public struct Win32Error
    {
        private readonly uint value;

        public Win32Error(uint value)
        {
            this.value = value;
        }

        public bool Failed => value != 0;

        public void ThrowIfFailed()
        {
            if (Failed)
                throw new Win32Exception((int)value);
        }

        /// <summary>
        /// This stub prints the bare decimal code, such as 87. Vanara's Win32Error prints the
        /// error's constant name instead.
        /// </summary>
        public override string ToString() => value.ToString();
    }

    public static class Ws2_32
    {
        public enum ADDRESS_FAMILY : ushort
        {
            AF_UNSPEC = 0,
            AF_INET = 2,
            AF_INET6 = 23,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct IN_ADDR
        {
            public uint S_addr;

            public IN_ADDR(byte[] v4Address)
            {
                if (v4Address == null || v4Address.Length != 4)
                    throw new ArgumentException("An IPv4 address has four bytes", nameof(v4Address));
                S_addr = BitConverter.ToUInt32(v4Address, 0);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SOCKADDR_IN
        {
            public ADDRESS_FAMILY sin_family;
            public ushort sin_port;
            public IN_ADDR sin_addr;
            private uint sin_zero0;
            private uint sin_zero1;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct SOCKADDR_IN6
        {
            public ADDRESS_FAMILY sin6_family;
            public ushort sin6_port;
            public uint sin6_flowinfo;
            private ulong sin6_addr0;
            private ulong sin6_addr1;
            public uint sin6_scope_id;

            public SOCKADDR_IN6(byte[] v6Address, uint scopeId)
            {
                if (v6Address == null || v6Address.Length != 16)
                    throw new ArgumentException("An IPv6 address has sixteen bytes", nameof(v6Address));
                sin6_family = ADDRESS_FAMILY.AF_INET6;
                sin6_port = 0;
                sin6_flowinfo = 0;
                sin6_addr0 = BitConverter.ToUInt64(v6Address, 0);
                sin6_addr1 = BitConverter.ToUInt64(v6Address, 8);
                sin6_scope_id = scopeId;
            }
        }

        /// <summary>The SOCKADDR_INET union: an IPv4 or IPv6 socket address, 28 bytes.</summary>
        [StructLayout(LayoutKind.Explicit, Size = 28)]
        public struct SOCKADDR_INET
        {
            [FieldOffset(0)]
            public SOCKADDR_IN Ipv4;
            [FieldOffset(0)]
            public SOCKADDR_IN6 Ipv6;
            [FieldOffset(0)]
            public ADDRESS_FAMILY si_family;
        }
    }

    public static class IpHlpApi
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct NET_LUID
        {
            public ulong Value;

            public override string ToString() => "0x" + Value.ToString("X");
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct IP_ADDRESS_PREFIX
        {
            public Ws2_32.SOCKADDR_INET Prefix;
            public byte PrefixLength;

            public IP_ADDRESS_PREFIX(Ws2_32.SOCKADDR_INET prefix, byte prefixLength)
            {
                Prefix = prefix;
                PrefixLength = prefixLength;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_IPFORWARD_ROW2
        {
            public NET_LUID InterfaceLuid;
            public uint InterfaceIndex;
            public IP_ADDRESS_PREFIX DestinationPrefix;
            public Ws2_32.SOCKADDR_INET NextHop;
            public byte SitePrefixLength;
            public uint ValidLifetime;
            public uint PreferredLifetime;
            public uint Metric;
            public int Protocol;
            [MarshalAs(UnmanagedType.U1)] public bool Loopback;
            [MarshalAs(UnmanagedType.U1)] public bool AutoconfigureAddress;
            [MarshalAs(UnmanagedType.U1)] public bool Publish;
            [MarshalAs(UnmanagedType.U1)] public bool Immortal;
            public uint Age;
            public int Origin;

            /// <summary>A row with the system's defaults, then the destination, next hop and interface.</summary>
            public MIB_IPFORWARD_ROW2(IP_ADDRESS_PREFIX destinationPrefix, Ws2_32.SOCKADDR_INET nextHop, NET_LUID interfaceLuid)
            {
                InitializeIpForwardEntry(out this);
                DestinationPrefix = destinationPrefix;
                NextHop = nextHop;
                InterfaceLuid = interfaceLuid;
            }
        }

        /// <summary>The fields of one MIB_IF_ROW2 that callers read.</summary>
        public struct MIB_IF_ROW2
        {
            public NET_LUID InterfaceLuid;
            public uint InterfaceIndex;
            public string Alias;
            public string Description;
        }

        /// <summary>A copy of the table that GetIfTable2 returns; the native table is freed once read.</summary>
        public class MIB_IF_TABLE2 : IEnumerable<MIB_IF_ROW2>
        {
            private const int RowSize = 1352;
            private const int AliasOffset = 28;
            private const int DescriptionOffset = 542;
            private readonly List<MIB_IF_ROW2> rows = new List<MIB_IF_ROW2>();

            internal MIB_IF_TABLE2(IntPtr table)
            {
                int count = Marshal.ReadInt32(table);
                for (int i = 0; i < count; i++)
                {
                    var row = table + 8 + i * RowSize;
                    rows.Add(new MIB_IF_ROW2
                    {
                        InterfaceLuid = new NET_LUID { Value = (ulong)Marshal.ReadInt64(row) },
                        InterfaceIndex = (uint)Marshal.ReadInt32(row + 8),
                        Alias = Marshal.PtrToStringUni(row + AliasOffset),
                        Description = Marshal.PtrToStringUni(row + DescriptionOffset),
                    });
                }
            }

            public IEnumerator<MIB_IF_ROW2> GetEnumerator() => rows.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        [DllImport("iphlpapi.dll", EntryPoint = "GetBestInterface")]
        private static extern uint NativeGetBestInterface(Ws2_32.IN_ADDR dwDestAddr, out uint pdwBestIfIndex);

        [DllImport("iphlpapi.dll", EntryPoint = "GetIfTable2")]
        private static extern uint NativeGetIfTable2(out IntPtr table);

        [DllImport("iphlpapi.dll")]
        private static extern void FreeMibTable(IntPtr memory);

        [DllImport("iphlpapi.dll")]
        private static extern void InitializeIpForwardEntry(out MIB_IPFORWARD_ROW2 row);

        [DllImport("iphlpapi.dll", EntryPoint = "CreateIpForwardEntry2")]
        private static extern uint NativeCreateIpForwardEntry2(ref MIB_IPFORWARD_ROW2 row);

        public static Win32Error GetBestInterface(Ws2_32.IN_ADDR dwDestAddr, out uint pdwBestIfIndex)
        {
            return new Win32Error(NativeGetBestInterface(dwDestAddr, out pdwBestIfIndex));
        }

        public static Win32Error GetIfTable2(out MIB_IF_TABLE2 table)
        {
            var result = NativeGetIfTable2(out var native);
            table = null;
            if (result == 0)
            {
                try
                {
                    table = new MIB_IF_TABLE2(native);
                }
                finally
                {
                    FreeMibTable(native);
                }
            }
            return new Win32Error(result);
        }

        public static Win32Error CreateIpForwardEntry2(ref MIB_IPFORWARD_ROW2 row)
        {
            return new Win32Error(NativeCreateIpForwardEntry2(ref row));
        }
    }
}
