/*
 * Polls the local League endpoint synchronously, passes the JSON to LolParser and forwards the
 * result to GameLink. Any HTTP, network or parse failure goes through Disconnect, which resets the
 * parser and clears the lights only once per lost connection. The connected flag is static, so it
 * is shared by every instance.
 */
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace DeviceBattery;

// The game exposes a localhost Live Client Data HTTP API(self-signed certificate).
internal sealed class LolClient
{
    public static bool Connected => connected;

    private static volatile bool connected;
    private readonly HttpClient http;
    private readonly LolParser parser = new();
    private const string Url = "https://127.0.0.1:2999/liveclientdata/allgamedata";

    // 连不上 = 没开游戏(或刚开还在读图);返回是否成功连上
    public bool Poll()
    {
        string json;
        try
        {
            // Blocks the calling thread for up to the 1.5-second timeout.
            using var resp = http.GetAsync(Url).GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode) { Disconnect(); return false; }
            json = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
        catch { Disconnect(); return false; } // 没开游戏/还在对局外都会 ECONNREFUSED

        try
        {
            var (gs, fx) = parser.Feed(json, Now.Seconds);
            if (gs == null) { Disconnect(); return false; } // 还在对局外:端点返回空
            if (!connected)
            {
                connected = true;
                GameLink.Log("英雄联盟 已连接 " + parser.Me);
            }
            GameLink.FeedLol(gs, fx);
            return true;
        }
        catch (Exception ex) { GameLink.Log("英雄联盟 数据解析失败 " + ex.Message); Disconnect(); return false; }
    }

    public void Disconnect()
    {
        // Repeated failures while already disconnected do nothing, so the log and light clear
        // happen once.
        if (!connected) return;
        // Resetting the parser makes the next connection treat its first event list as history
        // instead of replaying it.
        connected = false; parser.Reset();
        GameLink.Log("英雄联盟 断开");
        GameLink.ClearLol();
    }

    public LolClient()
    {
        var handler = new HttpClientHandler
        {
            // Self-signed local certificate: accepted only for 127.0.0.1:2999.
            ServerCertificateCustomValidationCallback = (req, cert, chain, err) =>
                err == SslPolicyErrors.None
                || req.RequestUri is { Host: "127.0.0.1", Port: 2999 },
        };
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(1.5) };
    }
}
