using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DeviceBattery;

sealed partial class AgentFxDialog:Form {
	const string Origin="https://peldera-agentfx.local/";
	const string Page=Origin+"agentfx.html";
	readonly Board board;
	/// <summary>
	/// Looked up on every access, so this is null when no entry in Lights.All has this board's id.
	/// </summary>
	Lights Host => board==null ? null : Lights.All.FirstOrDefault(l=>l.Board.Id==board.Id);
	readonly KeySlot[] keys;
	readonly Action saved;
	readonly WebView2 web=new WebView2{Dock=DockStyle.Fill};
	/// <summary>
	/// 33 ms gives about 30 preview frames per second.
	/// </summary>
	readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=33};
	readonly List<Press> presses=new List<Press>();
	readonly HashSet<int> held=new HashSet<int>();
	string editingID, source, runtimeError="";
	int version;
	JsonObject fx;
	FxRuntime.Validation validation;
	bool ready, onKeyboard;

	AgentFxDialog(KeySlot[] keys,Action saved,string initial,string editingID,Board board) {
		this.board=board; this.keys=keys; this.saved=saved; this.editingID=editingID; source=initial ?? "";
		AgentScriptProcess.Prewarm();
		// 「编辑…」：拉起来的代码缩进排版呈现
		if (editingID!=null) { try { source=System.Text.Json.Nodes.JsonNode.Parse(source).ToJsonString(new JsonSerializerOptions{WriteIndented=true,Encoder=System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping}); } catch {} }
		Text=AgentFxText.Text(editingID==null?"导入 Agent 灯效":"编辑…");
		AutoScaleMode=AutoScaleMode.Dpi; AutoScaleDimensions=new SizeF(96,96); ClientSize=new Size(760,600);
		Load+=delegate{ WinFit.ToScreen(this); };
		FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; StartPosition=FormStartPosition.CenterScreen;
		Theme.TitleBar(this); HandleCreated+=delegate{ WinLook.HideCaptionText(this); };
		Controls.Add(web);
		Shown+=async delegate{ await Init(); };
		FormClosing+=(_,_)=>StopKeyboard();
		timer.Tick+=delegate{ Frame(); };
	}

	internal static void Open(IWin32Window parent,KeySlot[] keys,Action saved,string initial=null,string editingID=null,Board board=null) {
		using var dialog=new AgentFxDialog(keys,saved,initial,editingID,board); dialog.ShowDialog(parent);
	}
	/// <summary>
	/// string.GetHashCode is randomized per process, so these keys are only valid in memory for
	/// this run.
	/// </summary>
	string ThumbKey(AgentFxStore.Entry e)=>board?.Id+"|"+ShareCore.Canonical(e.Fx).GetHashCode();
	async Task Init() {
		try {
			WebView2Native.Setup();
			// 数据放 AppData/Peldera — 不能用 UserDataFolder（默认是 exe 旁边）：用户可能把 Peldera 装在 Program Files
			var data=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Peldera",Admin.IsElevated ? "AgentFxWebView-admin" : "AgentFxWebView");
			var env=await CoreWebView2Environment.CreateAsync(null,data);
			// The dialog may have closed during the awaits.
			await web.EnsureCoreWebView2Async(env); if(IsDisposed) return;
			try { await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(WinAnim.PageScript(web)); } catch {}
			var core=web.CoreWebView2;
			core.Settings.AreDevToolsEnabled=false; core.Settings.AreDefaultContextMenusEnabled=false; core.Settings.IsStatusBarEnabled=false;
			core.Settings.IsPasswordAutosaveEnabled=false; core.Settings.IsGeneralAutofillEnabled=false;
			// Only the single page may load. Every other navigation, including links, is
			// cancelled.
			core.NavigationStarting+=(_,e)=>{ if(e.Uri!=Page) e.Cancel=true; };
			core.NewWindowRequested+=(_,e)=>e.Handled=true;
			// Every request is intercepted. Only Page gets the embedded html; everything else is
			// answered with 403.
			core.AddWebResourceRequestedFilter("*",CoreWebView2WebResourceContext.All);
			core.WebResourceRequested+=(_,e)=>{
				var s=e.Request.Uri==Page ? typeof(AgentFxDialog).Assembly.GetManifestResourceStream("ui.agentfx.html") : null;
				e.Response=core.Environment.CreateWebResourceResponse(s,s==null ? 403 : 200,"OK","Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
			};
			// Messages from any other source are ignored. If parsing fails before id is read, the
			// error reply carries id 0.
			core.WebMessageReceived+=(_,e)=>{ if(e.Source!=Page) return; int id=0; try {
				var b=JsonDocument.Parse(e.WebMessageAsJson).RootElement.Clone(); id=b.GetProperty("id").GetInt32();
				object result=Request(b.GetProperty("path").GetString(),b.GetProperty("body"));
				if(!IsDisposed) core.PostWebMessageAsJson(JsonSerializer.Serialize(new{id,body=result}));
			} catch(Exception x) { if(!IsDisposed) core.PostWebMessageAsJson(JsonSerializer.Serialize(new{id,body=new{error=x.Message}})); } };
			// ready is set before the timer starts so that Frame can run.
			ready=true; core.Navigate(Page); timer.Start();
		} catch(Exception x) { MessageBox.Show(this,x.Message,Text); Close(); }
	}
	/// <summary>
	/// Owner key for script state. It falls back to the managed thread id when the thread has no
	/// name.
	/// </summary>
	string Scope => Thread.CurrentThread.Name ?? Environment.CurrentManagedThreadId.ToString();
	void Reset() { fx=null;validation=null;runtimeError="";presses.Clear();held.Clear();AgentScripts.Reset(Scope,null); }
	/// <summary>
	/// Invalid JSON reports the parser's 0-based line plus 1. Otherwise it finds the first quoted
	/// last segment of the path, so "/meta/name" searches for "name" in quotes, and falls back to
	/// 1.
	/// </summary>
	int Line(string path) { try{using(JsonDocument.Parse(source)){}}catch(JsonException x){return (int)(x.LineNumber??0)+1;}
		var name=path.Split('/').LastOrDefault(); var i=string.IsNullOrEmpty(name)?-1:source.IndexOf("\""+name+"\"",StringComparison.Ordinal); return i<0?1:source.Take(i).Count(c=>c=='\n')+1; }
}
