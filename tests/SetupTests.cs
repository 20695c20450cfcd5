/*
 * Checks the installer's command-line parsing and file rules in-process, using Unix-style paths
 * under a fresh temporary folder that Dispose deletes. Code asserts that an action throws
 * SetupFailure and returns its code, so each refusal is checked by that code and not only by the
 * throw. UpdateArgs builds a complete, well-formed update command line, and With copies it with
 * one element replaced so that each test breaks a single rule. The location tests pass their own
 * default target and validation callback, and each folder check they make fails before any
 * ownership or ACL call.
 */
using System;
using System.IO;
using Xunit;

// The installer's rules, on this machine's own paths. What needs file ACLs or the user's SID
// does not run under Mono on Linux and is left to ValteniaSetup --self-test on Windows.
public sealed class SetupTests : IDisposable {
  readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
  public void Dispose() { Directory.Delete(temp, true); }

  static string Code(Action action) { return Assert.Throws<SetupFailure>(action).Code; }
  /// <summary>
  /// Twenty-three elements, "--update" and then eleven name-value pairs, each value chosen to match
  /// its pattern in Parse.
  /// </summary>
  string[] UpdateArgs() {
    return new[] {
      "--update", "--installer", Path.Combine(temp, "payload.exe"), "--sha256", new string('a', 64), "--size", "4096",
      "--app-exe", Path.Combine(temp, "Valtenia Desktop.exe"), "--parent-pid", "123", "--handoff-dir", temp,
      "--token", new string('b', 64), "--locale", "ro-RO", "--reduced-motion", "true", "--restart", "false", "--version", "0.13.0" };
  }
  /// <summary>
  /// Clones first so that the shared array is left alone; only the first occurrence of from is
  /// replaced.
  /// </summary>
  static string[] With(string[] args, string from, string to) { args = (string[])args.Clone(); args[Array.IndexOf(args, from)] = to; return args; }

  [Fact]
  public void UpdateArgumentsParseOnlyWhenCompleteAndWellFormed() {
    Assert.False(SetupOptions.Parse(new string[0]).Update);
    Assert.Equal("en-US", SetupOptions.Parse(new string[0]).Locale);
    var options = SetupOptions.Parse(UpdateArgs());
    Assert.True(options.Update && options.ReducedMotion && !options.Restart);
    // Comparing object arrays checks nine fields at once; 4096L and 123 are boxed as long and int
    // to match Size and ParentPid, since a boxed int never equals a boxed long.
    Assert.Equal(new object[] { Path.Combine(temp, "payload.exe"), new string('a', 64), 4096L, Path.Combine(temp, "Valtenia Desktop.exe"), 123, temp, new string('b', 64), "ro-RO", "0.13.0" },
      new object[] { options.Installer, options.Hash, options.Size, options.AppExe, options.ParentPid, options.Handoff, options.Token, options.Locale, options.Version });
    // Twenty-one elements fail the length check before any pair is read.
    var incomplete = new string[21]; Array.Copy(UpdateArgs(), incomplete, 21);
    // The variants fail on trailing text after the version (the anchored pattern), on an unknown
    // name, and on "--reduced-motion" given twice.
    foreach (var args in new[] { incomplete, With(UpdateArgs(), "0.13.0", "0.13.0 --bad"), With(UpdateArgs(), "--restart", "--restarts"), With(UpdateArgs(), "--restart", "--reduced-motion") })
      Assert.Equal("arguments", Code(() => SetupOptions.Parse(args)));
  }

  [Theory]
  [InlineData("/")]
  [InlineData("//server/share/app.exe")]
  [InlineData("/tmp/test/../app.exe")]
  [InlineData("/tmp/app.exe:payload")]
  [InlineData("/tmp/bad\"path")]
  [InlineData("/tmp/bad\npath")]
  [InlineData("relative.exe")]
  public void LocalPathRefusesAllButPlainAbsolutePaths(string path) {
    // Every listed path fails for its own reason: the bare root, a UNC share, a ".." segment, a
    // colon after the root, a quote, a control character, a relative path.
    Assert.Equal("path", Code(() => SetupFiles.LocalPath(path)));
    Assert.Equal("/tmp/test/app.exe", SetupFiles.LocalPath("/tmp/test/app.exe"));
  }

  [Fact]
  public void HandoffReceiptsAndCancelFollowTheValidatedFolder() {
    var options = SetupOptions.Parse(UpdateArgs());
    // HandoffValidated is still false here, so nothing is written.
    SetupFiles.Receipt(options, "ready", "\"pid\":123");
    Assert.False(File.Exists(Path.Combine(temp, "ready.json")));
    options.HandoffValidated = true;
    SetupFiles.Receipt(options, "ready", "\"pid\":123");
    Assert.Equal("{\"schema\":1,\"token\":\"" + new string('b', 64) + "\",\"pid\":123}", File.ReadAllText(Path.Combine(temp, "ready.json")));
    SetupFiles.CheckCancelled(options);
    // Both a well-formed and a malformed cancel.json cancel, since only the file's existence is
    // checked.
    foreach (var cancel in new[] { "{\"schema\":1}", "{bad" }) {
      File.WriteAllText(Path.Combine(temp, "cancel.json"), cancel);
      Assert.Equal("cancelled", Code(() => SetupFiles.CheckCancelled(options)));
    }
  }

  [Fact]
  public void LockAndVerifyHoldsOffWritersAndRefusesWrongHashOrSize() {
    var payload = Path.Combine(temp, "payload.bin");
    File.WriteAllText(payload, "valtenia-setup-self-test");
    // The expected SHA-256 of the 24 bytes written above.
    const string hash = "e8bc4060b6b018bb2d480773ae34014c6cdd389d127050462b3f626309326ffa";
    using (var held = SetupFiles.LockAndVerify(payload, hash, 24)) {
      // The held stream shares read access only, so opening the file for writing throws.
      Assert.Throws<IOException>(() => File.OpenWrite(payload).Dispose());
      // LockAndVerify rewinds to position 0, so the first byte read is the file's first character.
      Assert.Equal('v', (char)held.ReadByte());
    }
    // The right size with a wrong hash, then the right hash with a wrong size: each gives
    // "integrity".
    Assert.Equal("integrity", Code(() => SetupFiles.LockAndVerify(payload, new string('0', 64), 24)));
    Assert.Equal("integrity", Code(() => SetupFiles.LockAndVerify(payload, hash, 25)));
  }

  [Fact]
  public void InstallLocationIsTheDefaultOrAnExistingValidatedFolder() {
    // temp/Programs/Valtenia, which is never created by this test.
    var target = SetupFiles.DefaultInstallDirectory(temp);
    int validated = 0;
    // Counts calls, to show when validateExisting runs.
    Action<string> validate = delegate { validated++; };
    var fresh = SetupFiles.SelectInstallLocationCore(target, "default", target, false, validate);
    Assert.True(fresh.FreshDefault && validated == 0 && !Directory.Exists(target));
    // A marker that points at a missing folder is refused, unlike a missing default.
    Assert.Equal("install-path", Code(() => SetupFiles.SelectInstallLocationCore(target, "marker", target, false, validate)));
    // A "default" source must name the default target, which is checked before existence.
    Assert.Equal("install-path", Code(() => SetupFiles.SelectInstallLocationCore(Path.Combine(temp, "custom"), "default", target, false, validate)));
    var marked = SetupFiles.SelectInstallLocationCore(Path.Combine(temp, "custom"), "marker", target, true, validate);
    Assert.True(!marked.FreshDefault && validated == 1);
    // The trailing separator is dropped by Same, so the two still match.
    Assert.True(fresh.Matches(new SetupInstallLocation(target + "/", "default", true)));
    Assert.False(fresh.Matches(new SetupInstallLocation(target, "marker", true)) || fresh.Matches(new SetupInstallLocation(target, "default", false)) ||
      fresh.Matches(new SetupInstallLocation(Path.Combine(temp, "other"), "default", true)));
    Assert.Equal("install-path", Code(() => SetupFiles.ValidateInstallPath("/")));
    Assert.Equal("install-path", Code(() => SetupFiles.ValidateInstallPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))));
    // The target does not exist, so the directory check fails before reading any owner.
    Assert.Equal("install-path", Code(() => SetupFiles.ValidateInstallDirectory(target)));
  }

  [Fact]
  public void InsideMeansTheFolderOrBelowIt() {
    // A trailing separator and a change of case both still count as inside.
    Assert.True(SetupFiles.Inside(temp, temp + "/") && SetupFiles.Inside(Path.Combine(temp, "a", "b"), temp.ToUpperInvariant()));
    // A separator is appended before the prefix test, so "temp-handoff" is not taken as inside
    // temp.
    Assert.False(SetupFiles.Inside(temp + "-handoff", temp) || SetupFiles.Inside(Path.GetDirectoryName(temp), temp));
  }

  [Theory]
  [InlineData(FileAttributes.Directory | FileAttributes.ReparsePoint, true)]
  [InlineData(FileAttributes.Normal | FileAttributes.ReparsePoint, false)]
  [InlineData(FileAttributes.Normal, true)]
  [InlineData(FileAttributes.Directory, false)]
  public void OnlyOrdinaryFilesAndFoldersPass(FileAttributes attributes, bool directory) {
    Assert.Equal("path", Code(() => SetupFiles.RequireOrdinaryAttributes(attributes, directory)));
    SetupFiles.RequireOrdinaryAttributes(directory ? FileAttributes.Directory : FileAttributes.Normal, directory);
  }

  [Fact]
  public void NoReparseRefusesLinksOnTheWay() {
    Directory.CreateDirectory(Path.Combine(temp, "real"));
    // A symbolic link made with ln; the assertions below rely on it being reported with the
    // ReparsePoint attribute.
    using (var link = System.Diagnostics.Process.Start("ln", "-s real \"" + Path.Combine(temp, "link") + "\"")) link.WaitForExit();
    // The missing parts are skipped and the link is found while walking up.
    Assert.Equal("path", Code(() => SetupFiles.NoReparse(Path.Combine(temp, "link", "missing", "app.exe"))));
    SetupFiles.NoReparse(Path.Combine(temp, "real", "missing", "app.exe"));
  }

  [Fact]
  public void PrepareFreshDefaultRefusesAllButAnEmptyDefaultTarget() {
    Assert.Equal("install-path", Code(() => SetupFiles.PrepareFreshDefault(Path.Combine(temp, "custom"), temp)));
    Assert.False(Directory.Exists(Path.Combine(temp, "custom")) || Directory.Exists(Path.Combine(temp, "Programs")));
    // A file named Programs fails the directory check, and the file is left unchanged.
    File.WriteAllText(Path.Combine(temp, "Programs"), "parent-file");
    Assert.Equal("path", Code(() => SetupFiles.PrepareFreshDefault(SetupFiles.DefaultInstallDirectory(temp), temp)));
    Assert.Equal("parent-file", File.ReadAllText(Path.Combine(temp, "Programs")));
    File.Delete(Path.Combine(temp, "Programs"));
    // Programs is now an ordinary folder and passes, so the refusal comes from the target already
    // existing, and its contents stay.
    var target = Directory.CreateDirectory(SetupFiles.DefaultInstallDirectory(temp)).FullName;
    File.WriteAllText(Path.Combine(target, "keep.txt"), "keep");
    Assert.Equal("install-path", Code(() => SetupFiles.PrepareFreshDefault(target, temp)));
    Assert.Equal("keep", File.ReadAllText(Path.Combine(target, "keep.txt")));
    Directory.Delete(target, true);
    // A file at the target path is refused with "path" before any folder is created.
    File.WriteAllText(target, "leaf-file");
    Assert.Equal("path", Code(() => SetupFiles.PrepareFreshDefault(target, temp)));
    Assert.Equal("leaf-file", File.ReadAllText(target));
  }
}
