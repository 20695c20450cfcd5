/*
 * A Windows Forms setup window that runs one install of Valtenia Desktop on a worker thread and
 * shows its progress. A fresh install copies an embedded payload into a new work folder, while an
 * update takes an installer, a handoff folder and a parent process from the running app and checks
 * each one. Both paths then verify the installer, wait for the app to exit, run the installer
 * silently, check the installed version and write receipts. The window and SetupRun share one
 * SetupOptions object. Progress comes back through Report, and SetupRun.AppExe, set during Run, is
 * read afterwards when the user asks to open the app.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Runs on the calling thread and reports failures as exceptions. The progress callback gets a
/// stage code and a percent, where null means no percentage is known.
/// </summary>
internal sealed class SetupRun {
  internal readonly SetupOptions Options;
  internal string AppExe;
  /// <summary>
  /// Path of the payload copied out of the embedded resource. It stays null on updates, so the
  /// cleanup in Run deletes only a file this run wrote.
  /// </summary>
  string extracted;
  internal SetupRun(SetupOptions options) { Options = options; }
  /// <summary>
  /// The finally block tries to delete the extracted payload and then the work folder, ignoring
  /// errors. With recursive set to false, the folder is removed only if it is already empty.
  /// </summary>
  internal void Run(Action<string,int?> progress) {
    string work = null;
    try {
      var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
      // An account in the Administrators role fails with "elevated" before anything is touched,
      // and the window explains this code to the user.
      if (principal.IsInRole(WindowsBuiltInRole.Administrator)) throw new SetupFailure("elevated");
      SetupInstallLocation existing = null;
      Process parent = null;
      string dir = null;
      if (Options.Update) {
        dir = Path.GetDirectoryName(Options.AppExe);
        SetupFiles.ValidateInstallDirectory(dir);
        SetupFiles.RequireRegisteredInstall(dir);
        AppExe = Options.AppExe;
        // The update target must be named exactly "Valtenia Desktop.exe", compared without case,
        // and must exist.
        if (!string.Equals(Path.GetFileName(AppExe), "Valtenia Desktop.exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(AppExe)) throw new SetupFailure("install-path");
        // Fails with "handoff" if SetupFiles.Inside matches the handoff, the installer or this
        // executable against the install directory.
        if (SetupFiles.Inside(Options.Handoff, dir) || SetupFiles.Inside(Options.Installer, dir) || SetupFiles.Inside(Assembly.GetExecutingAssembly().Location, dir)) throw new SetupFailure("handoff");
        // The handoff name must be "install-" plus 6 to 64 letters, digits, '_' or '-', so
        // "install-a1B2c3" passes and "install-abc" fails. Its parent folder must be named exactly
        // "update-handoffs", and Same must hold between this executable's folder and the handoff.
        if (!Regex.IsMatch(Path.GetFileName(Options.Handoff), "\\Ainstall-[A-Za-z0-9_-]{6,64}\\z") || !string.Equals(Path.GetFileName(Path.GetDirectoryName(Options.Handoff)), "update-handoffs", StringComparison.Ordinal) || !SetupFiles.Same(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), Options.Handoff)) throw new SetupFailure("handoff");
        SetupFiles.PrivateDirectory(Options.Handoff, false);
        // Set only after the name checks and PrivateDirectory have returned, so any failure from
        // here on runs with it true.
        Options.HandoffValidated = true;
        // A handoff that already holds either receipt file cannot start another run.
        if (File.Exists(Path.Combine(Options.Handoff, "ready.json")) || File.Exists(Path.Combine(Options.Handoff, "result.json"))) throw new SetupFailure("handoff");
        try {
          // The parent must be a live process whose main module matches AppExe. Any exception
          // here, including one from reading MainModule, becomes "parent" after the handle is
          // disposed.
          parent = Process.GetProcessById(Options.ParentPid);
          if (parent.HasExited || !SetupFiles.Same(parent.MainModule.FileName, AppExe)) throw new SetupFailure("parent");
        } catch { if (parent != null) parent.Dispose(); throw new SetupFailure("parent"); }
      }
      string installer;
      string expected; long expectedSize;
      if (Options.Update) { installer=Options.Installer; expected=Options.Hash; expectedSize=Options.Size; }
      else {
        // On a fresh install the target folder comes from ExistingInstall, and the payload goes
        // into a newly created work directory.
        existing = SetupFiles.ExistingInstall();
        dir = existing.Directory;
        AppExe = Path.Combine(dir, "Valtenia Desktop.exe");
        work = SetupFiles.NewWorkDirectory();
        installer = Path.Combine(work, "Valtenia-Payload.exe");
        extracted = installer;
        expected = SetupBuild.PayloadHash; expectedSize = SetupBuild.PayloadSize;
        progress("extracting",0);
        // A missing resource or a length different from the build's size fails with "integrity"
        // before any bytes are written.
        using (var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("Valtenia.Payload")) {
          if (payload==null || payload.Length!=expectedSize) throw new SetupFailure("integrity");
          // CreateNew throws if the file already exists instead of overwriting it.
          using (var output = new FileStream(installer, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
            var buffer=new byte[131072]; long copied=0; int last=-1; int count;
            // Percent is computed in long arithmetic and is reported only when the whole number
            // changes. For example, with a size of 1,000,000, the first 131,072-byte chunk gives
            // 13107200/1000000 = 13.
            while ((count=payload.Read(buffer,0,buffer.Length))>0) { output.Write(buffer,0,count); copied+=count; int pct=(int)(copied*100/expectedSize); if (pct!=last) { last=pct; progress("extracting",pct); } }
            // Flush(true) also flushes the operating system's buffers before the file is verified.
            output.Flush(true);
          }
        }
      }
      // A null parent on fresh installs is allowed by using. On updates the handle is released
      // once the installer finishes or something fails.
      using (parent) {
        progress("verifying", null);
        // The object from LockAndVerify stays undisposed until the installer process has exited.
        using (var locked = SetupFiles.LockAndVerify(installer, expected, expectedSize)) {
          SetupFiles.CheckCancelled(Options);
          // The ready receipt is written only after verification and before waiting. It carries
          // this process's id, such as "pid":4120.
          if (Options.Update) SetupFiles.Receipt(Options, "ready", "\"pid\":" + Process.GetCurrentProcess().Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
          // The parent is null on fresh installs. The callback lets cancellation be checked during
          // the wait.
          SetupFiles.WaitForExit(AppExe, parent, progress, () => SetupFiles.CheckCancelled(Options));
          // A fresh install prepares the existing location, while an update validates the
          // directory again right before the installer runs.
          if (existing != null) SetupFiles.PrepareInstallDirectory(existing); else SetupFiles.ValidateInstallDirectory(dir);
          progress("installing", null);
          // The installer runs without a shell or window, from its own folder, with arguments
          // built from the target directory.
          var psi=new ProcessStartInfo { FileName=installer, Arguments=SetupFiles.NsisArguments(dir), WorkingDirectory=Path.GetDirectoryName(installer), UseShellExecute=false, CreateNoWindow=true };
          SetupFiles.CheckCancelled(Options);
          // There is no timeout. A nonzero exit becomes "installer-N", so exit code 12 gives
          // "installer-12", which the window maps to the close-the-app message.
          using (var child=Process.Start(psi)){ if (child==null) throw new SetupFailure("start"); child.WaitForExit(); if (child.ExitCode!=0) throw new SetupFailure("installer-"+child.ExitCode.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        }
      }
      SetupFiles.NoReparse(AppExe);
      if (!File.Exists(AppExe)) throw new SetupFailure("missing-app");
      // A fresh install always expects SetupBuild.Version, the version shown on the welcome
      // screen. An update expects the version it was given.
      SetupFiles.VerifyInstalledVersion(AppExe, Options.Update?Options.Version:SetupBuild.Version);
      // Only an update asked to restart launches the app here; a fresh install leaves that to the
      // window's Open button.
      if (Options.Update && Options.Restart) { progress("launching",null); SetupFiles.Launch(AppExe); }
      // The success receipt is written only after the version check and any launch have passed.
      SetupFiles.Receipt(Options, "result", "\"status\":\"installed\",\"code\":\"ok\"");
    } finally {
      if (extracted!=null) { try { File.Delete(extracted); } catch {} }
      if (work!=null) { try { Directory.Delete(work,false); } catch {} }
    }
  }
}

internal static class SetupAccessibility {
  // 0x1042 is SPI_GETCLIENTAREAANIMATION; menu animation is a second signal.
  [DllImport("user32.dll", SetLastError=true)] static extern bool SystemParametersInfo(uint action,uint parameter,out bool value,uint flags);
  /// <summary>
  /// True when the client-area animation query succeeds and reports animation off, or when menu
  /// animation is disabled. If the query fails, only the menu setting decides.
  /// </summary>
  internal static bool ReducedMotion() {
    bool clientAnimation;
    return (SystemParametersInfo(0x1042,0,out clientAnimation,0) && !clientAnimation) || !SystemInformation.IsMenuAnimationEnabled;
  }
}

/// <summary>
/// Draws the logo centred inside a ring, plus an 82-degree arc while Running.
/// </summary>
internal sealed class BrandCanvas : Control {
  readonly Image logo;
  internal bool Running;
  internal bool Reduced;
  internal int Frame;
  internal BrandCanvas() {
    DoubleBuffered=true;
    BackColor=SystemInformation.HighContrast?SystemColors.Window:Color.FromArgb(21,29,32);
    // The image is copied into a new Bitmap so the resource stream can be closed. If the resource
    // is missing, logo stays null and only the ring is drawn.
    using (var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Valtenia.Logo")) if (stream!=null) using (var image=Image.FromStream(stream)) logo=new Bitmap(image);
    AccessibleRole=AccessibleRole.Graphic; AccessibleName="Valtenia";
  }
  protected override void OnPaint(PaintEventArgs e) {
    base.OnPaint(e); var g=e.Graphics; g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
    // The logo is at most 96 pixels and shrinks with height: a canvas 100 high gives size 80, and
    // the ring sits 12 pixels outside it.
    int size=Math.Min(96,Height-20); int x=(Width-size)/2; int y=(Height-size)/2;
    using (var ring=new Pen(Color.FromArgb(38,66,65),2F)) g.DrawEllipse(ring,x-12,y-12,size+24,size+24);
    // The arc start advances 5 degrees per Frame and wraps at 360, so Frame 80 starts at 40. With
    // reduced motion it stays fixed at the top, at -90.
    if (Running) using (var pen=new Pen(Color.FromArgb(94,224,179),3F)) g.DrawArc(pen,x-12,y-12,size+24,size+24,Reduced?-90:(Frame*5)%360,82);
    if (logo!=null) g.DrawImage(logo,x,y,size,size);
  }
  protected override void Dispose(bool disposing) { if (disposing && logo!=null) logo.Dispose(); base.Dispose(disposing); }
}

/// <summary>
/// Shows one of four states, chosen from the busy, failed and completed flags. ResultCode is 1
/// after a failure and 0 otherwise.
/// </summary>
internal sealed class SetupWindow : Form {
  readonly SetupOptions options; readonly SetupRun run;
  readonly BrandCanvas brand; readonly Label heading; readonly Label detail; readonly Label step; readonly Label footer; readonly Label location;
  readonly Button action; readonly ComboBox languages; readonly ProgressBar progress; readonly System.Windows.Forms.Timer animation;
  /// <summary>
  /// currentStage holds the progress stage while busy, the failure code after a failure, and "done"
  /// after success.
  /// </summary>
  bool busy; bool completed; bool failed; int exitCode; string currentStage="welcome";
  internal int ResultCode { get { return exitCode; } }
  internal SetupWindow(SetupOptions value) {
    options=value; run=new SetupRun(options);
    Text="Valtenia"; StartPosition=FormStartPosition.CenterScreen; ClientSize=new Size(600,510); MinimumSize=new Size(560,540); AutoScroll=true;
    FormBorderStyle=FormBorderStyle.FixedSingle; MaximizeBox=false;
    BackColor=SystemInformation.HighContrast?SystemColors.Window:Color.FromArgb(21,29,32);
    ForeColor=SystemInformation.HighContrast?SystemColors.WindowText:Color.FromArgb(237,245,242);
    try { Icon=Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch {}
    Font=new Font("Segoe UI",10F);
    // Sizes are designed for 96 DPI and scaled to the screen's DPI.
    AutoScaleDimensions=new SizeF(96F,96F); AutoScaleMode=AutoScaleMode.Dpi;
    var layout=new TableLayoutPanel { Dock=DockStyle.Top, AutoSize=true, Padding=new Padding(34,20,34,26), ColumnCount=1, RowCount=10, BackColor=BackColor };
    layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
    // Row order is language, brand, heading, detail, location, step, progress, footer, button, and
    // a final zero-height row.
    int[] rows={28,110,38,42,28,24,10,32,48,0};
    foreach (var rowHeight in rows) layout.RowStyles.Add(new RowStyle(SizeType.Absolute,rowHeight));
    languages=new ComboBox { DropDownStyle=ComboBoxStyle.DropDownList, Width=122, Dock=DockStyle.Right, FlatStyle=FlatStyle.Flat, AccessibleName="Language / Limbă" };
    // The language starts as Romanian only for Locale "ro-RO" and cannot be changed during
    // updates.
    languages.Items.AddRange(new object[] { "English","Română" }); languages.SelectedIndex=options.Locale=="ro-RO"?1:0; languages.Enabled=!options.Update;
    // The choice is written back into the shared options, so later texts use it too.
    languages.SelectedIndexChanged+=(s,e)=> { options.Locale=languages.SelectedIndex==1?"ro-RO":"en-US"; RefreshWords(); };
    layout.Controls.Add(languages,0,0);
    brand=new BrandCanvas { Dock=DockStyle.Fill, Reduced=options.ReducedMotion || SetupAccessibility.ReducedMotion() };
    layout.Controls.Add(brand,0,1);
    heading=LabelAt(layout,2,22,FontStyle.Bold); detail=LabelAt(layout,3,10,FontStyle.Regular);
    location=LabelAt(layout,4,8,FontStyle.Regular);
    location.ForeColor=SystemInformation.HighContrast?SystemColors.WindowText:Color.FromArgb(146,165,162);
    location.AutoEllipsis=true;
    step=LabelAt(layout,5,10,FontStyle.Regular); step.AccessibleRole=AccessibleRole.StatusBar;
    progress=new ProgressBar { Dock=DockStyle.Fill, Height=6, Minimum=0, Maximum=100, Style=ProgressBarStyle.Continuous, Visible=false, AccessibleName="Installation progress" };
    layout.Controls.Add(progress,0,6);
    footer=LabelAt(layout,7,9,FontStyle.Regular); footer.ForeColor=SystemInformation.HighContrast?SystemColors.WindowText:Color.FromArgb(146,165,162);
    action=new Button { Dock=DockStyle.Fill, FlatStyle=FlatStyle.Flat, BackColor=SystemInformation.HighContrast?SystemColors.Highlight:Color.FromArgb(94,224,179), ForeColor=SystemInformation.HighContrast?SystemColors.HighlightText:Color.FromArgb(14,43,35), Font=new Font("Segoe UI",11F,FontStyle.Bold), Cursor=Cursors.Hand, TabIndex=0 };
    action.FlatAppearance.BorderSize=0; action.Click+=ActionClicked; layout.Controls.Add(action,0,8);
    AcceptButton=action;
    Controls.Add(layout);
    // A 40 ms tick gives 25 frames a second; at 5 degrees a frame the arc turns once every 2.88
    // seconds.
    animation=new System.Windows.Forms.Timer { Interval=40 }; animation.Tick+=(s,e)=> { brand.Frame++; brand.Invalidate(); };
    // If the install location cannot be found, the location line is left empty instead of failing
    // the window.
    try { location.Text=options.Update?Path.GetDirectoryName(options.AppExe):SetupFiles.ExistingInstall().Directory; }
    catch { location.Text=""; }
    RefreshWords();
    // On show, the minimum size and size are clamped to the screen's working area. An update then
    // starts without a click.
    Shown+=(s,e)=>
    {
      Rectangle visible=Screen.FromControl(this).WorkingArea;
      MinimumSize=new Size(Math.Min(MinimumSize.Width,visible.Width),Math.Min(MinimumSize.Height,visible.Height));
      Size=new Size(Math.Min(Width,visible.Width),Math.Min(Height,visible.Height));
      if(options.Update)BeginInstall();
    };
    FormClosing+=(sender,e)=>
    {
      // The window cannot be closed while an install is running.
      if (busy) e.Cancel=true;
    };
  }
  Label LabelAt(TableLayoutPanel layout,int row,int size,FontStyle style) {
    var label=new Label { Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleCenter, Font=new Font("Segoe UI",size,style), AutoSize=false, ForeColor=ForeColor };
    layout.Controls.Add(label,0,row); return label;
  }
  /// <summary>
  /// Romanian is used only when Locale is exactly "ro-RO".
  /// </summary>
  string W(string english,string romanian) { return options.Locale=="ro-RO"?romanian:english; }
  /// <summary>
  /// Busy takes priority over failed, and failed over completed. This is called after every state
  /// change and every language change.
  /// </summary>
  void RefreshWords() {
    progress.AccessibleName=W("Installation progress","Progresul instalării");
    if (busy) {
      heading.Text=options.Update?W("Updating Valtenia","Se actualizează Valtenia"):W("Making room for your people","Pregătim locul pentru prieteni");
      detail.Text=W("Keep this window open. We'll let you know when it's ready.","Lasă această fereastră deschisă. Te anunțăm când este gata.");
      action.Text=W("Working…","Se lucrează…");
    } else if (failed) {
      heading.Text=W("Let's try that again","Hai să încercăm din nou");
      detail.Text=ErrorText(currentStage); action.Text=W("Close","Închide");
    } else if (completed) {
      heading.Text=W("You're up to date","Ai cea mai nouă versiune"); detail.Text=W("Valtenia is ready for your next conversation.","Valtenia este pregătit pentru următoarea conversație."); action.Text=options.Update?W("Done","Gata"):W("Open Valtenia","Deschide Valtenia");
    } else {
      heading.Text=W("Your people. One place.","Prietenii tăi. Într-un singur loc.");
      detail.Text=W("Welcome to Valtenia. Get set up in a moment.","Bun venit în Valtenia. Configurarea durează doar puțin."); action.Text=W("Install Valtenia","Instalează Valtenia");
    }
    footer.Text=W("Your conversations, settings and sign-in stay with you.","Conversațiile, setările și autentificarea se păstrează.");
    // The step line shows the stage while busy, the raw code after a failure, a success line when
    // completed, and otherwise the build version.
    step.Text=busy?StageText(currentStage):(failed?W("Error code: ","Cod eroare: ")+currentStage:(completed?W("Installed successfully","Instalare finalizată"):"Valtenia "+SetupBuild.Version));
  }
  string StageText(string code) {
    // Unknown stage codes fall back to a generic "getting ready" text.
    switch(code){case "extracting":return W("Preparing the installer…","Se pregătește programul de instalare…");case "verifying":return W("Checking the downloaded files…","Se verifică fișierele descărcate…");case "closing":return W("Waiting for Valtenia to close…","Se așteaptă închiderea Valtenia…");case "installing":return W("Installing the update…","Se instalează actualizarea…");case "launching":return W("Opening Valtenia…","Se deschide Valtenia…");default:return W("Getting things ready…","Se pregătește totul…");}
  }
  string ErrorText(string code) {
    if(code=="cancelled")return W("The update was cancelled. Valtenia can stay open; you can update later.","Actualizarea a fost anulată. Valtenia poate rămâne deschis; poți actualiza mai târziu.");
    if(code=="integrity")return W("The installer could not be verified. Download Valtenia again from its official release page.","Programul de instalare nu a putut fi verificat. Descarcă din nou Valtenia de pe pagina oficială.");
    // Installer exit code 12 is explained the same way as "app-running".
    if(code=="app-running" || code=="installer-12")return W("Close Valtenia completely, including its tray icon, then try the update again.","Închide complet Valtenia, inclusiv din zona de notificări, apoi încearcă din nou.");
    if(code=="elevated")return W("Open this installer from File Explorer, outside an administrator terminal. Valtenia installs for your account.","Deschide instalarea din Explorer, în afara unui terminal de administrator. Valtenia se instalează pentru contul tău.");
    if(code=="install-owner" || code=="install-path" || code=="path")return W("This installation location cannot be updated for your Windows account. Check the installation folder and its permissions.","Acest loc de instalare nu poate fi actualizat pentru contul tău Windows. Verifică folderul și permisiunile sale.");
    if(code=="launch")return W("Valtenia was installed, but could not be opened. You can open it from the Start menu.","Valtenia a fost instalat, dar nu a putut fi deschis. Îl poți deschide din meniul Start.");
    // Any other code gets generic text, though the step line still shows the code itself.
    return W("Setup could not finish. Close this window and try again. Your account data has not been removed.","Instalarea nu s-a putut finaliza. Închide fereastra și încearcă din nou. Datele contului nu au fost șterse.");
  }
  /// <summary>
  /// Called from the worker thread. BeginInvoke moves the update onto the UI thread, and calls
  /// after disposal are dropped. A null percent shows a marquee, or an empty continuous bar under
  /// reduced motion.
  /// </summary>
  void Report(string stage,int? percent) {
    if(IsDisposed)return;
    BeginInvoke(new Action(()=>{
      currentStage=stage; step.Text=StageText(stage); progress.Visible=true;
      if(percent.HasValue){ progress.Style=ProgressBarStyle.Continuous; progress.Value=Math.Max(0,Math.Min(100,percent.Value)); }
      else { progress.Style=brand.Reduced?ProgressBarStyle.Continuous:ProgressBarStyle.Marquee; progress.MarqueeAnimationSpeed=brand.Reduced?0:32; progress.Value=0; }
    }));
  }
  /// <summary>
  /// After a failure, or after a completed update, the button closes the window. After a completed
  /// fresh install it opens the app.
  /// </summary>
  void ActionClicked(object sender,EventArgs e) {
    if (busy) return;
    if (failed || (completed && options.Update)) { Close(); return; }
    // If opening fails, the window switches to the failed state with the "launch" code and exit
    // code 1.
    if (completed) { try { SetupFiles.Launch(run.AppExe); Close(); } catch { failed=true; currentStage="launch"; exitCode=1; RefreshWords(); } return; }
    BeginInstall();
  }
  /// <summary>
  /// The worker is a background thread, so it does not keep the process alive once the window has
  /// gone.
  /// </summary>
  void BeginInstall() {
    if (busy) return;
    busy=true; action.Enabled=false; languages.Enabled=false; brand.Running=true; if(!brand.Reduced)animation.Start(); brand.Invalidate(); RefreshWords();
    new Thread(() => {
      string code=null;
      // The first matching catch wins, so a SetupFailure keeps its own code. Other I/O errors
      // become "disk", access errors "permissions", and anything else "setup".
      try { run.Run(Report); }
      catch (SetupFailure f) { code=f.Code; }
      catch (IOException) { code="disk"; }
      catch (UnauthorizedAccessException) { code="permissions"; }
      catch { code="setup"; }
      // The failure receipt is best effort, and an error while writing it is ignored.
      if (code!=null) { try { SetupFiles.Receipt(options, "result", "\"status\":\"failed\",\"code\":\""+code+"\""); } catch {} }
      // The final state is applied on the UI thread, after Run has returned or thrown.
      BeginInvoke(new Action(() => {
        busy=false; completed=(code==null); failed=(code!=null); currentStage=code??"done"; exitCode=failed?1:0;
        brand.Running=false; animation.Stop(); brand.Invalidate(); progress.Visible=false; action.Enabled=true; RefreshWords(); action.Focus();
        // A successful update that was asked to restart closes the window without waiting for the
        // user.
        if (completed && options.Update && options.Restart) Close();
      }));
    }) { IsBackground=true }.Start();
  }
  /// <summary>
  /// Also disposes the animation timer, which was never added to Controls.
  /// </summary>
  protected override void Dispose(bool disposing){ if(disposing && animation!=null) animation.Dispose(); base.Dispose(disposing); }
}
