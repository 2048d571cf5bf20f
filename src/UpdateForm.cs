/*
 * Shows an update window with one changelog entry at a time on a card, arrow pills to page through
 * the entries, and buttons to install or dismiss. Only one window is kept: Open closes the
 * previous one, and FormClosed clears the static reference. UpdCard builds its header line from
 * the entry and passes the notes to UpdNotes. UpdateForm keeps the page index and runs it through
 * UpdateCore.ClampPage on every page change.
 */
using System.Drawing;

namespace DeviceBattery;

/// <summary>更新记录卡片:一版的标题、日期和说明(UpdNotes 画说明)。</summary>
internal sealed class UpdCard : Panel
{
    /// <summary>
    /// Shared with the header label, so the card and its title have one background colour.
    /// </summary>
    public static readonly Color CardBg = FbColors.FieldBg;
    readonly Label head = new() { Dock = DockStyle.Top, AutoSize = false, Height = 28, ForeColor = FbColors.Ink, BackColor = CardBg };
    readonly UpdNotes notes = new() { Dock = DockStyle.Fill };

    public UpdCard()
    {
        BackColor = CardBg;
        Padding = new Padding(12, 8, 12, 8);
        head.Font = L10n.UiFont(10f, FontStyle.Bold);
        Controls.Add(notes);
        // The header is added last, and WinForms docks later-added controls first, so the 28-pixel
        // Top header takes its strip before the Fill notes take the rest.
        Controls.Add(head);
    }

    public void Set(UpdateCore.LogItem it)
    {
        // Beta entries are named by tag and releases by a v-prefixed version; the title and date
        // are appended only when they are non-empty.
        string ver = it.Beta ? L10n.L("测试版 {0}", it.Tag) : "v" + it.Version;
        head.Text = ver + (string.IsNullOrEmpty(it.Title) ? "" : "  " + it.Title) + (string.IsNullOrEmpty(it.Date) ? "" : "  · " + UpdateCore.ShortDate(it.Date));
        notes.Set(it);
    }
}

/// <summary>有新版本时的更新记录窗口:本机版本 → 新版本,逐版翻看更新说明,「立即更新」交给 install。</summary>
internal sealed class UpdateForm : Form
{
    static UpdateForm? open;
    readonly UpdateCore.Changelog log;
    readonly UpdCard card = new() { Dock = DockStyle.Fill };
    readonly Label page = new() { AutoSize = true, ForeColor = FbColors.Mute };
    readonly FbPill prev, next;
    int at;

    /// <summary>说明前面小标签的颜色,按 UpdateCore.NoteTag 分的类。</summary>
    public static Color Tint(string kind) => kind switch
    {
        "new" => Color.FromArgb(46, 160, 90),
        "feature" => Color.FromArgb(0, 120, 212),
        "fix" => Color.FromArgb(214, 92, 40),
        "improve" => Color.FromArgb(136, 90, 214),
        _ => FbColors.Mute,
    };

    /// <summary>a 按 t 的份量叠在 b 上(t = 0 全是 b,1 全是 a)。</summary>
    public static Color Mix(Color a, Color b, float t) => Color.FromArgb(
        (int)Math.Round(b.R + (a.R - b.R) * t), (int)Math.Round(b.G + (a.G - b.G) * t), (int)Math.Round(b.B + (a.B - b.B) * t));

    public static void Open(UpdateCore.Entry rel, UpdateCore.Changelog changelog, string local, Action install, IWin32Window? owner)
    {
        open?.Close();
        open = new UpdateForm(rel, changelog, local, install);
        // Resetting here means the field never keeps a window that has already closed.
        open.FormClosed += (_, _) => open = null;
        if (owner != null) open.Show(owner); else open.Show();
    }

    UpdateForm(UpdateCore.Entry rel, UpdateCore.Changelog changelog, string local, Action install)
    {
        log = changelog;
        Text = L10n.L("更新 Peldera");
        Icon = Program.AppIcon;
        Font = L10n.UiFont(9.5f);
        BackColor = FbColors.Bg; ForeColor = FbColors.Ink;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(520, 460);
        MinimumSize = new Size(420, 360);

        var top = new Label { Dock = DockStyle.Top, Height = 40, TextAlign = ContentAlignment.MiddleLeft, Font = L10n.UiFont(12f, FontStyle.Bold),
            Text = local + "  →  " + Updater.Label(rel) };
        prev = new FbPill(FbPill.Kinds.Secondary, "‹");
        next = new FbPill(FbPill.Kinds.Secondary, "›");
        prev.Click += (_, _) => Page(at - 1);
        next.Click += (_, _) => Page(at + 1);
        var go = new FbPill(FbPill.Kinds.Primary, L10n.L("立即更新"));
        // install runs after Close, so the window is already closing when it starts.
        go.Click += (_, _) => { Close(); install(); };
        var later = new FbPill(FbPill.Kinds.Secondary, L10n.L("以后再说"));
        later.Click += (_, _) => Close();
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 8, 0, 0), BackColor = FbColors.Bg };
        // RightToLeft flow puts the first control added at the right edge, so left to right the
        // bar reads ‹, page, ›, later, go.
        bar.Controls.AddRange([go, later, next, page, prev]);
        // The footer takes 22 pixels only when the log was cut or older beta notes are gone; when
        // both hold, the BetaGone text wins.
        var foot = new Label { Dock = DockStyle.Bottom, Height = log.Truncated || log.BetaGone ? 22 : 0, ForeColor = FbColors.Mute,
            Text = log.BetaGone ? L10n.L("更早的测试版说明已经下架") : log.Truncated ? L10n.L("只列出最近的更新说明") : "" };
        Padding = new Padding(16, 8, 16, 12);
        // Docking runs in reverse order of adding: top first, then bar, then foot above the bar,
        // and the card fills what is left.
        Controls.Add(card);
        Controls.Add(foot);
        Controls.Add(bar);
        Controls.Add(top);
        Page(0);
    }

    void Page(int i)
    {
        at = UpdateCore.ClampPage(i, log.Items.Length);
        // With no items the card keeps whatever it showed before.
        if (log.Items.Length > 0) card.Set(log.Items[at]);
        // Shows, for example, 2/5 on the second of five entries, and is blank for one entry or
        // none.
        page.Text = log.Items.Length > 1 ? $"{at + 1}/{log.Items.Length}" : "";
        prev.Enabled = at > 0; next.Enabled = at < log.Items.Length - 1;
    }
}
