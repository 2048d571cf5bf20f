/*
 * Gives the shared key constant a second name for its callers.
 */
namespace DeviceBattery;

/// <summary>更新 / 远程控制文档验签用的公钥(同 Pro.RemoteConfigKey)。</summary>
internal static class UpdaterVerify
{
    public const string Pub = Pro.RemoteConfigKey;
}
