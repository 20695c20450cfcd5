/*
 * Runs sydenor.exe under mono as a child process and talks to it one line at a time over
 * redirected stdin and stdout. Each test gets its own temporary folder, removed in Dispose. The
 * environment variables set in Start point the preloaded library, the registry and the key state
 * at files in that folder. A test fills those files first, or rewrites the keys file while the
 * helper runs, then reads the helper's answers through Next.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

// sydenor.exe runs as the desktop app runs it, a child process, with the stand-ins of stubs/.
public sealed class HelperTests : IDisposable {
  const string Digest = "ca5b041d6ce4bbf10830b53f46a14a04bad14d9c1cc7fc26fb1b06158194dc41";
  static readonly string Folder = Path.GetDirectoryName(typeof(HelperTests).Assembly.Location);
  readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
  public void Dispose() { Directory.Delete(temp, true); }

  /// <summary>
  /// dmi names the folder under temp that KERNEL32_STUB_DMI points at; passing "missing" gives a
  /// path that no test creates.
  /// </summary>
  Process Start(string arguments, string dmi = "dmi") {
    var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, "sydenor.exe") + "\" " + arguments) {
      UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
    start.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Folder, "libkernel32.so");
    start.EnvironmentVariables["KERNEL32_STUB_DMI"] = Path.Combine(temp, dmi);
    start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(temp, "registry");
    start.EnvironmentVariables["USER32_STUB_KEYS"] = Path.Combine(temp, "keys");
    return Process.Start(start);
  }
  /// <summary>
  /// A null result means the helper closed its output, which 358 relies on; an answer slower than
  /// five seconds fails the test instead of blocking it.
  /// </summary>
  static string Next(Process helper) {
    var line = helper.StandardOutput.ReadLineAsync();
    Assert.True(line.Wait(5000), "the helper did not answer");
    return line.Result;
  }
  /// <summary>
  /// Flush is needed because StandardInput is buffered, so without it the line might not reach the
  /// helper before Next starts waiting.
  /// </summary>
  static void Send(Process helper, string line) { helper.StandardInput.WriteLine(line); helper.StandardInput.Flush(); }
  /// <summary>
  /// Overwrites the whole file with the space-separated codes the test holds down; an empty string
  /// means no key is down.
  /// </summary>
  void Keys(string down) { File.WriteAllText(Path.Combine(temp, "keys"), down); }

  [Theory]
  [InlineData("--self-test", 0)]
  [InlineData("--self-test extra", 2)]
  public void SelfTestPassesAndExtraArgumentsAreRefused(string arguments, int exitCode) {
    using (var helper = Start(arguments)) {
      Assert.True(helper.WaitForExit(30000));
      Assert.Equal(exitCode, helper.ExitCode);
    }
  }

  [Fact]
  public void DeviceIdentityDigestsFirmwareUuidAndMachineGuid() {
    var dmi = Directory.CreateDirectory(Path.Combine(temp, "dmi")).FullName;
    var entry = new byte[24]; Encoding.ASCII.GetBytes("_SM3_").CopyTo(entry, 0); entry[7] = 3; entry[8] = 2;
    File.WriteAllBytes(Path.Combine(dmi, "smbios_entry_point"), entry);
    // Type 1 of length 25 with its UUID at 8, then type 127; each ends in a double NUL.
    var table = new byte[33]; table[0] = 1; table[1] = 25; table[27] = 127; table[28] = 4;
    new Guid("8c4cbdac-7c3e-4e84-b326-1c4f2ee215d2").ToByteArray().CopyTo(table, 8);
    File.WriteAllBytes(Path.Combine(dmi, "DMI"), table);
    var values = Directory.CreateDirectory(Path.Combine(temp, "registry", "LocalMachine", "software", "microsoft", "cryptography")).FullName;
    File.WriteAllText(Path.Combine(values, "values.xml"), "<values><value name=\"MachineGuid\" type=\"string\">9a7ea51e-9446-4f4a-a38b-96b6464ff862</value></values>");
    using (var helper = Start("--device-identity")) {
      Assert.Equal("device\t1\t" + Digest, Next(helper));
      Assert.True(helper.WaitForExit(5000));
      Assert.Equal(0, helper.ExitCode);
    }
    // The same run with a DMI path that does not exist must report device-unavailable and exit
    // with 3, not 0.
    using (var helper = Start("--device-identity", dmi: "missing")) {
      Assert.Equal("device-unavailable\t1", Next(helper));
      Assert.True(helper.WaitForExit(5000));
      Assert.Equal(3, helper.ExitCode);
    }
  }

  [Fact]
  public void HotkeyServiceReportsPressesAndConflictsAndStopsOnMalformedLines() {
    Keys("");
    using (var helper = Start("")) {
      Assert.Equal("ready\t1", Next(helper));
      // Mute Ctrl+M, deafen Shift+D, push-to-talk P.
      Send(helper, "CONFIG\t1\t1\t2,77\t4,68\t0,80");
      Assert.Equal("bound\t1", Next(helper));
      Keys("17 77");
      Assert.Equal("event\t1\tmute\t1", Next(helper));
      // Keeps the keys down for 300 ms before releasing them.
      System.Threading.Thread.Sleep(300);
      Keys("");
      Send(helper, "PING");
      Assert.Equal("pong", Next(helper));
      Keys("80");
      Assert.Equal("event\t1\tpush-to-talk\t1", Next(helper));
      Keys("");
      // While P stays down the helper may repeat the press event, so any number of them is skipped
      // until the release arrives.
      string line;
      while ((line = Next(helper)) == "event\t1\tpush-to-talk\t1") {}
      Assert.Equal("event\t1\tpush-to-talk\t0", line);
      Send(helper, "PING");
      Assert.Equal("pong", Next(helper));
      // Both of the first two bindings are 2,77, and that duplicate draws a conflict error that
      // carries this request's sequence number 2.
      Send(helper, "CONFIG\t2\t1\t2,77\t2,77\t0,-1");
      Assert.Equal("error\t2\tconflict", Next(helper));
      // A CONFIG line with no bindings is malformed, so the helper stops: its output ends (null)
      // and the process exits.
      Send(helper, "CONFIG\t3");
      Assert.Null(Next(helper));
      Assert.True(helper.WaitForExit(5000));
    }
  }
}
