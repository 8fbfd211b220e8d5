using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;

namespace TelneVia.Services;

/// <summary>
/// "What is this PC connected to?" Enumerates the public remote
/// endpoints a set of processes (a game) currently holds open, so the UI can
/// show the live server instead of just where it was told to dial.
/// </summary>
public static class ConnectionInspector
{
    public record RemoteEndpoint(string Ip, int Port, int Pid);

    // ── IP Helper TCP table ────────────────────────────────

    private const int AF_INET = 2;
    /// <summary>
    /// Both values are 5 but mean different things: the first selects the table class and the
    /// second is the established state.
    /// </summary>
    private const int TCP_TABLE_OWNER_PID_ALL = 5;
    private const int MIB_TCP_STATE_ESTAB = 5;

    /// <summary>
    /// With a null buffer the first call fails on purpose and writes the needed size into bufLen.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(
        IntPtr pTcpTable, ref int dwOutBufLen, bool sort,
        int ipVersion, int tableClass, uint reserved);

    // MIB_TCPROW_OWNER_PID is six ints = 24 bytes:
    // state, localAddr, localPort, remoteAddr, remotePort, pid.
    private const int RowSize = 24;

    /// <summary>Public (non-loopback, non-link-local) remotes established by
    /// any of <paramref name="pids"/>.</summary>
    public static List<RemoteEndpoint> GetPublicRemotes(HashSet<int> pids)
    {
        var result = new List<RemoteEndpoint>();
        if (pids.Count == 0) return result;

        int bufLen = 0;
        // First call sizes the buffer.
        GetExtendedTcpTable(IntPtr.Zero, ref bufLen, false,
            AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
        // A connection opened between the two calls can make the second call fail for lack of
        // room; the method then returns an empty list and does not retry.
        if (bufLen <= 0) return result;

        IntPtr buf = Marshal.AllocHGlobal(bufLen);
        try
        {
            // The second call can rewrite bufLen, and the table is read only when it returns 0.
            if (GetExtendedTcpTable(buf, ref bufLen, false,
                    AF_INET, TCP_TABLE_OWNER_PID_ALL, 0) != 0) return result;

            // The row count comes from the table itself, so only rows the call actually wrote are
            // walked.
            int count = Marshal.ReadInt32(buf);
            // Rows start after the 4-byte count, so the first row is at
            // buf+4 and stride is 24.
            long rowBase = buf.ToInt64() + 4;
            for (int i = 0; i < count; i++)
            {
                IntPtr row = new IntPtr(rowBase + i * RowSize);
                int state = Marshal.ReadInt32(row, 0);
                // Only established connections are kept, so listening and closing sockets never
                // count as servers.
                if (state != MIB_TCP_STATE_ESTAB) continue;
                int pid = Marshal.ReadInt32(row, 20);
                if (!pids.Contains(pid)) continue;

                // Byte offsets follow the 24-byte row layout: remote address at 12, remote port at
                // 16, pid at 20.
                uint remoteAddr = (uint)Marshal.ReadInt32(row, 12);
                uint remotePort = (uint)Marshal.ReadInt32(row, 16);
                // Port is stored in network byte order in the low 16 bits.
                int port = ((int)(remotePort & 0xFF) << 8) | (int)((remotePort >> 8) & 0xFF);

                // Address bytes are already in network order at that offset.
                var ip = new IPAddress(BitConverter.GetBytes(remoteAddr));
                if (!IsPublic(ip)) continue;

                // Several rows may share one IP; GuessGameServer groups them by IP to count them.
                result.Add(new RemoteEndpoint(ip.ToString(), port, pid));
            }
        }
        catch
        {
            // A parse hiccup should not surface as a crash. Return whatever
            // we gathered.
        }
        finally
        {
            // Freed in finally, so the native buffer is released even on the early returns and
            // after a caught exception.
            Marshal.FreeHGlobal(buf);
        }
        return result;
    }

    /// <summary>
    /// Best-effort guess at the game's live server: the public IP with the
    /// most established connections, preferring one with a non-HTTP(S) port
    /// (not 80/443). Returns null when there is nothing public.
    /// </summary>
    public static RemoteEndpoint? GuessGameServer(HashSet<int> pids)
    {
        var remotes = GetPublicRemotes(pids);
        if (remotes.Count == 0) return null;

        // A non-web port outranks the connection count, so a single game-port connection beats
        // many connections on 443.
        return remotes
            .GroupBy(r => r.Ip)
            .Select(g => new
            {
                Ep = g.First(),
                Count = g.Count(),
                NonWeb = g.Any(x => x.Port != 80 && x.Port != 443)
            })
            .OrderByDescending(x => x.NonWeb)
            .ThenByDescending(x => x.Count)
            .First().Ep;
    }

    private static bool IsPublic(IPAddress ip)
    {
        byte[] b = ip.GetAddressBytes();
        // Only IPv4 is handled, since the table is requested with AF_INET.
        if (b.Length != 4) return false;
        if (b[0] == 0 || b[0] == 127) return false;          // zero / loopback
        if (b[0] == 10) return false;                        // 10/8
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false;   // 172.16/12
        if (b[0] == 192 && b[1] == 168) return false;        // 192.168/16
        if (b[0] == 169 && b[1] == 254) return false;        // link-local
        if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return false;  // CGNAT 100.64/10
        // Everything from 224 up is rejected, which covers multicast and the reserved 240/4 range.
        if (b[0] >= 224) return false;                       // multicast / reserved
        return true;
    }
}
