using System.IO;
using System.Text;

namespace DeviceBattery;

/// <summary>
/// Records only while a capture is requested: creating capture.request starts one capture of at
/// most 10 s or 400 frames.
/// </summary>
internal sealed class Moon75Trace
{
    internal readonly string DirectoryPath;
    readonly string request;
    string? output;
    StringBuilder? rows;
    long started, nextCheck;
    int frames;

    public Moon75Trace(string? directory = null)
    {
        DirectoryPath = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera", "moon75-traces");
        request = Path.Combine(DirectoryPath, "capture.request");
    }

    public void Frame(byte[] rgb)
    {
        var now = Environment.TickCount64;
        if (rows == null)
        {
            // The request file is polled at most once per second.
            if (now < nextCheck) return;
            nextCheck = now + 1000;
            if (!File.Exists(request)) return;
            try
            {
                var id = Guid.NewGuid().ToString("N");
                var claim = request + "." + id;
                // Moving the file to a unique name claims it. If it is already gone or taken, the
                // IOException skips this capture.
                File.Move(request, claim);
                File.Delete(claim);
                output = Path.Combine(DirectoryPath, $"moon75-{DateTime.Now:yyyyMMdd-HHmmss}-{id[..6]}.trace");
                rows = new StringBuilder("moon75-trace-v1\t" + DateTimeOffset.Now.ToString("o") + "\n");
                started = now; frames = 0;
            }
            catch (IOException) { return; }
            catch (UnauthorizedAccessException) { return; }
        }
        // The limit is checked on the next frame, and the frame that ends the capture is not
        // written.
        if (now - started >= 10000 || frames == 400) { Finish(); return; }
        // 249 bytes is 83 slots × 3.
        rows.Append("F\t").Append(now - started).Append('\t').AppendLine(Convert.ToBase64String(rgb, 0, Math.Min(rgb.Length, 249)));
        frames++;
    }

    public void Packet(byte[] packet, byte[] reply, int ignored)
    {
        if (rows == null) return;
        rows.Append("P\t").Append(Environment.TickCount64 - started).Append('\t')
            .Append(Convert.ToBase64String(packet)).Append('\t').Append(Convert.ToBase64String(reply)).Append('\t')
            .AppendLine(ignored.ToString());
    }

    public void FrameResult(bool completed) =>
        rows?.Append("E\t").Append(Environment.TickCount64 - started).Append('\t').AppendLine(completed ? "1" : "0");

    public void Finish()
    {
        if (rows == null) return;
        try
        {
            // Written to .partial and then renamed, so a finished .trace is never half-written.
            File.WriteAllText(output + ".partial", rows.ToString());
            File.Move(output + ".partial", output!);
            Moon75.Log("已保存灯光帧记录 " + output);
        }
        catch (Exception e) { Moon75.Log("灯光帧记录保存失败 " + e.Message); }
        finally { rows = null; }
    }
}
