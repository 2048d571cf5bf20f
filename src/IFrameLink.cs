/*
 * Contract for links that push whole RGB frames. By default, Stopped and Reset fall back to
 * Release, frames are paced at 25 ms, and hints are ignored.
 */
namespace DeviceBattery;

/// <summary>按帧推送 RGB 的外设链路</summary>
internal interface IFrameLink
{
    bool Connected { get; }
    bool Send(byte[] rgb);
    void Release();

    public string? OfflineNote => null;

    public void Stopped() => Release();

    public void Reset() => Release();

    public int FrameMs => 25;

    public bool SelfPaced => false;

    /// <summary>打字让步按输入活动判断(而不只看按键)的链路为 true。</summary>
    public bool TypingYieldUsesActivity => false;

    public void Hint(bool keysChanged) { }

    public bool BeforeRender(System.Threading.WaitHandle wake) => false;
}
