using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

/// <summary>
/// A setup failure with the code that SetupWindow.ErrorText and the result receipt report.
/// </summary>
internal sealed class SetupFailure : Exception {
  internal readonly string Code;
  internal SetupFailure(string code) : base("Valtenia setup failed: "+code) { Code=code; }
}

/// <summary>
/// The command line. No arguments is a fresh install; an update is "--update" followed by each of
/// its eleven "--name value" pairs exactly once, in any order.
/// </summary>
internal sealed class SetupOptions {
  internal bool Update, ReducedMotion, Restart, HandoffValidated;
  internal string Installer, Hash, AppExe, Handoff, Token, Version, Locale="en-US";
  internal long Size;
  internal int ParentPid;
  internal static SetupOptions Parse(string[] args) {
    var options=new SetupOptions();
    if (args.Length==0) return options;
    if (args.Length!=23 || args[0]!="--update") throw new SetupFailure("arguments");
    options.Update=true;
    var seen=new HashSet<string>();
    for (int i=1;i<args.Length;i+=2) {
      string name=args[i], value=args[i+1];
      if (!seen.Add(name)) throw new SetupFailure("arguments");
      switch (name) {
        case "--installer": options.Installer=SetupFiles.LocalPath(value); break;
        case "--app-exe": options.AppExe=SetupFiles.LocalPath(value); break;
        case "--handoff-dir": options.Handoff=SetupFiles.LocalPath(value); break;
        // The hash and token are written into JSON receipts unescaped, so only lowercase hex passes.
        case "--sha256": options.Hash=Matching(value,"[0-9a-f]{64}"); break;
        case "--token": options.Token=Matching(value,"[0-9a-f]{64}"); break;
        case "--size": options.Size=long.Parse(Matching(value,"[1-9][0-9]{0,17}"),CultureInfo.InvariantCulture); break;
        case "--parent-pid": options.ParentPid=int.Parse(Matching(value,"[1-9][0-9]{0,8}"),CultureInfo.InvariantCulture); break;
        case "--locale": options.Locale=Matching(value,"en-US|ro-RO"); break;
        case "--reduced-motion": options.ReducedMotion=Matching(value,"true|false")=="true"; break;
        case "--restart": options.Restart=Matching(value,"true|false")=="true"; break;
        case "--version": options.Version=Matching(value,"[0-9]+\\.[0-9]+\\.[0-9]+"); break;
        default: throw new SetupFailure("arguments");
      }
    }
    return options;
  }
  // \A and \z anchor the whole value, so no extra text passes.
  static string Matching(string value,string pattern) {
    if (!Regex.IsMatch(value,"\\A(?:"+pattern+")\\z")) throw new SetupFailure("arguments");
    return value;
  }
}

/// <summary>
/// Where the app is installed, how that was found ("marker" or "default"), and whether it is a
/// default folder that does not exist yet.
/// </summary>
internal sealed class SetupInstallLocation {
  internal readonly string Directory; readonly string source; internal readonly bool FreshDefault;
  internal SetupInstallLocation(string directory,string source,bool freshDefault) { Directory=directory; this.source=source; FreshDefault=freshDefault; }
  internal bool Matches(SetupInstallLocation other) { return SetupFiles.Same(Directory,other.Directory) && source==other.source && FreshDefault==other.FreshDefault; }
}

/// <summary>
/// The file-system rules of an install: paths, the install folder and its owner, private work
/// folders, the handoff receipts and the installer's integrity.
/// </summary>
internal static class SetupFiles {
  static string LocalAppData() { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
  /// <summary>
  /// Compares every character whatever the first difference, so the time taken tells nothing of
  /// where two hashes differ.
  /// </summary>
  internal static bool FixedEquals(string a,string b) {
    if (a.Length!=b.Length) return false;
    int difference=0;
    for (int i=0;i<a.Length;i++) difference|=a[i]^b[i];
    return difference==0;
  }
  internal static string LocalPath(string path) {
    // Two leading separators are a UNC share, and the only colon allowed is the drive's.
    if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path) || path.StartsWith("\\\\") || path.StartsWith("//")) throw new SetupFailure("path");
    foreach (char c in path) if (c=='"' || char.IsControl(c)) throw new SetupFailure("path");
    foreach (var segment in path.Split('\\','/')) if (segment=="..") throw new SetupFailure("path");
    string root=Path.GetPathRoot(path);
    if (root.Length>=path.Length || path.IndexOf(':',root.Length)>=0) throw new SetupFailure("path");
    // A drive-relative path ("C:name" or "\name") has another root than its full path.
    string full=Path.GetFullPath(path);
    if (!string.Equals(Path.GetPathRoot(full),root,StringComparison.OrdinalIgnoreCase)) throw new SetupFailure("path");
    return full;
  }
  internal static string NsisArguments(string dir) { return "/S --updated /D="+dir; }
  static string Full(string path) { string full=Path.GetFullPath(path); return full.Length>Path.GetPathRoot(full).Length?full.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar):full; }
  internal static bool Same(string a,string b) { return string.Equals(Full(a),Full(b),StringComparison.OrdinalIgnoreCase); }
  internal static bool Inside(string path,string dir) {
    string full=Full(path), parent=Full(dir);
    if (string.Equals(full,parent,StringComparison.OrdinalIgnoreCase)) return true;
    if (parent[parent.Length-1]!=Path.DirectorySeparatorChar) parent+=Path.DirectorySeparatorChar;
    return full.StartsWith(parent,StringComparison.OrdinalIgnoreCase);
  }
  /// <summary>
  /// Refuses a path that is, or lies below, a reparse point (a link or junction). Parts of the path
  /// that do not exist yet pass.
  /// </summary>
  internal static void NoReparse(string path) {
    for (string item=Path.GetFullPath(path);item!=null;item=Path.GetDirectoryName(item))
      if ((File.Exists(item) || Directory.Exists(item)) && (File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0) throw new SetupFailure("path");
  }
  internal static void RequireOrdinaryAttributes(FileAttributes attributes,bool directory) {
    if ((attributes&FileAttributes.ReparsePoint)!=0 || ((attributes&FileAttributes.Directory)!=0)!=directory) throw new SetupFailure("path");
  }
  internal static void ValidateInstallPath(string dir) {
    // GetFolderPath gives an empty string where there is no Windows folder.
    string full=Path.GetFullPath(dir), windows=Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    if (Same(full,Path.GetPathRoot(full)) || Same(full,LocalAppData()) || (windows.Length!=0 && Same(full,windows))) throw new SetupFailure("install-path");
  }
  internal static void RequireInstallOwner(SecurityIdentifier owner,SecurityIdentifier user) {
    if (owner==null || !owner.Equals(user)) throw new SetupFailure("install-owner");
  }
  static SecurityIdentifier Owner(string dir) { return (SecurityIdentifier)Directory.GetAccessControl(dir).GetOwner(typeof(SecurityIdentifier)); }
  internal static void ValidateInstallDirectory(string dir) {
    if (!Directory.Exists(dir)) throw new SetupFailure("install-path");
    NoReparse(dir);
    ValidateInstallPath(dir);
    RequireInstallOwner(Owner(dir),WindowsIdentity.GetCurrent().User);
  }
  internal static string DefaultInstallDirectory(string localAppData) { return Path.Combine(localAppData,"Programs","Valtenia"); }
  /// <summary>
  /// A default folder that does not exist yet is a fresh install: nothing is created and nothing
  /// is validated here. Any folder that exists is handed to validateExisting.
  /// </summary>
  internal static SetupInstallLocation SelectInstallLocationCore(string path,string source,string defaultTarget,bool exists,Action<string> validateExisting) {
    if (source=="default" && !Same(path,defaultTarget)) throw new SetupFailure("install-path");
    if (!exists) { if (source=="default") return new SetupInstallLocation(path,source,true); throw new SetupFailure("install-path"); }
    validateExisting(path);
    return new SetupInstallLocation(path,source,false);
  }
  // The installer records its folder under HKCU\Software\Valtenia, value InstallLocation.
  static string RegisteredInstall() {
    using (var key=Registry.CurrentUser.OpenSubKey(@"Software\Valtenia",false)) {
      var value=key==null?null:key.GetValue("InstallLocation") as string;
      return value==null?null:LocalPath(value);
    }
  }
  internal static SetupInstallLocation ExistingInstall() {
    string defaultTarget=DefaultInstallDirectory(LocalAppData()), marker=RegisteredInstall(), path=marker??defaultTarget;
    return SelectInstallLocationCore(path,marker!=null?"marker":"default",defaultTarget,File.Exists(path) || Directory.Exists(path),ValidateInstallDirectory);
  }
  internal static void RequireRegisteredInstall(string dir) {
    string marker=RegisteredInstall();
    if (marker==null || !Same(marker,dir)) throw new SetupFailure("install-path");
  }
  /// <summary>
  /// Creates a folder owned by the current user whose protected rules give full control to that
  /// user and SYSTEM alone. Anything already at the path is refused and left as it is.
  /// </summary>
  internal static void CreateUserDirectoryExclusive(string path) {
    if (File.Exists(path) || Directory.Exists(path)) throw new SetupFailure("install-path");
    var user=WindowsIdentity.GetCurrent().User;
    var security=new DirectorySecurity();
    security.SetOwner(user);
    security.SetAccessRuleProtection(true,false);
    foreach (var sid in new[] { user,new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null) })
      security.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
    Directory.CreateDirectory(path,security);
  }
  /// <summary>
  /// Creates the default target, and its Programs folder when that is missing. An existing
  /// Programs folder keeps its rules; the target never inherits them.
  /// </summary>
  internal static void PrepareFreshDefault(string target,string localAppData) {
    if (!Same(target,DefaultInstallDirectory(localAppData))) throw new SetupFailure("install-path");
    string programs=Path.GetDirectoryName(Full(target));
    if (File.Exists(programs) || Directory.Exists(programs)) RequireOrdinaryAttributes(File.GetAttributes(programs),true);
    else CreateUserDirectoryExclusive(programs);
    if (File.Exists(target)) throw new SetupFailure("path");
    CreateUserDirectoryExclusive(target);
  }
  /// <summary>
  /// Called after the app has closed: the location is looked up again and must not have changed.
  /// </summary>
  internal static void PrepareInstallDirectory(SetupInstallLocation existing) {
    if (!ExistingInstall().Matches(existing)) throw new SetupFailure("install-path");
    if (existing.FreshDefault) PrepareFreshDefault(existing.Directory,LocalAppData());
    else ValidateInstallDirectory(existing.Directory);
  }
  internal static void PrivateDirectory(string path,bool create) {
    if (create) CreateUserDirectoryExclusive(path);
    if (!Directory.Exists(path)) throw new SetupFailure("path");
    NoReparse(path);
    if (!WindowsIdentity.GetCurrent().User.Equals(Owner(path))) throw new SetupFailure("path");
  }
  internal static string NewWorkDirectory() {
    var root=Path.Combine(LocalAppData(),"Valtenia");
    NoReparse(root);
    Directory.CreateDirectory(root);
    var work=Path.Combine(root,Guid.NewGuid().ToString("N"));
    PrivateDirectory(work,true);
    return work;
  }
  /// <summary>
  /// Writes handoff\name.json for the desktop app, only once the handoff folder is validated.
  /// </summary>
  internal static void Receipt(SetupOptions options,string name,string fragment) {
    if (!options.HandoffValidated) return;
    File.WriteAllText(Path.Combine(options.Handoff,name+".json"),"{\"schema\":1,\"token\":\""+options.Token+"\","+fragment+"}",new UTF8Encoding(false));
  }
  // The desktop app asks to cancel by writing cancel.json; its content is not read.
  internal static void CheckCancelled(SetupOptions options) {
    if (options.HandoffValidated && File.Exists(Path.Combine(options.Handoff,"cancel.json"))) throw new SetupFailure("cancelled");
  }
  /// <summary>
  /// Opens the file so that others may only read it, then checks its size and SHA-256. The open
  /// stream is returned so the verified bytes cannot change while it is held.
  /// </summary>
  internal static FileStream LockAndVerify(string path,string sha256,long size) {
    var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
    try {
      if (stream.Length!=size) throw new SetupFailure("integrity");
      using (var sha=SHA256.Create()) {
        var hash=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();
        if (!FixedEquals(hash,sha256)) throw new SetupFailure("integrity");
      }
      stream.Position=0;
      return stream;
    } catch { stream.Dispose(); throw; }
  }
  static bool Running(string appExe) {
    foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(appExe))) using (process) {
      // A process whose file cannot be read (another account's, or one that has just exited) is
      // not this install's app.
      try { if (Same(process.MainModule.FileName,appExe)) return true; } catch {}
    }
    return false;
  }
  /// <summary>
  /// Waits up to two minutes for the parent, when given, to exit and for no process to run
  /// appExe, checking for a cancel every quarter second.
  /// </summary>
  internal static void WaitForExit(string appExe,Process parent,Action<string,int?> progress,Action checkCancelled) {
    progress("closing",null);
    var clock=Stopwatch.StartNew();
    while ((parent!=null && !parent.HasExited) || Running(appExe)) {
      checkCancelled();
      if (clock.Elapsed>TimeSpan.FromMinutes(2)) throw new SetupFailure("app-running");
      Thread.Sleep(250);
    }
  }
  internal static void VerifyInstalledVersion(string appExe,string version) {
    if (FileVersionInfo.GetVersionInfo(appExe).ProductVersion!=version) throw new SetupFailure("version");
  }
  internal static void Launch(string appExe) {
    try { using (Process.Start(new ProcessStartInfo { FileName=appExe, WorkingDirectory=Path.GetDirectoryName(appExe), UseShellExecute=false })) {} }
    catch { throw new SetupFailure("launch"); }
  }
}
