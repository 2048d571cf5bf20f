using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

namespace DeviceBattery
{
    static class AgentFxText
    {
        /// <summary>
        /// Keys are the exact Chinese UI text, including full-width punctuation and spacing.
        /// Editing a Chinese string at its call site without editing its key here makes English and
        /// Japanese silently fall back. Entries use indexer assignment, so a duplicate key
        /// overwrites the earlier one instead of throwing. Numbers inside the text, such as 16×6,
        /// 64 KB or 10 seconds, appear in all three languages and must be changed together.
        /// </summary>
        static readonly Dictionary<string, (string En, string Ja)> Strings = new()
        {
            ["复制说明"] = ("Copy instructions", "説明をコピー"),
            ["导出为 .md 文件…"] = ("Export as .md file…", ".md ファイルに書き出す…"),
            ["怎么用？"] = ("How does it work?", "使い方"),
            ["试试示例灯效"] = ("Try an example effect", "サンプルを試す"),
            ["编辑…"] = ("Edit…", "編集…"),
            ["编辑"] = ("Edit", "編集"),
            ["保存修改"] = ("Save changes", "変更を保存"),
            ["另存为新灯效"] = ("Save as a new effect", "新しいエフェクトとして保存"),
            ["让 AI 改"] = ("Ask AI to revise", "AI に修正を依頼"),
            ["请在这个灯效基础上修改："] = (
                "Please modify this effect as follows:",
                "このエフェクトをもとに、次のように修正してください："),
            ["① 复制说明"] = ("① Copy instructions", "① 説明をコピー"),
            ["② 发给 AI，等它回复「明白了」，再描述想要的效果"] = (
                "② Send to AI, wait for its acknowledgement, then describe your effect",
                "② AI に送り、理解したという返事を待ってから、希望の演出を伝える"),
            ["③ 复制 AI 回复的整段内容"] = ("③ Copy the entire AI reply", "③ AI の返信をすべてコピー"),
            ["④ 粘贴到这里试播、保存"] = ("④ Paste here to preview and save", "④ ここに貼り付けてプレビュー・保存"),
            ["做一个下雨的灯效：蓝色雨滴从上往下落，按下的键溅起水花"] = (
                "Make blue raindrops fall down the keyboard, with splashes where I press a key.",
                "青い雨粒が上から降り、キーを押すと水しぶきが広がる演出を作って。"),
            ["跟着音乐跳动的频谱，低音时整块柔和地亮一下"] = (
                "Make a spectrum that dances to music, with a gentle glow across the keyboard on bass hits.",
                "音楽に合わせてスペクトラムが動き、低音でキーボード全体がふわっと光るようにして。"),
            ["Esc 一圈呼吸灯，其他键慢慢流动的极光"] = (
                "Give Esc a breathing halo, with a slow aurora flowing over the other keys.",
                "Esc の周りはゆっくり明滅する光にして、ほかのキーには穏やかなオーロラを流して。"),
            ["导入 Agent 灯效"] = ("Import Agent effect", "Agent エフェクトを読み込む"),
            ["把 AI 生成的灯效放进来，先在这里试播，满意再保存。"] = (
                "Bring in an AI effect, preview it here, then save when you like it.",
                "AI が作ったエフェクトをここで試して、気に入ったら保存。"),
            ["把 AI 给的 JSON 文件拖到这里"] = ("Drop the JSON file from your AI here", "AI の JSON ファイルをここにドロップ"),
            ["选择文件…"] = ("Choose file…", "ファイルを選択…"),
            ["还没有灯效？"] = ("Need an effect?", "エフェクトを作りたい？"),
            ["1  复制说明 → 2  发给 AI 描述效果 → 3  粘贴回来"] = (
                "1  Copy instructions → 2  Describe your effect to AI → 3  Paste it back",
                "1  説明をコピー → 2  AI に希望の演出を伝える → 3  結果を貼り付け"),
            ["已复制 ✓"] = ("Copied ✓", "コピー済み ✓"),
            ["换一个"] = ("Replace", "別のものに変更"),
            ["保存到 Agent 灯效"] = ("Save to Agent effects", "Agent エフェクトに保存"),
            ["复制错误发给 AI"] = ("Copy errors for AI", "AI 向けにエラーをコピー"),
            ["这个灯效会读取屏幕的平均颜色（16×6 个色块，不是画面本身），只在本机计算，不保存、不上传。"] = (
                "This effect reads average screen colors (16×6 color blocks, not the picture itself). Computed on this computer only; never saved or uploaded.",
                "このエフェクトは画面の平均色（16×6 のブロック。画面そのものではありません）を読み取ります。この PC 内だけで計算し、保存・送信はしません。"),
            ["这个灯效能知道是否在放歌、什么时候切歌，看不到歌名。"] = (
                "This effect can tell whether music is playing and when the track changes. It cannot see song titles.",
                "このエフェクトは音楽の再生中かどうかと曲の切り替えだけがわかります。曲名は見えません。"),
            ["灯效参数"] = ("Effect parameters", "エフェクトの設定"),
            ["脚本"] = ("Script", "スクリプト"),
            ["按键"] = ("Keys", "キー入力"),
            ["音乐"] = ("Music", "音楽"),
            ["格式"] = ("Format", "形式"),
            ["性能"] = ("Performance", "パフォーマンス"),
            ["防闪"] = ("Flash safety", "点滅対策"),
            ["检查中"] = ("Checking", "確認中"),
            ["性能检查超时：脚本 10 秒内没有算出一帧画面。可能是脚本卡在循环里，或 Peldera 的脚本子进程没能启动。把这段话发给 AI 改一下；还不行就关掉窗口重新打开。"] = (
                "Performance check timed out: the script did not produce a frame within 10 seconds. It may be stuck in a loop, or Peldera could not start its script process. Send this to your AI to fix; if it persists, close and reopen this window.",
                "性能チェックがタイムアウトしました：スクリプトが 10 秒以内に 1 フレームも描画しませんでした。ループで止まっているか、Peldera のスクリプト用プロセスを起動できなかった可能性があります。この文を AI に送って修正してもらい、それでも直らなければウィンドウを開き直してください。"),
            ["调整参数"] = ("Adjust parameters", "設定を調整"),
            ["作者未署名"] = ("Unknown author", "作者未設定"),
            ["Agent 灯效"] = ("Agent effects", "Agent エフェクト"),
            ["导入文件…"] = ("Import file…", "ファイルを読み込む…"),
            ["粘贴 JSON 或分享码"] = ("Paste JSON or share code", "JSON または共有コードを貼り付け"),
            ["复制给 AI 的说明"] = ("Copy instructions for AI", "AI 向けの説明をコピー"),
            ["导入试播"] = ("Import preview", "読み込みプレビュー"),
            ["确认保存"] = ("Save effect", "保存"),
            ["取消"] = ("Cancel", "キャンセル"),
            ["复制错误信息"] = ("Copy errors", "エラーをコピー"),
            ["查看 JSON"] = ("View JSON", "JSON を表示"),
            ["复制分享码"] = ("Copy share code", "共有コードをコピー"),
            ["导出文件…"] = ("Export file…", "ファイルを書き出す…"),
            ["重命名"] = ("Rename", "名前を変更"),
            ["删除"] = ("Delete", "削除"),
            ["文件超过 64 KB"] = ("File exceeds 64 KB", "ファイルが 64 KB を超えています"),
            ["脚本沙箱尚未通过安全验收，此构建不执行脚本。"] = (
                "The script sandbox has not passed safety acceptance. This build does not execute scripts.",
                "スクリプトの安全性検証が未完了のため、このビルドでは実行できません。"),
            ["这不是 Agent 灯效分享码"] = ("This is not an Agent effect share code", "Agent エフェクトの共有コードではありません"),
            ["试播只显示在窗口中，确认后保存；正式播放按 Pro / 每日试用规则。"] = (
                "Preview stays in this window. Save after review. Playback uses Pro or the daily trial.",
                "プレビューはこのウィンドウ内だけに表示されます。確認後に保存してください。再生には Pro または毎日の試用時間を使用します。"),
            ["把以下说明贴给你的 AI，请它输出完整 JSON，再粘贴回 Peldera 导入。"] = (
                "Paste these instructions into your AI and ask for complete JSON, then import it into Peldera.",
                "以下の説明を AI に貼り付けて完全な JSON を作成してもらい、Peldera に読み込んでください。"),
            ["导入失败"] = ("Import failed", "読み込みに失敗しました"),
            ["名字"] = ("Name", "名前"),
        };

        /// <summary>
        /// Only "en" and "ja" use this table. Any other language, and any key not listed here, goes
        /// through L10n.L with the Chinese text unchanged. So a missing entry shows the general
        /// translation or the Chinese text, never an error.
        /// </summary>
        internal static string Text(string zh) =>
            L10n.Lang == "en" && Strings.TryGetValue(zh, out var e) ? e.En :
            L10n.Lang == "ja" && Strings.TryGetValue(zh, out var j) ? j.Ja :
            L10n.L(zh);
    }
}
