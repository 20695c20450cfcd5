/*
 * Runs as a line-based stdin/stdout helper that turns global keyboard hotkeys and mouse buttons
 * into tab-separated mute, deafen and push-to-talk events, or, when given an argument, reports a
 * hashed device identity or runs built-in checks. In helper mode a background thread queues stdin
 * lines and the main loop drains them. The loop applies CONFIG through Configure, pumps thread
 * messages for registered hotkeys and polls mouse buttons and modifiers. Bindings, arm flags and
 * held live in static fields used only by the main loop; the queue and eof are shared with the
 * reader thread. The device identity path reads the raw SMBIOS table, takes the type 1 UUID, joins
 * it with the registry MachineGuid and emits a SHA-256 digest.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.Security.Cryptography;

static class SydeNor {
  [DllImport("user32.dll", SetLastError=true)]
  static extern bool RegisterHotKey(IntPtr hwnd, int id, uint mods, uint key);
  [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr hwnd, int id);
  [StructLayout(LayoutKind.Sequential)] struct Point { public int x, y; }
  /// <summary>
  /// Mirrors the Win32 MSG layout so PeekMessage can fill it; only message and wParam are read.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] struct Msg { public IntPtr hwnd; public uint message; public UIntPtr wParam; public IntPtr lParam; public uint time; public Point pt; public uint lPrivate; }
  [DllImport("user32.dll")] static extern bool PeekMessage(out Msg msg, IntPtr hwnd, uint min, uint max, uint remove);
  [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
  [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
  /// <summary>
  /// One megabyte limit, applied both to the size the firmware call reports and to any table
  /// ParseSmbiosUuid accepts.
  /// </summary>
  const int MaxFirmwareBytes = 1048576;
  [DllImport("kernel32.dll", SetLastError=true)]
  static extern uint GetSystemFirmwareTable(uint provider, uint table, IntPtr buffer, uint size);
  /// <summary>
  /// Filled by the stdin reader thread and drained by the main loop.
  /// </summary>
  static readonly ConcurrentQueue<string> queue = new ConcurrentQueue<string>();
  static readonly Stopwatch clock = Stopwatch.StartNew();
  /// <summary>
  /// Written by the reader thread when input ends and by the main loop on STOP or bad input;
  /// volatile so the loop sees the reader's write.
  /// </summary>
  static volatile bool eof;
  /// <summary>
  /// generation tags every emitted line; key and modifiers hold the push-to-talk binding, with -1
  /// meaning unset.
  /// </summary>
  static int generation, key = -1, modifiers;
  /// <summary>
  /// In these arrays index 0 is mute, 1 is deafen and 2 is push-to-talk; a registeredIds slot of 0
  /// means nothing to unregister.
  /// </summary>
  static readonly int[] registeredIds = new int[3], configuredKeys = new int[3], configuredMods = new int[3];
  /// <summary>
  /// toggleArmed covers only mute and deafen; push-to-talk uses pttArmed.
  /// </summary>
  static readonly bool[] mouseWasDown = new bool[3], toggleArmed = new bool[2];
  static bool active, held, pttArmed;
  /// <summary>
  /// lastHeld times the 200 ms push-to-talk repeat; lastPing times the 5 second heartbeat timeout.
  /// </summary>
  static long lastHeld, lastPing;
  /// <summary>
  /// Accepts only the 36-character hyphenated form and re-formats it, so an uppercase GUID yields
  /// the same lowercase string as its lowercase form.
  /// </summary>
  static string CanonicalGuid(string value) {
    Guid parsed;
    if (value == null || value.Length != 36 || !Guid.TryParseExact(value, "D", out parsed)) return null;
    string guid = parsed.ToString("D");
    if (guid == "00000000-0000-0000-0000-000000000000" || guid == "ffffffff-ffff-ffff-ffff-ffffffffffff") return null;
    // Two further fixed values are also treated as unusable.
    if (guid == "03000200-0400-0500-0006-000700080009" || guid == "00020003-0004-0005-0006-000700080009") return null;
    return guid;
  }
  /// <summary>
  /// Guid(byte[]) reads the first three fields little-endian; when mixedEndian is false the table
  /// holds them big-endian, so they are reversed first. The scratch copy is cleared whether or not
  /// parsing succeeds.
  /// </summary>
  static string SmbiosGuid(byte[] bytes, int offset, bool mixedEndian) {
    var raw = new byte[16]; Buffer.BlockCopy(bytes, offset, raw, 0, 16);
    if (!mixedEndian) { Array.Reverse(raw, 0, 4); Array.Reverse(raw, 4, 2); Array.Reverse(raw, 6, 2); }
    string value = null;
    try { value = CanonicalGuid(new Guid(raw).ToString("D")); }
    finally { Array.Clear(raw, 0, raw.Length); }
    return value;
  }
  static string ParseSmbiosUuid(byte[] data) {
    // Needs the 8-byte header plus one 6-byte minimal structure; data[1] is the major version and
    // tables below 2 are refused.
    if (data == null || data.Length < 14 || data.Length > MaxFirmwareBytes || data[1] < 2) return null;
    // Bytes 4 to 7 hold a little-endian length that must equal everything after the header, e.g. a
    // 41-byte buffer must declare 33.
    uint tableLength = (uint)data[4] | ((uint)data[5] << 8) | ((uint)data[6] << 16) | ((uint)data[7] << 24);
    if (tableLength != data.Length - 8) return null;
    int offset = 8, end = data.Length; string found = null; bool seen = false;
    // From version 2.6 (major above 2, or 2 with minor 6 or more) the UUID is stored with its
    // first three fields little-endian.
    bool mixedEndian = data[1] > 2 || (data[1] == 2 && data[2] >= 6);
    while (offset < end) {
      if (end - offset < 6) return null;
      int type = data[offset], length = data[offset + 1];
      // length covers the formatted area including its 4-byte header and must leave room for the
      // two-byte terminator.
      if (length < 4 || length > end - offset - 2) return null;
      int terminator = offset + length;
      while (terminator < end - 1 && (data[terminator] != 0 || data[terminator + 1] != 0)) terminator++;
      if (terminator >= end - 1) return null;
      if (type == 1) {
        // A second type 1 structure, or one shorter than 0x19 bytes and so unable to hold 16 UUID
        // bytes at offset 8, fails the whole parse.
        if (seen || length < 0x19) return null;
        seen = true; found = SmbiosGuid(data, offset + 8, mixedEndian);
        if (found == null) return null;
      }
      offset = terminator + 2;
      // Type 127 ends the table; if no type 1 came before it, found is still null.
      if (type == 127) return found;
    }
    return found;
  }
  /// <summary>
  /// The first call with no buffer returns the size needed; the second fills unmanaged memory,
  /// which is copied out and freed even if copying throws.
  /// </summary>
  static byte[] ReadSmbios() {
    const uint signature = 0x52534D42;
    uint required = GetSystemFirmwareTable(signature, 0, IntPtr.Zero, 0);
    if (required < 14 || required > MaxFirmwareBytes) return null;
    IntPtr pointer = Marshal.AllocHGlobal((int)required);
    try {
      uint actual = GetSystemFirmwareTable(signature, 0, pointer, required);
      if (actual < 14 || actual > required) return null;
      var output = new byte[actual];
      Marshal.Copy(pointer, output, 0, output.Length);
      return output;
    } finally { Marshal.FreeHGlobal(pointer); }
  }
  static string ReadMachineGuid() {
    // Opens the 64-bit view so a 32-bit process reads the same key.
    using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
    using (var cryptography = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false)) {
      // Values stored as any kind other than a plain string are refused, and environment names are
      // not expanded.
      if (cryptography == null || cryptography.GetValueKind("MachineGuid") != RegistryValueKind.String) return null;
      return CanonicalGuid(cryptography.GetValue("MachineGuid", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string);
    }
  }
  /// <summary>
  /// Both inputs are canonicalized again, so either case works and a null from either side gives
  /// null. A fixed domain prefix, labels and NUL separators mean swapping the two GUIDs changes the
  /// result; output is 64 lowercase hex characters and both byte buffers are cleared.
  /// </summary>
  static string DeviceDigest(string smbios, string machine) {
    smbios = CanonicalGuid(smbios); machine = CanonicalGuid(machine);
    if (smbios == null || machine == null) return null;
    const string domain = "com.valtenia.desktop/device-lock/v1\0";
    byte[] material = Encoding.UTF8.GetBytes(domain + "smbios\0" + smbios + "\0windows\0" + machine);
    try { using (var sha = SHA256.Create()) { byte[] hash = sha.ComputeHash(material); try { return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant(); } finally { Array.Clear(hash, 0, hash.Length); } } }
    finally { Array.Clear(material, 0, material.Length); }
  }
  /// <summary>
  /// Success prints "device", 1 and the digest and exits 0; any failure, including an exception,
  /// prints device-unavailable and exits 3.
  /// </summary>
  static int EmitDeviceIdentity() {
    byte[] firmware = null;
    try { firmware = ReadSmbios(); string digest = DeviceDigest(ParseSmbiosUuid(firmware), ReadMachineGuid()); if (digest != null) { Emit("device\t1\t" + digest); return 0; } }
    catch {}
    finally { if (firmware != null) Array.Clear(firmware, 0, firmware.Length); }
    Emit("device-unavailable\t1"); return 3;
  }
  /// <summary>
  /// Builds 41 bytes: a header declaring 33 bytes, a type 1 structure of length 25 with the UUID at
  /// byte 16, its double-zero terminator at 33 and 34, then a type 127 structure of length 4 whose
  /// terminator ends at byte 40.
  /// </summary>
  static byte[] FixtureSmbios(byte[] uuid, byte major, byte minor) {
    var data = new byte[41]; data[1] = major; data[2] = minor; data[4] = 33; data[8] = 1; data[9] = 25;
    Buffer.BlockCopy(uuid, 0, data, 16, 16); data[35] = 127; data[36] = 4; return data;
  }
  /// <summary>
  /// Returns 0 on pass, otherwise a code from 20 to 40 for the first failed check.
  /// </summary>
  static int DeviceIdentitySelfTest() {
    const string expectedUuid = "8c4cbdac-7c3e-4e84-b326-1c4f2ee215d2";
    const string machine = "9a7ea51e-9446-4f4a-a38b-96b6464ff862";
    var rawUuid = new Guid(expectedUuid).ToByteArray();
    // ToByteArray gives little-endian field order, matching storage for version 3.5.
    var fixture = FixtureSmbios(rawUuid, 3, 5);
    if (ParseSmbiosUuid(fixture) != expectedUuid) return 20; // 2.6 and newer mixed endianness
    // swapped holds big-endian field order as a 2.5 table stores it; rawUuid under 2.6 checks the
    // version threshold.
    var swapped = (byte[])rawUuid.Clone(); Array.Reverse(swapped, 0, 4); Array.Reverse(swapped, 4, 2); Array.Reverse(swapped, 6, 2);
    if (ParseSmbiosUuid(FixtureSmbios(swapped, 2, 5)) != expectedUuid || ParseSmbiosUuid(FixtureSmbios(rawUuid, 2, 6)) != expectedUuid) return 21;
    if (ParseSmbiosUuid(null) != null || ParseSmbiosUuid(new byte[8]) != null) return 22;
    // Declared length no longer matches the 33 bytes that follow.
    var mutated = (byte[])fixture.Clone(); mutated[4] = 0xff;
    if (ParseSmbiosUuid(mutated) != null) return 23;
    mutated = (byte[])fixture.Clone(); mutated[7] = 0x80;
    if (ParseSmbiosUuid(mutated) != null) return 24; // oversized tables
    mutated = (byte[])fixture.Clone(); mutated[9] = 0x00;
    if (ParseSmbiosUuid(mutated) != null) return 25; // malformed header length
    mutated = (byte[])fixture.Clone(); mutated[9] = 0x18;
    if (ParseSmbiosUuid(mutated) != null) return 26; // invalid SMBIOS 2.x UUID field
    mutated = (byte[])fixture.Clone(); mutated[9] = 0xff;
    if (ParseSmbiosUuid(mutated) != null) return 27; // malformed field length
    mutated = (byte[])fixture.Clone();
    // Overwrites the terminators and end structure so no double-zero marker is ever found.
    for (int i = 33; i < mutated.Length; i++) mutated[i] = 1;
    if (ParseSmbiosUuid(mutated) != null) return 28;
    if (ParseSmbiosUuid(FixtureSmbios(new byte[16], 3, 0)) != null) return 29;
    var allOnes = new byte[16];
    for (int i = 0; i < allOnes.Length; i++) allOnes[i] = 0xff;
    if (ParseSmbiosUuid(FixtureSmbios(allOnes, 3, 0)) != null) return 30; // invalid universal unset UUID
    // Type 0 means no type 1 is seen, so the result stays null.
    mutated = (byte[])fixture.Clone(); mutated[8] = 0;
    if (ParseSmbiosUuid(mutated) != null) return 31;
    // Header, first type 1 and its terminator (35 bytes), then a second copy of the 33 structure
    // bytes, with the declared length set to 60.
    var multiStructure = new byte[68]; Buffer.BlockCopy(fixture, 0, multiStructure, 0, 35); Buffer.BlockCopy(fixture, 8, multiStructure, 35, 33); multiStructure[4] = 60;
    if (ParseSmbiosUuid(multiStructure) != null) return 32; // duplicate UUID fields
    if (CanonicalGuid("03000200-0400-0500-0006-000700080009") != null ||
        CanonicalGuid("00020003-0004-0005-0006-000700080009") != null) return 33;
    if (DeviceDigest(null, machine) != null || DeviceDigest(expectedUuid, "invalid") != null || DeviceDigest(expectedUuid, "") != null) return 34;
    string digest = DeviceDigest(expectedUuid, machine);
    // Pinning a known digest catches any change to the hashed layout.
    if (digest != "ca5b041d6ce4bbf10830b53f46a14a04bad14d9c1cc7fc26fb1b06158194dc41") return 35;
    if (DeviceDigest(expectedUuid.ToUpperInvariant(), machine.ToUpperInvariant()) != digest) return 36;
    if (DeviceDigest(machine, expectedUuid) == digest || digest.Contains(expectedUuid) || digest.Contains(machine)) return 37;
    if (DeviceDigest(expectedUuid, machine.Substring(0, machine.Length - 1) + "3") == digest) return 38;
    if (DeviceDigest(expectedUuid.Substring(0, expectedUuid.Length - 1) + "3", machine) == digest) return 39;
    if (ParseSmbiosUuid(new byte[MaxFirmwareBytes + 1]) != null) return 40;
    Console.WriteLine("PASS: native device identity parser, invalid firmware, domain-separated digest and privacy checks.");
    return 0;
  }
  /// <summary>
  /// Flushes each line so the reading process sees it at once.
  /// </summary>
  static void Emit(string value) { Console.WriteLine(value); Console.Out.Flush(); }
  static void Release() { if (held) { held = false; Emit("event\t" + generation + "\tpush-to-talk\t0"); } }
  /// <summary>
  /// Releases push-to-talk first, then unregisters each nonzero id and zeroes its slot.
  /// </summary>
  static void Unbind() { Release(); active = false; for (int i=0;i<3;i++) { if(registeredIds[i]!=0) UnregisterHotKey(IntPtr.Zero,registeredIds[i]); registeredIds[i]=0; } }
  /// <summary>
  /// Codes 256 to 260 are mouse buttons; keyboard bindings use virtual-key codes up to 254.
  /// </summary>
  static bool Mouse(int code) => code >= 256 && code <= 260;
  static bool KeyDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;
  /// <summary>
  /// Maps 256 and 257 to the left and right button keys, exchanged when the system swaps primary
  /// buttons (e.g. 256 with swapped gives 2); 258 to 260 map to the middle and two extra buttons.
  /// </summary>
  static int MouseVirtualKey(int code, bool swapped) => code == 256 ? (swapped ? 2 : 1) : code == 257 ? (swapped ? 1 : 2) : code == 258 ? 4 : code == 259 ? 5 : code == 260 ? 6 : -1;
  /// <summary>
  /// GetSystemMetrics(23) reports whether mouse buttons are swapped; a negative code (unset) is
  /// never down.
  /// </summary>
  static bool Down(int code) => code >= 0 && KeyDown(Mouse(code) ? MouseVirtualKey(code, GetSystemMetrics(23) != 0) : code);
  /// <summary>
  /// Bits match the RegisterHotKey flags Alt 1, Ctrl 2, Shift 4, Win 8, so the value compares
  /// directly with configured modifiers.
  /// </summary>
  static int CurrentModifiers() => (KeyDown(0x12) ? 1 : 0) | (KeyDown(0x11) ? 2 : 0) | (KeyDown(0x10) ? 4 : 0) | ((KeyDown(0x5b) || KeyDown(0x5c)) ? 8 : 0);
  /// <summary>
  /// wasDown is updated even when modifiers don't match, so a press begun with the wrong modifiers
  /// cannot fire until released and pressed again.
  /// </summary>
  static bool RisingEdge(ref bool wasDown, bool down, bool matches) { bool edge = down && !wasDown && matches; wasDown = down; return edge; }
  /// <summary>
  /// Requires exact modifier equality, so adding a modifier ends push-to-talk.
  /// </summary>
  static bool StillHeld() {
    return key >= 0 && Down(key) && CurrentModifiers() == modifiers;
  }
  /// <summary>
  /// Mute and deafen emit one event per call; push-to-talk emits 1 only when not already held,
  /// disarms until release and starts the repeat timer.
  /// </summary>
  static void Press(int index) {
    if (index == 0) { Emit("event\t" + generation + "\tmute\t1"); return; }
    if (index == 1) { Emit("event\t" + generation + "\tdeafen\t1"); return; }
    if (!held) { held = true; pttArmed = false; lastHeld = clock.ElapsedMilliseconds; Emit("event\t" + generation + "\tpush-to-talk\t1"); }
  }

  /// <summary>
  /// Returns 1 to 9 for the first failed input check, otherwise the device identity checks' result.
  /// </summary>
  static int SelfTest() {
    bool state = true;
    // Starting from wasDown true, a down poll is not an edge.
    if (RisingEdge(ref state, true, true)) return 1;
    if (RisingEdge(ref state, false, true)) return 2;
    if (!RisingEdge(ref state, true, true)) return 3;  // held-button modifier rearm
    if (RisingEdge(ref state, true, true)) return 4;   // repeated held poll
    if (RisingEdge(ref state, false, true)) return 5;  // release is never accepted
    if (RisingEdge(ref state, true, false)) return 6;  // modifier mismatch
    if (RisingEdge(ref state, true, true)) return 7;   // mismatched down is not armed
    if (RisingEdge(ref state, false, true) || !RisingEdge(ref state, true, true)) return 8;
    if (MouseVirtualKey(256, false) != 1 || MouseVirtualKey(257, false) != 2 ||
        MouseVirtualKey(256, true) != 2 || MouseVirtualKey(257, true) != 1 ||
        MouseVirtualKey(258, false) != 4 || MouseVirtualKey(259, false) != 5 || MouseVirtualKey(260, false) != 6) return 9;
    Console.WriteLine("PASS: native mouse edge, held-button rearm and primary-button mapping checks.");
    return DeviceIdentitySelfTest();
  }
  /// <summary>
  /// Every field is validated before any state changes; a malformed CONFIG sets eof and ends the
  /// helper.
  /// </summary>
  static void Configure(string[] parts) {
    // CONFIG generation active mods,key for mute, deafen and push-to-talk; key -1 is unset
    if (parts.Length != 6) { eof = true; return; }
    if (!int.TryParse(parts[1], out int nextGeneration) || nextGeneration <= 0 ||
        (parts[2] != "0" && parts[2] != "1")) { eof = true; return; }
    var nextKeys = new int[3]; var nextMods = new int[3];
    for (int i = 0; i < 3; i++) {
      var binding = parts[i + 3].Split(',');
      // Modifiers 0 to 15 cover the four flag bits; keys may be -1, 0 to 254 or a mouse code,
      // since && binds tighter than ||.
      if (binding.Length != 2 || !int.TryParse(binding[0], out nextMods[i]) ||
          !int.TryParse(binding[1], out nextKeys[i]) || nextMods[i] < 0 || nextMods[i] > 15 ||
          nextKeys[i] < -1 || nextKeys[i] > 254 && !Mouse(nextKeys[i])) { eof = true; return; }
    }
    Unbind(); generation = nextGeneration; modifiers = nextMods[2]; key = nextKeys[2];
    // A key already down when configured stays disarmed until released, so holding it across a
    // reconfigure does not fire.
    pttArmed = key < 0 || !Down(key);
    for (int i = 0; i < 3; i++) { configuredKeys[i] = nextKeys[i]; configuredMods[i] = nextMods[i]; mouseWasDown[i] = Down(nextKeys[i]); }
    for (int i = 0; i < 2; i++) toggleArmed[i] = nextKeys[i] < 0 || !Down(nextKeys[i]);
    for (int i = 0; i < 3; i++)
    {
      // Ids change with generation, e.g. generation 5 gives 16, 17 and 18; the modulo keeps every
      // id at or below 48000.
      registeredIds[i] = generation % 16000 * 3 + i + 1;
      // Mouse bindings are polled, not registered; 0x4000 stops repeated hotkey messages while
      // held. Any failure unbinds all slots and reports conflict without a bound line.
      if (nextKeys[i] >= 0 && !Mouse(nextKeys[i]) &&
          !RegisterHotKey(IntPtr.Zero, registeredIds[i], (uint)(nextMods[i] | 0x4000), (uint)nextKeys[i])) {
        Unbind(); Emit("error\t" + generation + "\tconflict"); return;
      }
    }
    // An inactive configuration still proves its hotkeys can be registered, then drops them.
    active = parts[2] == "1"; if (!active) for(int i=0;i<3;i++) UnregisterHotKey(IntPtr.Zero,registeredIds[i]);
    Emit("bound\t" + generation);
  }
  /// <summary>
  /// Exit codes: 0 normal end, 1 exception in the loop, 2 unknown arguments.
  /// </summary>
  static int Main(string[] args) {
    if (args.Length == 1 && args[0] == "--self-test") return SelfTest();
    if (args.Length == 1 && args[0] == "--device-identity") return EmitDeviceIdentity();
    if (args.Length != 0) return 2;
    // This first PeekMessage creates the thread's message queue, so hotkeys registered without a
    // window have somewhere to post.
    Msg startup; PeekMessage(out startup, IntPtr.Zero, 0, 0, 0);
    // A line over 512 characters or a backlog of 16 stops reading and sets eof; as a background
    // thread it does not keep the process alive.
    new Thread(delegate() { try { string line; while ((line = Console.ReadLine()) != null) { if (line.Length > 512 || queue.Count >= 16) break; queue.Enqueue(line); } } catch { } finally { eof = true; } }) { IsBackground = true }.Start();
    lastPing = clock.ElapsedMilliseconds; Emit("ready\t1");
    try {
    while (!eof) {
      while (queue.TryDequeue(out string item)) {
        var fields = item.Split('\t');
        // Any line other than CONFIG, PING or STOP ends the loop.
        if (fields[0] == "CONFIG") Configure(fields);
        else if (fields.Length == 1 && fields[0] == "PING") { lastPing = clock.ElapsedMilliseconds; Emit("pong"); }
        else if (fields.Length == 1 && fields[0] == "STOP") { eof = true; break; }
        else { eof = true; break; }
      }
      if (eof) break;
      // 0x0312 is WM_HOTKEY and flag 1 removes each message; hotkey messages arriving while
      // inactive are dropped.
      while (PeekMessage(out Msg message, IntPtr.Zero, 0, 0, 1)) if (message.message == 0x0312 && active) {
        int id = (int)message.wParam;
        // wParam carries the id; push-to-talk also checks StillHeld so a message for a key already
        // released is ignored.
        if (id == registeredIds[0] && !Mouse(configuredKeys[0]) && toggleArmed[0]) { toggleArmed[0]=false; Press(0); }
        else if (id == registeredIds[1] && !Mouse(configuredKeys[1]) && toggleArmed[1]) { toggleArmed[1]=false; Press(1); }
        else if (id == registeredIds[2] && !Mouse(key) && !held && pttArmed && StillHeld()) Press(2);
      }
      // Mouse bindings fire on a rising edge with exactly matching modifiers.
      if (active) {
        int current = CurrentModifiers();
        for (int i=0;i<3;i++) if (Mouse(configuredKeys[i]) &&
            RisingEdge(ref mouseWasDown[i], Down(configuredKeys[i]), current == configuredMods[i])) Press(i);
      }
      // A registered hotkey is a rising-edge source. Keep it disarmed while its
      // configured key remains down; releasing the key re-arms the command.
      for (int i = 0; i < 2; i++) if (active && configuredKeys[i] >= 0 && !Down(configuredKeys[i])) toggleArmed[i] = true;
      if (active && key >= 0 && !Down(key)) pttArmed = true;
      // While held, releasing the key or changing modifiers emits 0; otherwise 1 is re-sent every
      // 200 ms, e.g. at 200, 400 and 600 ms after the press.
      if (held) {
        if (!StillHeld()) Release();
        else if (clock.ElapsedMilliseconds - lastHeld >= 200) { lastHeld = clock.ElapsedMilliseconds; Emit("event\t" + generation + "\tpush-to-talk\t1"); }
      }
      // Over 5 seconds without PING ends the helper.
      if (clock.ElapsedMilliseconds - lastPing > 5000) break;
      // Polls every 8 ms while active, 100 ms otherwise.
      Thread.Sleep(active ? 8 : 100);
    }
    } catch { return 1; } finally { Unbind(); }
    return 0;
  }
}
