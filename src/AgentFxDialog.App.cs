using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;

namespace DeviceBattery;

partial class AgentFxDialog {
	object Request(string path,JsonElement b) {
		// An unknown path or a text over 300,000 characters gets the same error.
		if(!Actions.Contains(path??"")||(b.ValueKind==JsonValueKind.Object&&b.TryGetProperty("text",out var ts)&&ts.ValueKind==JsonValueKind.String&&ts.GetString().Length>300000))
			throw new Exception("Unknown bridge action");
		switch(path) {
		case "init": {var s=JsonSerializer.SerializeToNode(Library()).AsObject(); s["lang"]=L10n.Lang; s["editing"]=editingID!=null; s["text"]=source; return s;}
		// Bumping version makes presses and saves tagged with the old version get ignored.
		case "library": StopKeyboard(); Reset(); source=""; editingID=null; version++; return Library();
		// First throws for an unknown id, and the message handler returns that as an error.
		case "editEntry": { var e=AgentFxStore.List.First(x=>x.Id==b.GetProperty("id").GetString()); StopKeyboard(); Reset(); editingID=e.Id; source=ShareCore.Canonical(e.Fx); return new{text=source}; }
		case "removeEntry": { var e=AgentFxStore.List.FirstOrDefault(x=>x.Id==b.GetProperty("id").GetString()); if(e!=null) { AgentFxStore.Remove(e); saved(); } return Library(); }
		case "validate": return Validate(b.GetProperty("text").GetString(),b.GetProperty("version").GetInt32());
		case "params": return Params(b.GetProperty("text").GetString()??"",b.TryGetProperty("version",out var pv)&&pv.ValueKind==JsonValueKind.Number ? pv.GetInt32() : -1);
		case "replace": StopKeyboard(); Reset(); editingID=null; source=""; version++; return new{ok=true};
		case "paste": return new{text=Clipboard.ContainsText() ? Clipboard.GetText() : ""};
		case "openFile": using(var d=new OpenFileDialog{Filter="Peldera FX (*.json;*.lumofx)|*.json;*.lumofx"}) {
			if(d.ShowDialog(this)!=DialogResult.OK) return new{ok=true};
			// Files over 64 KB are refused before they are read.
			if(new FileInfo(d.FileName).Length>65536) throw new Exception(AgentFxText.Text("文件超过 64 KB"));
			return new{text=File.ReadAllText(d.FileName)};
		}
		case "sample": return new{text=Resource("agent-fx.example.json")};
		// Only current-version presses on a valid index count. The list keeps the newest 32.
		case "presses": { var i=b.GetProperty("index").GetInt32(); if(b.GetProperty("version").GetInt32()==version&&i>=0&&i<keys.Length) { var k=keys[i]; presses.Add(new Press{Slot=k.InputSlot,X=k.Cx,Y=k.Cy,T=Now.Seconds-epoch}); held.Add(k.InputSlot); if(presses.Count>32) presses.RemoveAt(0); } return new{ok=true}; }
		// Closes the latest still-open press on that slot.
		case "release": { var i=b.GetProperty("index").GetInt32(); if(b.GetProperty("version").GetInt32()==version&&i>=0&&i<keys.Length) { var k=keys[i]; var p=presses.LastOrDefault(x=>x.Slot==k.InputSlot&&x.Up==null); if(p!=null) p.Up=Now.Seconds-epoch; held.Remove(k.InputSlot); } return new{ok=true}; }
		case "copyGuide": Clipboard.SetText(Guide()); return new{ok=true};
		// Clipboard.SetText throws on empty text, so nothing is copied then.
		case "copyForAI": { var t=b.GetProperty("text").GetString(); if(t?.Length>300000) t=t.Substring(0,300000); if(!string.IsNullOrEmpty(t)) Clipboard.SetText(t); return new{ok=true}; }
		case "exportGuide": using(var d=new SaveFileDialog{FileName="Peldera-Agent-Effects-Guide.md",Filter="Markdown (*.md)|*.md",DefaultExt="md",AddExtension=true}) {
			if(d.ShowDialog(this)==DialogResult.OK) File.WriteAllText(d.FileName,Guide(),new UTF8Encoding(false));
			return new{ok=true}; }
		case "save": case "saveAs":
			// A stale version or an unsaveable state is reported as still checking.
			if(b.GetProperty("version").GetInt32()!=version||!CanSave) throw new Exception(AgentFxText.Text("检查中"));
			// saveAs always adds a new entry, while save replaces the entry being edited, if any.
			string replace=path=="saveAs" ? null : editingID; JsonObject liveFx=fx;
			if(path=="saveAs"&&b.TryGetProperty("name",out var n)&&n.ValueKind==JsonValueKind.String) {
				// The rename goes on a clone so the live fx keeps its meta. Names are capped at 60
				// characters, and a blank name changes nothing.
				string name=n.GetString().Trim(); if(name.Length>0) { liveFx=(JsonObject)fx.DeepClone(); var meta=liveFx["meta"] as JsonObject ?? new JsonObject(); meta["name"]=name.Length>60 ? name.Substring(0,60) : name; liveFx["meta"]=meta; }
			}
			var entry=AgentFxStore.Save(liveFx,replace);
			if(replace!=null) AgentScripts.Reset(null,replace);
			saved();
			// The keyboard is handed to the saved effect by name, unlike StopKeyboard, which
			// passes null.
			if(onKeyboard) { onKeyboard=false; AgentFxStore.SetPreview(null); Host?.StopAgentPreview(entry.EffectName); }
			// Close is deferred so this reply is posted first.
			BeginInvoke(new Action(Close)); return new{ok=true};
		case "tryOnKeyboard": if(b.TryGetProperty("on",out var on)&&on.GetBoolean()) { var error=StartOnKeyboard(fx,CanSave,source,Host,board); if(error!=null) throw new Exception(error); onKeyboard=true; return new{ok=true,on=true}; } StopKeyboard(); return new{ok=true,on=false};
		case "close": BeginInvoke(new Action(Close)); return new{ok=true};
		default: throw new Exception("Unknown bridge action");
		}
	}
	internal static string StartOnKeyboard(JsonObject fx,bool ok,string source,Lights host,Board board) {
		AsusKbLink.LogTo("agentfx",$"在键盘上试播:点击(键盘 {board?.Id??"无"},已有检查结果 {fx!=null},检查通过 {ok})");
		// The checked fx is used when ok. Otherwise the source is validated again from scratch.
		var p=ok ? fx : null;
		if(p==null) { try { var x=AgentFxStore.Validate(AgentFxStore.Decoded(source??"")); p=x.Ok ? x.Fx : null; } catch { p=null; } }
		if(p==null) { AsusKbLink.LogTo("agentfx","在键盘上试播:代码没通过检查,不播"); return AgentFxText.Text("检查中"); }
		if(host==null) { AsusKbLink.LogTo("agentfx","在键盘上试播:找不到这块键盘("+(board?.Id??"没有键盘")+")"); return L10n.L("没有连着的键盘"); }
		AgentFxStore.SetPreview(p);
		var error=host.StartAgentPreview();
		// The preview is cleared on failure so no stale effect lingers.
		if(error!=null) { AsusKbLink.LogTo("agentfx","在键盘上试播:"+error); AgentFxStore.SetPreview(null); return error; }
		return null;
	}
	/// <summary>
	/// The keyboard preview stops before the web view is disposed.
	/// </summary>
	protected override void Dispose(bool disposing) { if(disposing) { StopKeyboard(); timer.Stop(); timer.Dispose(); Reset(); web.Dispose(); } base.Dispose(disposing); }
}
