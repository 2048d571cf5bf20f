using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DeviceBattery;

partial class AgentFxDialog {
	/// <summary>
	/// Shared by every dialog and filled from a worker thread, so every access takes ThumbLock.
	/// Keys come from ThumbKey.
	/// </summary>
	static readonly Dictionary<string,string> ThumbCache=new Dictionary<string,string>();
	static readonly object ThumbLock=new object();
	/// <summary>
	/// Request rejects any bridge path not in this set before it reaches the switch.
	/// </summary>
	static readonly HashSet<string> Actions=new HashSet<string>{"init","library","editEntry","removeEntry","validate","params","replace","paste","openFile","sample","presses","release","copyGuide","copyForAI","exportGuide","save","saveAs","tryOnKeyboard","close"};

	object Library() {
		var samples=board?.RenderKeys ?? keys; var p=board?.P;
		var items=new List<object>(); var missing=new List<(string,AgentFxStore.Entry)>();
		foreach(var e in AgentFxStore.List) {
			var key=ThumbKey(e); string b64; lock(ThumbLock) ThumbCache.TryGetValue(key,out b64);
			if(b64==null) missing.Add((key,e));
			items.Add(new {id=e.Id,name=e.Name,summary=e.Summary,hash=key,thumb=b64});
		}
		// Missing thumbnails render off the UI thread. The list returns at once with thumb null,
		// and each image arrives later as a "thumb" event matched by hash.
		if(missing.Count>0) Task.Run(()=>{
			// OptPrefix is set to this board's P for the render and restored in finally, even if a
			// frame throws.
			var old=ReactiveEffect.OptPrefix; ReactiveEffect.OptPrefix=p;
			try { foreach(var m in missing) { string b64;
				// An effect that fails to render gets no thumbnail, and the rest still render.
				try { b64=Convert.ToBase64String(ThumbFrame(m.Item2,samples)); } catch { continue; }
				// Once the cache passes 300 entries it is emptied whole rather than evicted one at
				// a time.
				lock(ThumbLock) { if(ThumbCache.Count>300) ThumbCache.Clear(); ThumbCache[m.Item1]=b64; }
				// WebView2 must be used on the UI thread. The dialog may close before this runs,
				// hence the disposed checks and the swallowed exception.
				try { if(!IsDisposed) BeginInvoke(new Action(()=>{ if(!IsDisposed && web.CoreWebView2!=null) web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { @event="thumb", body=new { hash=m.Item1, rgb=b64 } })); })); } catch {}
			} } finally { ReactiveEffect.OptPrefix=old; }
		});
		return new { library=items, thumbKeys=keys.Select(k=>new { slot=k.Slot, x=k.Rect.X, y=k.Rect.Y, w=k.Rect.Width, h=k.Rect.Height }) };
	}

	internal static byte[] ThumbFrame(AgentFxStore.Entry e, KeySlot[] ks) {
		// Works on a clone so the stored entry is not changed, and gives the thumbnail its own
		// instance id.
		var fx=e.Fx.DeepClone().AsObject(); fx["x-instance-id"]=e.Id+".thumb";
		var uses=fx["uses"] as JsonArray ?? new JsonArray();
		bool keys=uses.Any(x=>x.ToString()=="keys");
		return ReactiveEffect.MakeCustom(e.EffectName, uses.Any(x=>x.ToString()=="music"),
			(now,ps,_,sp,k)=>AgentFxStore.Frame(fx,now,ps,sp,k,default),
			keys ? null : new Func<double,double,KeySlot[],Transform,byte[]>((now,sp,k,t)=>AgentFxStore.Frame(fx,now,Array.Empty<Press>(),sp,k,t)),
			keys, null
		).DemoFrame(ks);
	}

	static string Resource(string name) {
		using var stream=typeof(AgentFxDialog).Assembly.GetManifestResourceStream(name) ?? throw new FileNotFoundException(name);
		using var reader=new StreamReader(stream,Encoding.UTF8);
		return reader.ReadToEnd();
	}
}
