using System.Text.Json;
using System.Text.Json.Nodes;
namespace DeviceBattery;

internal interface IHpGt06Transport : IDisposable
{
    void Write(byte[] packet);
    int Read(byte[] buffer, int timeoutMs);
    void Cancel();
}
