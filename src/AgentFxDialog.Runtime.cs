using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;

namespace DeviceBattery;

partial class AgentFxDialog {
	/// <summary>
	/// Measured in seconds of preview time since epoch.
	/// </summary>
	const double PerfTimeout=10;
	const string PerfTimeoutText="性能检查超时：脚本 10 秒内没有算出一帧画面。可能是脚本卡在循环里，或 Peldera 的脚本子进程没能启动。把这段话发给 AI 改一下；还不行就关掉窗口重新打开。";

	internal static string SlowText(string detail) {
		// detail must be "frame|budget|last". Any other shape yields "". A last value of "-1" is
		// shown as a dash.
		var a=(detail??"").Split('|');
		if(a.Length!=3) return "";
		return "\n"+L10n.L("第 {0} 帧超出预算：降到 15 帧/秒后每帧最多 {1} ms，最近一次正常帧用了 {2} ms。",a[0],a[1],a[2]=="-1" ? "—" : a[2])+"\n"+L10n.L("改法：只算一次的东西（键位分组、查表、ctx.shapes）放进 setup 或缓存起来；每帧不要新建大数组、不要对每个键再套一层全键循环；粒子 / 拖尾设数量上限。可以把这段话发给 AI 让它优化。");
	}
	/// <summary>
	/// Blocking statuses become runtimeError, which turns ok off and disables saving.
	/// </summary>
	internal static bool Blocking(string status)=>status=="脚本太慢" || status?.StartsWith("脚本运行错误",StringComparison.Ordinal)==true;

	void StopKeyboard() {
		if(!onKeyboard) return;
		onKeyboard=false;
		Host?.StopAgentPreview(null);
		AgentFxStore.SetPreview(null);
	}
	object State() { var errs=validation?.Errors.Select(e=>new{path=e.Path,line=Line(e.Path),message=AgentFxErrors.Detail(e.Message)}).ToList<object>() ?? new List<object>();
		if(runtimeError.Length>0) errs.Add(new{path="/code",line=Line("/code"),message=runtimeError});
		// format passes when every error is "flashy", including when there are none. flash passes
		// only when there are none, so flashy-only issues pass format but fail flash.
		bool format=validation!=null&&validation.Errors.All(e=>e.Code=="flashy"),
			flash=format&&!validation.Errors.Any(e=>e.Code=="flashy"),
			script=fx!=null&&fx.S("kind","")=="script",
			scriptReady=fx!=null&&(!script||AgentScripts.Ready(fx))&&runtimeError.Length==0;
		return new{onKeyboard=onKeyboard,canKeyboard=Host!=null,
			ok=validation?.Ok==true&&scriptReady,text=source,errors=errs,
			meta=fx?["meta"],kind=fx==null?"":fx.S("kind",""),uses=fx?["uses"],@params=fx?["params"],values=fx?["x-param-values"],
			checks=new{format=format,perf=script&&!scriptReady&&runtimeError.Length==0?null:(object)scriptReady,flash=flash}
		}; }
	/// <summary>
	/// Same conditions as ok in State.
	/// </summary>
	bool CanSave=>validation?.Ok==true&&fx!=null&&runtimeError.Length==0&&(fx.S("kind","")!="script"||AgentScripts.Ready(fx));
	double epoch=Now.Seconds;
	object Validate(string text,int revision) {
		// Reset comes first so a failed parse leaves no stale fx, presses or script state.
		Reset(); source=text; version=revision;
		try {
			// 粘进来的代码可能带着 ``` 围栏
			var lines=source.Trim().Split('\n');
			// The fence is stripped only if there are at least 3 lines, the first is exactly one
			// of these tags, and the last is a bare fence.
			if(lines.Length>=3&&new[]{"```","```json","```lumofx"}.Contains(lines[0].Trim().ToLowerInvariant())&&lines[^1].Trim()=="```")
				source=string.Join("\n",lines.Skip(1).Take(lines.Length-2));
			source=AgentFxStore.Decoded(source);
			validation=AgentFxStore.Validate(source);
			fx=validation.Fx;
			epoch=Now.Seconds; // 代码认清楚之后预览从头播
		} catch(Exception x) { runtimeError=x.Message; }
		// During a keyboard preview, a valid edit swaps the preview in place and an invalid one
		// stops it.
		if(onKeyboard) {
			if(validation?.Ok==true&&fx!=null) { AgentFxStore.SetPreview(fx); Host?.RefreshAgentPreview(true); }
			else { AsusKbLink.LogTo("agentfx","试播中代码改错了,先停下键盘上的试播"); StopKeyboard(); }
		}
		return State(); }
	void Frame() { if(!ready||fx==null||IsDisposed) return; try {
		// Presses older than 2 seconds no longer affect the frame.
		double now=Now.Seconds-epoch; presses.RemoveAll(p=>now-p.T>2);
		var sampleKeys=board?.RenderKeys ?? keys;
		var p=board?.Id ?? "";
		// Dual-LED boards render two halves with opposite offsets. gts68 uses +0.25 for the first
		// half, and other boards use -0.25.
		bool dual=MultiLEDPreview.IsDual(p);
		double half=p.StartsWith("gts68")?.25:-.25;
		byte[] a=AgentFxStore.Frame(fx,now,presses,1,sampleKeys,default,device:board,held:held,ledDy:dual?half:null);
		byte[] b=dual?AgentFxStore.Frame(fx,now,presses,1,sampleKeys,default,device:board,ledDy:-half,held:held):null;
		var bytes=MultiLEDPreview.Frame(p,a,b);
		var status=AgentScripts.Status(fx);
		runtimeError=Blocking(status) ? AgentFxNotice.Text(status)+(status=="脚本太慢" ? SlowText(AgentScripts.SlowDetail(fx)) : "") : "";
		// A script that has drawn nothing 10 seconds after epoch gets the timeout message. epoch
		// resets on each Validate.
		if(runtimeError.Length==0&&fx.S("kind","")=="script"&&!AgentScripts.Ready(fx)&&now>PerfTimeout) runtimeError=AgentFxText.Text(PerfTimeoutText);
		// State is serialized once, and its checks, ok and errors are reused in the frame event.
		var check=JsonSerializer.SerializeToElement(State());
		web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new{@event="frame",
			body=new{version,rgb=bytes.Select(x=>(int)x).ToArray(),
			keys=keys.Select(k=>new{slot=k.Slot,name=k.Name,code=k.Code,x=k.Rect.X,y=k.Rect.Y,w=k.Rect.Width,h=k.Rect.Height,lamps=MultiLEDPreview.Cells(board?.Id??"",k)}),
			checks=check.GetProperty("checks"),ok=check.GetProperty("ok"),errors=check.GetProperty("errors")}}));}
		catch(Exception x) { runtimeError=x.Message; } }
	static string Guide()=>Resource("agent-fx."+(L10n.Lang=="ja"?"AGENTS.ja.md":L10n.Lang=="en"?"AGENTS.md":"AGENTS.zh.md"));

	/// <summary>
	/// Fast path when only x-param-values differ from the current valid source at the same
	/// revision. It keeps presses, epoch and script state. Anything else runs a full Validate with
	/// version bumped.
	/// </summary>
	object Params(string text,int revision) {
		string strip(string t){try{return JsonNode.Parse(t) is JsonObject o?(o.Remove("x-param-values"),o.ToJsonString()).Item2:null;}catch{return null;}}
		object full(){var s=JsonSerializer.SerializeToNode(Validate(text,version+1)).AsObject();s["version"]=version;return s;}
		if(revision!=version||validation?.Ok!=true||fx==null||strip(source)==null||strip(text)==null||strip(source)!=strip(text)) return full();
		var next=AgentFxStore.Validate(text); if(!next.Ok||next.Fx==null) return full();
		source=text; validation=next; fx=next.Fx;
		if(onKeyboard) { AgentFxStore.SetPreview(fx); Host?.RefreshAgentPreview(false); }
		var s2=JsonSerializer.SerializeToNode(State()).AsObject();s2["version"]=version;return s2;
	}
}
