namespace DeviceBattery;

/// <summary>发行版的授权服务器地址:按顺序试,前一个连不上换下一个(Pro 的激活线路 1 / 2)。
/// 制造方的服务器在这里只留占位地址。</summary>
static class Distribution
{
    public static readonly string[] ProEntitlementApis = ["https://service.example/api", "https://line2.service.example/api"];
}

/// <summary>本构建的授权接口地址。发行构建总是配了地址,激活检查一直生效。</summary>
static class AppConfig
{
    public static readonly string ProApi = Distribution.ProEntitlementApis[0];
}
