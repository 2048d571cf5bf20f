using System.Drawing;

namespace DeviceBattery;

/// <summary>反馈问题窗口:选问题类型、写说明、留联系方式(认不到 / 不支持时再写键盘型号),
/// 可附带日志和诊断;发送交给 Feedback.CollectAndSend,结果(编号或原因)显示在窗口里。</summary>
internal sealed class FeedbackForm : Form
{
    static FeedbackForm? open;
    readonly Lights? shown;
    readonly List<FbPill> chips = new();
    readonly FbField desc = new(true), contact = new(false), kbName = new(false);
    readonly Label kbLabel, status = new() { AutoSize = true, ForeColor = FbColors.Mute, MaximumSize = new Size(440, 0) };
    readonly CheckBox attach = new() { AutoSize = true, Checked = true, ForeColor = FbColors.Ink };
    readonly FbPill send;
    string type = Feedback.Types[0].Key;

    public static void Open(Lights? shown, string? type, IWin32Window? owner)
    {
        open?.Close();
        open = new FeedbackForm(shown, type);
        open.FormClosed += (_, _) => open = null;
        if (owner != null) open.Show(owner); else open.Show();
    }

    FeedbackForm(Lights? l, string? initial)
    {
        shown = l;
        Text = L10n.L("反馈问题");
        Icon = Program.AppIcon;
        Font = L10n.UiFont(9.5f);
        BackColor = FbColors.Bg; ForeColor = FbColors.Ink;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        MaximizeBox = false; FormBorderStyle = FormBorderStyle.FixedDialog;

        var col = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(16), BackColor = FbColors.Bg };
        Label Head(string t) => new() { Text = t, AutoSize = true, ForeColor = FbColors.Mute, Margin = new Padding(0, 10, 0, 4) };
        col.Controls.Add(Head(L10n.L("遇到了什么问题")));
        var kinds = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(460, 0), BackColor = FbColors.Bg };
        foreach (var (key, zh) in Feedback.Types)
        {
            var c = new FbPill(FbPill.Kinds.Chip, L10n.L(zh)) { Width = 140, Tag = key };
            c.Click += (_, _) => Pick((string)c.Tag);
            chips.Add(c); kinds.Controls.Add(c);
        }
        col.Controls.Add(kinds);
        col.Controls.Add(Head(L10n.L("说明（可选）")));
        desc.Width = 440; desc.Box.MaxLength = 500;
        col.Controls.Add(desc);
        kbLabel = Head(L10n.L("键盘型号"));
        col.Controls.Add(kbLabel);
        kbName.Width = 440; kbName.Box.MaxLength = 100;
        col.Controls.Add(kbName);
        col.Controls.Add(Head(L10n.L("联系方式（可选，方便我们回复你）")));
        contact.Width = 440; contact.Box.MaxLength = 100;
        col.Controls.Add(contact);
        attach.Text = L10n.L("附带日志和诊断信息（帮助定位问题）");
        attach.Margin = new Padding(0, 10, 0, 0);
        col.Controls.Add(attach);
        send = new FbPill(FbPill.Kinds.Primary, L10n.L("发送")) { Margin = new Padding(0, 12, 0, 4) };
        send.Click += async (_, _) => await Send();
        col.Controls.Add(send);
        col.Controls.Add(status);
        Controls.Add(col);
        Pick(Feedback.Types.Any(t => t.Key == initial) ? initial! : type);
    }

    void Pick(string key)
    {
        type = key;
        foreach (var c in chips) c.Selected = (string)c.Tag == key;
        kbLabel.Visible = kbName.Visible = key is "unsupported" or "notfound";
    }

    async Task Send()
    {
        send.Enabled = false;
        status.ForeColor = FbColors.Mute;
        status.Text = L10n.L("正在发送…");
        var (id, err) = await Feedback.CollectAndSend("feedback", type, desc.Box.Text, contact.Box.Text,
            kbName.Visible ? kbName.Box.Text : "", attach.Checked, shown);
        if (IsDisposed) return;
        send.Enabled = true;
        status.ForeColor = id != null ? FbColors.Ink : Color.FromArgb(200, 60, 40);
        status.Text = id != null ? L10n.L("已发送，编号 {0}。谢谢！", id) : err;
    }
}
