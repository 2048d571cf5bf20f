/*
 * Declares a disposable feature-report transport that can set a report, read one back, or cancel.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DeviceBattery;

internal interface ISonixFeatureTransport : IDisposable
{
    // FeatureReport 的一次 Set/Get 必须连续且不能与任何输出写入交错。
    object FrameGate { get; }
    void Set(byte[] report);
    byte[]? Get();
    void Cancel();
}
