using System;
using System.IO;

namespace DeviceBattery;

internal static class HiveLampReadRecovery
{
    public static byte[] Read(byte cmd, byte[] data, Func<double> elapsedMs,
        Action<byte, byte[]> send, Func<int, byte[]> receive, Action<string>? diagnostic = null)
    {
        // Only two queries are accepted: config (0x81 with no data) or id (0x82 with a two-byte
        // id).
        if (cmd != 0x81 || data.Length != 0)
            if (cmd != 0x82 || data.Length != 2) throw new InvalidDataException("lamp-table unexpected query");
        int headers = 0, crcs = 0, ids = 0;
        // The id is little-endian, so data 0x34, 0x12 gives id=4660.
        string identity = cmd == 0x82 ? $"id={data[0] | data[1] << 8}" : "config";
        string State() => $"cmd={cmd:X2} {identity} rejected(header={headers},crc={crcs},id={ids})";
        // There are at most two sends, each listening for up to 80, and both are capped by the
        // shared 12000 budget.
        for (int attempt = 1; attempt <= 2; attempt++)
        {
            if (elapsedMs() >= 12000) throw new IOException("lamp-table connection-budget-before-send " + State());
            double deadline = Math.Min(12000, elapsedMs() + 80);
            send(cmd, (byte[])data.Clone());
            while (elapsedMs() < deadline)
            {
                // Polls in slices of 1 to 20, so with 7.2 left it waits 8 and never waits 0.
                int wait = Math.Max(1, (int)Math.Ceiling(Math.Min(20, deadline - elapsedMs())));
                byte[] report;
                try { report = receive(wait); }
                catch (TimeoutException) { continue; }
                if (elapsedMs() >= 12000) throw new IOException("lamp-table connection-budget-after-read " + State());
                if (report == null || report.Length == 0) continue;
                // Reports may carry a leading zero byte (00 0F ...) or start at the command header (0F ...). Accept both.
                if (report.Length > 8 && report[0] == 0 && report[1] == 0x0F)
                { var s = new byte[report.Length - 1]; Array.Copy(report, 1, s, 0, s.Length); report = s; }
                // An id reply must echo the requested id, and stale replies are counted and
                // skipped.
                try { byte[] payload = HiveLampLayout.Payload(report, cmd, cmd == 0x81 ? 28 : 27); if (cmd == 0x82 && (payload[0] != data[0] || payload[1] != data[1])) { ids++; continue; } }
                catch (InvalidDataException ex) when (ex.Message.Contains("CRC")) { crcs++; continue; }
                catch (InvalidDataException) { headers++; continue; }
                if (attempt == 2) diagnostic?.Invoke("lamp-table recovered on second attempt " + State());
                // Returns the whole report with any leading zero removed, not only the payload.
                return report;
            }
            if (attempt == 1 && elapsedMs() < 12000) diagnostic?.Invoke("lamp-table retry read-timeout " + State());
        }
        throw new IOException("lamp-table read-timeout after 2 attempts " + State());
    }
}
