namespace DeviceBattery;

// 音乐快照按线程分代：绘制线程入口包一层 With 取新号，
// 体内的快照函数按号存取，同一绘制块共享一份。
// 默认 Gen=0：静态路径（测试/预览）永远走缓存。
internal static class MusicSnap {
    [ThreadStatic] public static int Gen;
    static int next;

    // 绘制块进入前取号，体内的每个快照函数按号存取；finally 恢复，
    // 同线程嵌套不会串用别人的号。
    public static T With<T>(Func<T> body) {
        var prev = Gen;
        Gen = Interlocked.Increment(ref next);
        // Gen 0 is kept for the static path. After the counter wraps past int.MaxValue and reaches
        // 0, that number is skipped.
        if (Gen == 0) Gen = Interlocked.Increment(ref next);
        try { return body(); } finally { Gen = prev; }
    }
}
