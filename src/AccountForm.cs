using System;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DeviceBattery;

/// <summary>
/// The account centre: a WebView2 hosting the embedded account page. Every
/// message the page posts is answered by the native <see cref="Account"/>
/// client on the same machine, not by a browser fetch.
///
/// The page is served from the assembly's resources under a synthetic origin;
/// navigation to anything else is cancelled and new windows are suppressed.
/// </summary>
sealed class AccountForm : Form
{
    public AccountForm()
    {
        Text = "Peldera · " + L10n.L("账号", Array.Empty<object>());
        AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96F, 96F);
        ClientSize = new Size(510, 760);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(web);
        HandleCreated += (_, _) => WinLook.HideCaptionText(this);
        Load += (_, _) => WinFit.ToScreen(this);
        Shown += async (_, _) => await Init();
    }

    private const string Origin = "https://peldera-account.local/";
    private readonly WebView2 web = new() { Dock = DockStyle.Fill };
    private bool ready;

    private async System.Threading.Tasks.Task Init()
    {
        try
        {
            WebView2Native.Setup();
            // Elevated and non-elevated runs get separate WebView2 data folders, so the two never
            // share one profile.
            var data = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Peldera", Admin.IsElevated ? "AccountWebView-admin" : "AccountWebView");
            var env = await CoreWebView2Environment.CreateAsync(null, data);
            await web.EnsureCoreWebView2Async(env);
            // The page script is optional; if injecting it fails, the page still loads without it.
            try { await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(WinAnim.PageScript(web)); } catch { }

            var c = web.CoreWebView2;
            c.Settings.AreDevToolsEnabled = false;
            c.Settings.AreDefaultContextMenusEnabled = false;
            c.Settings.IsStatusBarEnabled = false;
            c.Settings.IsPasswordAutosaveEnabled = false;
            c.Settings.IsGeneralAutofillEnabled = false;
            // This is an exact string match, so the account page with any query or fragment is
            // cancelled along with every other address.
            c.NavigationStarting += (_, e) => { if (e.Uri != Origin + "account.html") e.Cancel = true; };
            c.NewWindowRequested += (_, e) => e.Handled = true;
            c.AddWebResourceRequestedFilter(Origin + "*", CoreWebView2WebResourceContext.All);
            c.WebResourceRequested += (_, e) =>
            {
                // Only the exact account page is served from resources. Any other request under
                // the origin gets a 404 with no body. no-store makes every load reread the
                // embedded copy.
                System.IO.Stream? body = e.Request.Uri == Origin + "account.html"
                    ? typeof(AccountForm).Assembly.GetManifestResourceStream("ui.account.html") : null;
                e.Response = c.Environment.CreateWebResourceResponse(body, body == null ? 404 : 200, "OK",
                    "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
            };

            c.WebMessageReceived += async (_, e) =>
            {
                try
                {
                    // Messages from any other document are dropped without a reply.
                    if (e.Source != Origin + "account.html") return;
                    using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                    // Cloned because the awaits below outlive the disposed document.
                    var root = doc.RootElement.Clone();
                    var id = root.GetProperty("id").GetInt32();
                    var path = root.GetProperty("path").GetString();
                    object reply;
                    if (path == "pickImage")
                    {
                        reply = await PickImage(root.GetProperty("body"));
                    }
                    else
                    {
                        var r = await Account.Request(path, root.GetProperty("body"));
                        reply = r;
                    }
                    // The window can close while a request is awaited; the reply is then dropped.
                    // The echoed id lets the page match the reply to its request.
                    if (!IsDisposed) c.PostWebMessageAsJson(JsonSerializer.Serialize(new { id, body = reply }));
                }
                catch { /* a torn-down window must not take the app with it */ }
            };

            // Set before navigation, so SignedOut and Reload work only once the WebView is wired
            // up and are no-ops before that.
            ready = true;
            c.Navigate(Origin + "account.html");
        }
        catch
        {
            // Any setup failure leaves a message over the empty WebView instead of a blank window.
            var msg = new Label
            {
                Text = L10n.L("网络或服务器暂时不可用，请稍后再试。", Array.Empty<object>()),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(24),
            };
            Controls.Add(msg); msg.BringToFront();
        }
    }

    /// <summary>
    /// Brokers an avatar upload: opens the ordinary file picker and hands the
    /// chosen file, with the page's clamped size limits, to
    /// <see cref="AvatarImage"/> off the UI thread. The page itself never picks files.
    /// </summary>
    private async System.Threading.Tasks.Task<object> PickImage(JsonElement b)
    {
        int Int(string k, int def) =>
            b.ValueKind == JsonValueKind.Object && b.TryGetProperty(k, out var v)
            && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : def;

        var maxSide = Int("maxSide", 1024);
        // A missing or non-integer value means 1024. 5000 becomes 1024, and 10 becomes 32.
        maxSide = Math.Clamp(maxSide, 32, 1024);
        var maxBytes = Int("maxBytes", 3 * 1024 * 1024);
        // The default is 3 MiB and the allowed range is 8 KiB to 4 MiB. 100 becomes 8192.
        maxBytes = Math.Clamp(maxBytes, 8 * 1024, 4 * 1024 * 1024);

        string? file;
        using (var d = new OpenFileDialog
        {
            Filter = L10n.L("图片", Array.Empty<object>()) + " (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.heic;*.heif;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.heic;*.heif;*.tif;*.tiff",
        })
            if (d.ShowDialog(this) != DialogResult.OK) return new { };
            else file = d.FileName;
        // Image preparation runs on the thread pool so the dialog's window stays responsive.
        return await System.Threading.Tasks.Task.Run(() => AvatarImage.Prepare(file!, maxSide, maxBytes, false));
    }

    /// Tells the live page its token is gone so it shows the login screen
    /// instead of an error.
    public void SignedOut()
    { if (ready) web.ExecuteScriptAsync("window.accountSignedOut?.()"); }

    /// Reloads the page once it is up.
    public void Reload() { if (ready) web.Reload(); }

    protected override void Dispose(bool disposing)
    {
        if (disposing) web.Dispose();
        base.Dispose(disposing);
    }
}
