/*
 * Keeps the launcher's view of server and maintenance state current and acts on it. Background
 * threads probe the game ports or read maintenance state, then pass a callback to UI(...) that
 * writes the shared fields (mainOn, testOn, pvpOn, serverOn, maint) and calls ReadyStatus,
 * UpdatePlay and Invalidate to refresh the status line, play button and painting. StartGame runs a
 * chain of checks before launching with SecToken and closing the form. The file also holds the GM
 * unlock dialog flow, the maintenance overlay painter, timer and key handlers, layout rectangles,
 * Win32 struct layouts and the shared Theme.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace PelraLio {
 public partial class LauncherForm : Form {
  static readonly Color Gold=Color.FromArgb(255,214,120), GoldDim=Color.FromArgb(196,160,92), Cream=Color.FromArgb(246,236,214);
  static readonly Color NewsText=Color.FromArgb(222,214,200), NewsHover=Color.FromArgb(255,206,96), DateText=Color.FromArgb(200,190,170);
  static readonly Color StatusText=Color.FromArgb(252,241,230), ErrorText=Color.FromArgb(255,130,105), OnText=Color.FromArgb(110,235,110), OffText=Color.FromArgb(255,110,90), Grey=Color.FromArgb(170,164,156);
  /// <summary>
  /// Layout rectangles in form pixels, also used by the card and news painters.
  /// </summary>
  static readonly Rectangle CARD1=new Rectangle(140,186,350,256), CARD2=new Rectangle(498,186,346,256), PILL1=new Rectangle(198,352,228,29), PILL2=new Rectangle(572,353,214,27);
  static readonly Rectangle SEL1=new Rectangle(178,389,268,44), SEL2=new Rectangle(542,389,258,44), NEWS=new Rectangle(151,452,676,108), BAR=new Rectangle(158,535,662,23);
  void CheckOne(int which){
   var host=Program.GameHost();
   // which selects 0 for main, 1 for the test server and 2 for PvP, each mapped to its own port.
   int port=which==1?TEST_LOGIN_PORT:which==2?ClassicStarter.PVP_PORT:loginPort;
   new Thread(delegate(){ bool on=false; bool viaWeb=false;
    // Waits up to 10 seconds for the connection. Any exception, such as a host that does not
    // resolve, leaves on false.
    try{ using(var c=new TcpClient()){ var a=c.BeginConnect(host,port,null,null); on=a.AsyncWaitHandle.WaitOne(10000)&&c.Connected; } }catch{}
    // The tunnel check is never tried for PvP, so the PvP state always comes from the direct
    // probe.
    if(!on && which!=2 && Program.TunnelReachable(port)){ on=true; viaWeb=true; }   // direct probe failed: server is up via the web tunnel
    // The player count is fetched only for a reachable main server; otherwise -1, which the pill
    // shows as no count.
    int online=(which==0&&on)?Program.PlayersOnline():-1;
    // A PvP result is dropped if PvP is no longer usable by the time it arrives.
    UI(delegate(){ if(which==1){testOn=on;testWeb=viaWeb;}else if(which==2){ if(PvpUsable())pvpOn=on; }else{mainOn=on;mainWeb=viaWeb;players=online;}
      // Only the server that Sel() reports drives serverOn and the status line; a result for
      // another server just repaints its card.
      if(which!=Sel()){Invalidate();return;}
      serverOn=on; ReadyStatus(); UpdatePlay(); Invalidate(); });
   }){IsBackground=true}.Start();
  }
  // hourly token: FNV-1a over the salt, then over the hours since 1970 (UTC)
  internal static string SecToken(){
   // FNV-1a offset basis; the salt is folded in one byte per character, keeping the low 8 bits of
   // each char.
   uint h=2166136261u;
   foreach(char ch in "SECRET_SALT_PLACEHOLDER"){ h^=(byte)ch; h*=16777619u; }
   // Ticks divided by 10^7 give seconds, then by 3600 give whole hours. Any two callers with the
   // same salt in the same UTC hour get the same token, and it changes at each hour boundary.
   ulong hours=(ulong)((DateTime.UtcNow.Ticks-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).Ticks)/10000000L/3600L);
   // The hour count is hashed as eight bytes, lowest byte first.
   for(int i=0;i<8;i++){ h^=(byte)(hours>>i*8); h*=16777619u; }
   // Always eight lowercase hex digits, zero-padded.
   return h.ToString("x8");
  }
  void ReadyStatus(){
   // An update, test-folder setup, self-update or GM check owns the status line, so nothing is
   // written then. The maintenance line replaces only the Ready status.
   if(up!=null||makingTest||selfUpdating||gmChecking) return;if(MaintBlocked()&&barMode==BarMode.Ready){SetStatus(MaintLine(),ErrorText);return;}
   // shownMaintLine lets this notice that the line still shows a maintenance notice after
   // maintenance ended, and replace it with the finished message.
   if(!MaintBlocked()&&statusText==shownMaintLine&&(barMode!=BarMode.Ready||updateFailed||skipped)){
    SetStatus("ปิดปรับปรุงเสร็จแล้ว  (กด F5 เพื่อตรวจไฟล์เกมใหม่)",OnText);return;}
   // Beyond this point the bar must be Ready, with no failed or skipped update, and the server
   // state must be known.
   if(barMode!=BarMode.Ready||updateFailed||skipped||serverOn==null)return;
   // The web note uses testWeb for the test server, never applies to PvP, and uses mainWeb for the
   // main server.
   bool on=serverOn==true,test=testSrv,pvp=Sel()==2, viaWeb=test?testWeb:(!pvp&&mainWeb);
   // The up message is chosen in this order: test server, GM override during maintenance, PvP,
   // normal; the down message names the selected server.
   SetStatus(on?(test?"พร้อมเข้าเซิฟทดสอบ (เฉพาะ GM)":gmUnlocked&&MaintOn()?"โหมด GM: เข้าเกมได้ระหว่างปิดปรับปรุง":pvp?"พร้อมเข้าเซิฟ PVP (3KINGDOMES-PVP)":"พร้อมเข้าเกม")+(viaWeb?"  (เชื่อมต่อผ่านเว็บ)":""):(test?"เซิฟทดสอบปิดอยู่":pvp?"เซิฟ PVP ปิดอยู่":"เซิฟเวอร์ปิดปรับปรุง")+" - รอเซิฟเปิด (ตรวจทุก 15 วินาที)",on?OnText:ErrorText);
  }
  /// <summary>
  /// An eta that already starts with its own word is shown as is; otherwise a prefix is added, and
  /// a null maint gives the prefix alone.
  /// </summary>
  string EtaText(){ string e=maint==null?"":maint.eta; return e.StartsWith("เปิด")?e:"คาดว่าจะเปิด: "+e; }
  /// <summary>
  /// The exact line is kept in shownMaintLine so ReadyStatus can recognise it later.
  /// </summary>
  string MaintLine(){ string line="เซิร์ฟเวอร์ปิดปรับปรุง"; if(maint!=null&&maint.eta.Length>0) line+="  "+EtaText(); return shownMaintLine=line+"  (ตรวจสอบอัตโนมัติทุก 1 นาที)"; }
  /// <summary>
  /// maintReading stops overlapping reads. A failed read passes null, which replaces the stored
  /// maintenance state.
  /// </summary>
  void CheckMaint(){ if(maintReading)return; maintReading=true; new Thread(delegate(){ Program.MaintState m=null; try{m=Program.ReadMaint();}catch{} UI(delegate(){ maintReading=false; ApplyMaint(m); });}){IsBackground=true}.Start(); }
  void ApplyMaint(Program.MaintState m){
   bool was=MaintBlocked(), wasOn=MaintOn();
   // Blocked and on flags plus message|eta form the comparison signature; if nothing changed, the
   // method returns before repainting.
   string prev = maint==null ? "" : maint.message+"|"+maint.eta;
   maint=m;
   string now = maint==null ? "" : maint.message+"|"+maint.eta;
   if(was==MaintBlocked()&&wasOn==MaintOn()&&prev==now)return;    // same banner, no flicker
   // When maintenance ends and no update is running, the servers are probed at once instead of
   // waiting for the next server tick.
   if(was && !MaintBlocked() && up==null) CheckServer();   // maintenance just ended: check the game servers now
   ReadyStatus(); UpdatePlay(); Invalidate();
  }
  /// <summary>
  /// MAINTP is MAINTR inset 30 px left and right and 12 px top and bottom, giving a 624 by 174
  /// panel.
  /// </summary>
  static readonly Rectangle MAINTR = Rectangle.FromLTRB(150,244,834,442), MAINTP=Rectangle.Inflate(MAINTR,-30,-12);
  void DrawMaint(Graphics g){
   var smMaint=g.SmoothingMode;
   g.SmoothingMode=SmoothingMode.AntiAlias;
   using(var dim=new SolidBrush(Color.FromArgb(170,12,6,4))) g.FillRectangle(dim,MAINTR); // scrim over the main face
   var m=MAINTP;
   using(var p=RoundRect(new RectangleF(m.X+0.5f,m.Y+0.5f,m.Width-1,m.Height-1),12))
   using(var grad=new LinearGradientBrush(m,Color.FromArgb(246,112,20,12),Color.FromArgb(246,46,8,4),LinearGradientMode.Vertical)){
    g.FillPath(grad,p);
    using(var pen=new Pen(Color.FromArgb(255,222,140),2f)) g.DrawPath(pen,p);
   }
   // Second gold outline 5 px inside the panel, with a smaller corner size.
   using(var inner=RoundRect(new RectangleF(m.X+5.5f,m.Y+5.5f,m.Width-11,m.Height-11),9))
   using(var pen=new Pen(Color.FromArgb(150,214,168,80),1f)) g.DrawPath(pen,inner); // inner fine gold line
   // warning emblem
   int ix=m.X+24, icy=m.Y+22;
   using(var brush=new LinearGradientBrush(new Rectangle(ix,icy,44,44),Color.FromArgb(255,226,140),Color.FromArgb(200,120,24),LinearGradientMode.Vertical))
    g.FillEllipse(brush,ix,icy,44,44);
   using(var pen=new Pen(Color.FromArgb(90,30,6),2f)) g.DrawEllipse(pen,ix,icy,44,44);
   // Smoothing is restored before the text, which is drawn with TextRenderer.
   g.SmoothingMode=smMaint;
   using(var f=Program.F(20f,FontStyle.Bold)) TextRenderer.DrawText(g,"!",f,new Rectangle(ix,icy,44,44),Color.FromArgb(110,24,4),TextFormatFlags.HorizontalCenter|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
   // Text starts 60 px right of the emblem's left edge (16 px past its 44 px width) and keeps a 22
   // px right margin.
   int tx=ix+60, maxW=m.Right-22-tx, ty=m.Y+16;
   using(var f=Program.F(16f,FontStyle.Bold)) Outlined(g,"เซิร์ฟเวอร์ปิดปรับปรุง",f,new Rectangle(tx,ty,maxW,32),Color.FromArgb(255,230,140),Color.FromArgb(70,6,2),TextFormatFlags.VerticalCenter); ty+=38;
   // A default message is shown when maint is missing or its message is empty.
   string msg=maint!=null&&maint.message.Length>0?maint.message:"ทีมงานกำลังปรับปรุงเซิร์ฟเวอร์ กรุณารอสักครู่";
   // The message wraps within 52 px and ends in an ellipsis when longer.
   TextRenderer.DrawText(g,msg,fBtn,new Rectangle(tx,ty,maxW,52),Cream,TextFormatFlags.WordBreak|TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.NoPadding); ty+=56;
   if(maint!=null&&maint.eta.Length>0)
    TextRenderer.DrawText(g,EtaText(),fPill,new Rectangle(tx,ty,maxW,20),Color.FromArgb(255,214,120),TextFormatFlags.SingleLine|TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.NoPadding);
   TextRenderer.DrawText(g,"ปุ่มเริ่มเกมปิดไว้ระหว่างปรับปรุง และจะเปิดให้เองเมื่อเซิร์ฟพร้อม (ตรวจทุก 1 นาที)  อัปเดตไฟล์เกมได้ตามปกติ",fNews,new Rectangle(tx,m.Bottom-26,maxW,16),Color.FromArgb(232,204,184),TextFormatFlags.SingleLine|TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.NoPadding);
  }
  void AskGmUnlock(){
   // Stops a second unlock while one is being checked.
   if(gmChecking) return;
   if(gmUnlocked){ K3Dialog.Say(this,"เปิดโหมด GM อยู่แล้ว (ใช้ได้จนกว่าจะปิดตัวเปิดเกมนี้)","โหมด GM",K3Icon.Info); return; }
   string acc="", pw="";
   var d=BuildGmUnlock();
   // Tag is filled by the dialog's FormClosing handler, so it is read only after ShowFor returns;
   // any result other than OK leaves without checking.
   try{ if(d.ShowFor(this)!=DialogResult.OK) return; var vals=d.Tag as string[]; if(vals!=null){acc=vals[0];pw=vals[1];} }
   finally{ d.Dispose(); }
   // The account is trimmed when read, so an account of only spaces counts as empty here.
   if(acc.Length==0||pw.Length==0){ K3Dialog.Say(this,"กรุณาใส่ไอดีและรหัสผ่าน GM","โหมด GM",K3Icon.Warn); return; }
   gmChecking=true;
   // The status line is saved so it can be put back when the check finishes, whatever the outcome.
   var keepText=statusText; var keepColor=statusColor;
   SetStatus("กำลังตรวจสอบไอดี GM...",StatusText);
   new Thread(delegate(){
    // An exception from the check is turned into a plain failure message.
    string msg=""; bool ok=false; try{ ok=Program.GmUnlock(acc,pw,out msg); }catch{ msg="ตรวจสอบไม่ได้ ลองใหม่อีกครั้ง"; }
    UI(delegate(){ gmChecking=false; SetStatus(keepText,keepColor);
     // On success the play button and status are recomputed at once, since gmUnlocked changes what
     // they allow during maintenance.
     if(ok){ gmUnlocked=true; UpdatePlay(); ReadyStatus(); Invalidate(); K3Dialog.Say(this,"เปิดโหมด GM แล้ว\nปุ่มเริ่มเกมใช้ได้ระหว่างปิดปรับปรุง (เฉพาะรอบนี้ของตัวเปิดเกม)","โหมด GM",K3Icon.Info); }
     else { ReadyStatus(); K3Dialog.Say(this,msg+"\n\nยังไม่ได้ปลดล็อกอะไร","โหมด GM",K3Icon.Warn); }
    });
   }){IsBackground=true}.Start();
  }
  K3Dialog BuildGmUnlock(){
   var d=new K3Dialog("โหมด GM (ทีมงาน)",K3Icon.Question){BodyWidth=330};
   d.AddText("ใส่ไอดีและรหัสผ่าน GM เพื่อเข้าเกมระหว่างปิดปรับปรุง\nเซิร์ฟเวอร์เป็นผู้ตรวจสอบ ใช้ได้เฉพาะรอบนี้ของตัวเปิดเกม",null,Theme.Cream);
   d.AddText("ไอดี GM",Program.F(9f,FontStyle.Bold),Theme.Gold);
   // Both fields are limited to 21 characters.
   var acc=d.AddControl(new TextBox{Width=330,MaxLength=21,BackColor=Color.FromArgb(44,30,22),ForeColor=Theme.Cream,BorderStyle=BorderStyle.FixedSingle,Font=Program.F(10f)});
   d.AddText("รหัสผ่าน",Program.F(9f,FontStyle.Bold),Theme.Gold);
   var pass=d.AddControl(new TextBox{Width=330,MaxLength=21,UseSystemPasswordChar=true,BackColor=Color.FromArgb(44,30,22),ForeColor=Theme.Cream,BorderStyle=BorderStyle.FixedSingle,Font=Program.F(10f)});
   d.AddButton("ยืนยัน",DialogResult.OK,true); d.AddButton("ยกเลิก",DialogResult.Cancel,false); d.DefaultIndex=0;
   // In preview capture mode both fields are pre-filled with sample text.
   if(K3Dialog.PreviewCapture){ acc.Text="gm_owner"; pass.Text="password"; }
   // FormClosing fires for every way of closing, so Tag is always set; only the OK path in
   // AskGmUnlock uses it.
   d.FormClosing+=delegate{ d.Tag=new string[]{ acc.Text.Trim(), pass.Text }; };
   d.Shown+=delegate{ acc.Focus(); };
   return d;
  }
  void MaintSay(){ K3Dialog.Say(this,"เซิร์ฟเวอร์ปิดปรับปรุงอยู่ เข้าเกมไม่ได้ในตอนนี้"+((maint!=null&&maint.eta.Length>0)?"\n"+EtaText():"")+"\n\nตัวเปิดเกมจะเปิดปุ่มเริ่มเกมให้เองเมื่อเซิร์ฟพร้อม","เซิร์ฟเวอร์ปิดปรับปรุง",K3Icon.Warn); }
  void StartGame(){
   // The checks run in order: maintenance, game file present, PvP state known, then failed-update
   // confirmation.
   if(MaintBlocked()){ MaintSay(); return; }
   string exe=Path.Combine(Program.Dir,game);
   if(!File.Exists(exe)){ K3Dialog.Say(this,"ไม่พบไฟล์เกม "+game+"\nกด F5 เพื่อตรวจไฟล์ใหม่","3K-Classic",K3Icon.Error); return; }
   // pvpOpen must be exactly true; null, while the state is still unknown, also blocks.
   if(Sel()==2 && pvpOpen!=true){ K3Dialog.Say(this,"ยังตรวจสถานะเซิฟ PVP ไม่เสร็จ กรุณารอสักครู่แล้วลองอีกครั้ง","3KINGDOMES-PVP",K3Icon.Info); return; }
   // After a failed update the player must confirm launching with the current files.
   if(updateFailed && AskOldFiles(this)!=DialogResult.Yes) return;
   // "test" needs both testSrv and the test folder; otherwise Sel()==2 picks "pvp" and anything
   // else "main".
   string serverId = testSrv && GmTestFolder.InTestFolder ? "test" : Sel()==2 ? "pvp" : "main";
   // The hourly token from SecToken goes to the launch; a null process comes back with err set.
   string err; var p=Pvp.StartGame(Program.Dir,exe,serverId,SecToken(),out err);
   if(p==null){ K3Dialog.Say(this,err,serverId=="pvp"?"3KINGDOMES-PVP":"3K-Classic",K3Icon.Error); return; }
   // The voice helper is started only for the main server.
   if(serverId=="main") StartVoice(p);
   Close();
  }
  // the main-server voice helper is started with the game's process id
  void StartVoice(Process gameProcess){
   try{ string v=Path.Combine(Program.Dir,"k3voice.exe");
        if(gameProcess==null||!File.Exists(v)) return;
        // The helper gets the game's process id as "--pid N". Any failure is swallowed, so the
        // launcher still closes.
        var vi=new ProcessStartInfo(v,"--pid "+gameProcess.Id); vi.WorkingDirectory=Program.Dir; vi.UseShellExecute=false; Process.Start(vi); }catch{}
  }

void RenderTick(object sender, EventArgs e){ AnimTick(); Present();}
    void StartRendering(object sender, EventArgs e){
     // A layered window starts fully opaque in lite mode and at 0 otherwise.
     if(layered){ fade=lite?(byte)255:(byte)0; Present(); }
     // The render timer runs only for layered or keyed windows.
     if(layered||keyed){ renderTimer.Start(); }
    }
    void SweepTick(object sender, EventArgs e){
     // The sweep moves 22 px per tick, or 44 in lite mode, and wraps at BAR.Width+160 = 822, so
     // 814 moves on to 14. Only the bar plus 3 px is repainted.
     if(ShowSweep() && Visible && WindowState!=FormWindowState.Minimized){ sweep=(sweep+(lite?44:22))%(BAR.Width+160); Invalidate(Rectangle.Inflate(BAR,3,3)); }
    }
    /// <summary>
    /// No server probe starts while an update is running.
    /// </summary>
    void ServerTick(object sender, EventArgs e){ if(up==null) CheckServer(); }
    void MaintTick(object sender, EventArgs e){ CheckMaint(); CheckPvpSwitch(); }
    void ClearHover(object sender, EventArgs e){ SetHot(null); SetHoverRow(-1); }
    void HandleKey(object o, KeyEventArgs e){
     // The time of the last key press is recorded before any key is handled.
     lastInput=Environment.TickCount;
     if(e.KeyCode==Keys.Escape) Close();
     if(e.KeyCode==Keys.F5 && up==null) Begin(true);
     if(e.KeyCode==Keys.F1){ e.Handled=true; Report.Show(this); }
     if(e.KeyCode==Keys.G && e.Control && e.Shift){
      gmMode=!gmMode;
      Program.SetIni("gm",gmMode?"1":"0");
      // Turning GM mode off while the test server is chosen goes back to the normal server;
      // turning it on probes at once so the chip shows live state. The setting is saved either
      // way.
      if(!gmMode && testSrv) SetTest(false); else { Invalidate(); if(gmMode)CheckServer(); }
     }
     // Marked handled so the key press goes no further.
     if(e.KeyCode==Keys.H && e.Control && e.Shift){ e.Handled=true; e.SuppressKeyPress=true; AskGmUnlock(); }
     // Return plays only when the play button is enabled.
     if(e.KeyCode==Keys.Return && playEnabled) PlayPressed();
    }
    void FormLoaded(object sender, EventArgs e){
     // The shortcut icon refresh runs on its own background STA thread, so the form does not wait
     // for it.
     Thread iconThread = new Thread(RefreshShortcutIcon);
     iconThread.IsBackground = true;
     iconThread.SetApartmentState(ApartmentState.STA);
     iconThread.Start();
     // Pvp.Restore runs before Begin and the first maintenance and PvP checks.
     Pvp.Restore(Program.Dir,0,"launcher start");
     Begin(false);CheckMaint(); CheckPvpSwitch();
    }
  /// <summary>
  /// Hit and repaint regions in form pixels. BUTTONS and CAPTION are derived from their buttons,
  /// padded by 6 px and 2 px.
  /// </summary>
  static readonly Rectangle HOME=new Rectangle(155,581,136,35), REG=new Rectangle(302,581,138,35), MANAGE=new Rectangle(451,581,137,35), PLAY=new Rectangle(640,573,212,56), MINB=new Rectangle(920,8,22,22), CLOSEB=new Rectangle(948,8,22,22), AUTO=new Rectangle(596,455,124,18), PATCH=new Rectangle(728,455,90,18), GMCHIP=new Rectangle(318,455,262,18), TESTBANNER=new Rectangle(378,166,222,18), PLAYR=Rectangle.FromLTRB(606,562,886,651), NEWSR=Rectangle.FromLTRB(151,452,827,532), BUTTONS=Rectangle.FromLTRB(HOME.X-6,HOME.Y-6,MANAGE.Right+6,MANAGE.Bottom+6), CAPTION=Rectangle.FromLTRB(MINB.X-2,MINB.Y-2,CLOSEB.Right+2,CLOSEB.Bottom+2), PVPFACE=Rectangle.FromLTRB(512,197,831,348);
    /// <summary>
    /// Four packed bytes in the field order of the Win32 BLENDFUNCTION structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential,Pack=1)] struct BLEND { public byte op,flags,alpha,format; }
    /// <summary>
    /// Forty bytes in the order of the Win32 BITMAPINFOHEADER.
    /// </summary>
    struct BIH{public int size,width,height;public short planes,bits;public int compression,imageSize,xppm,yppm,used,important;}
    /// <summary>
    /// Two-int layouts matching the Win32 POINT and SIZE structures.
    /// </summary>
    struct PT{public int x,y;public PT(int a,int b){x=a;y=b;}} struct SZ{public int cx,cy;public SZ(int a,int b){cx=a;cy=b;}}
    /// <summary>
    /// Dark brown and gold colours for tool strip menus, overriding the professional renderer's
    /// defaults.
    /// </summary>
    internal class DarkColors: ProfessionalColorTable {
     public override Color ToolStripDropDownBackground{get{return Color.FromArgb(24,18,16);}}
     public override Color MenuBorder{get{return Color.FromArgb(196,150,70);}}
     public override Color MenuItemBorder{get{return Color.FromArgb(214,168,80);}}
     public override Color MenuItemSelected{get{return Color.FromArgb(110,24,16);}} public override Color MenuItemSelectedGradientBegin{get{return Color.FromArgb(110,24,16);}} public override Color MenuItemSelectedGradientEnd{get{return Color.FromArgb(110,24,16);}}
     public override Color ImageMarginGradientBegin{get{return Color.FromArgb(34,24,16);}} public override Color ImageMarginGradientMiddle{get{return Color.FromArgb(34,24,16);}} public override Color ImageMarginGradientEnd{get{return Color.FromArgb(34,24,16);}}
     public override Color CheckBackground{get{return Color.FromArgb(150,110,40);}} public override Color CheckSelectedBackground{get{return Color.FromArgb(190,140,50);}}
     public override Color SeparatorDark{get{return Color.FromArgb(120,90,50);}} public override Color SeparatorLight{get{return Color.FromArgb(40,30,20);}}
    }
 }
 internal static class Theme {
  public static readonly Color Back=Color.FromArgb(22,15,12), Panel=Color.FromArgb(34,22,17), Gold=Color.FromArgb(214,168,80), GoldHi=Color.FromArgb(255,226,150), Cream=Color.FromArgb(246,236,214), Dim=Color.FromArgb(196,186,170);
  public static readonly Color TitleA=Color.FromArgb(128,22,14), TitleB=Color.FromArgb(58,6,4), Red=Color.FromArgb(255,120,95), Warn=Color.FromArgb(255,200,90);
  /// <summary>
  /// k is the corner arc diameter. Four quarter arcs go clockwise from the top-left, and
  /// CloseFigure adds the last edge.
  /// </summary>
  public static GraphicsPath Round(RectangleF r,float k){ var p=new GraphicsPath(); p.AddArc(r.X,r.Y,k,k,180,90); p.AddArc(r.Right-k,r.Y,k,k,270,90); p.AddArc(r.Right-k,r.Bottom-k,k,k,0,90); p.AddArc(r.X,r.Bottom-k,k,k,90,90); p.CloseFigure(); return p; }
  /// <summary>
  /// Shared TextRenderer flags: no &amp; mnemonic handling and no extra padding.
  /// </summary>
  public const TextFormatFlags TF=TextFormatFlags.NoPrefix|TextFormatFlags.NoPadding;
  // Runs a paint step: a font error switches to font-safe mode, and any error is logged with the part's name.
  public static void Guard(string part,Action a){ try{a();}catch(Exception ex){ if(Program.IsFontError(ex))Program.FontSafeMode=true; Program.CrashLog("paint-"+part,ex); } }
 }
}
