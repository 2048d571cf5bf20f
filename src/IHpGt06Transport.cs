namespace DeviceBattery;

/// <summary>GT06 HID 传输的接口层抽象,便于测试替换。</summary>
internal interface IHpGt06Transport : IDisposable
{
    string Name { get; }               // HID 设备路径
    bool Ready { get; }                 // 报文接口就绪(能写)
    void Write(byte[] packet);         // 写一包
    /// <summary>
    /// Callers pass at least 1 ms and treat TimeoutException as no reply.
    /// </summary>
    int Read(byte[] buffer, int timeoutMs);   // 读一包
    void Cancel();                      // 唤醒阻塞的 IO(Release 时用)
}
