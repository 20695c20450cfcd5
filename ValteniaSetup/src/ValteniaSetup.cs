/*
 * Holds the setup build constants and the entry point for the setup executable. Main runs a
 * built-in self-test when given exactly "--self-test"; otherwise it parses the options, shows the
 * setup window and returns that window's result code. The self-test works in a throwaway folder
 * under local app data. It exercises install-directory selection and preparation, path rejection,
 * option parsing, receipt and cancel files, and payload locking and hashing. It ends by checking
 * the embedded payload resource against the build constants, and each failed check returns its own
 * nonzero code.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// PayloadSize and PayloadHash describe the embedded resource "Valtenia.Payload". SelfTest returns
/// 7 if the length differs and 8 if the lowercase hex SHA-256 differs, so both must be updated
/// whenever the payload changes.
/// </summary>
internal static class SetupBuild {
    internal const bool Embedded = true;
    internal const string Version = "0.23.0";
    internal const string PayloadHash = "4414627954b26c3b1330defef009e0b978f10b131987201c181d2d39d18d7b42";
    internal const long PayloadSize = 123036340;
}
internal static class ValteniaSetup {
    /// <summary>
    /// Main calls this before visual styles are enabled and before the window is created, so the
    /// process is marked DPI-aware before any UI exists.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
    private static extern bool SetProcessDPIAware();
    /// <summary>
    /// The InvalidOperationException propagates out of InstallDirectorySelfTest to the catch in
    /// SelfTest, which turns it into return code 9.
    /// </summary>
    private static void CheckInstallTest(bool condition) {
        if (!condition) throw new InvalidOperationException(
            "Installation directory regression check failed."); }
    /// <summary>
    /// Passes only when the action throws a SetupFailure whose Code equals code exactly. A
    /// SetupFailure with another code is rethrown, any other exception propagates, and normal
    /// completion throws.
    /// </summary>
    private static void ExpectInstallFailure(
            string code, Action action) {
        try { action(); }
        catch (SetupFailure error) {
            if (error.Code == code) return;
            throw; }
        throw new InvalidOperationException(
            "Installation directory policy accepted an invalid location."); }
    /// <summary>
    /// Every directory created here is appended to ownedRoots in creation order, and every file to
    /// createdFiles, so the finally block can remove them.
    /// </summary>
    private static void InstallDirectorySelfTest() {
        var user = WindowsIdentity.GetCurrent().User;
        var administrators = new SecurityIdentifier(
            WellKnownSidType.BuiltinAdministratorsSid, null);
        var system = new SecurityIdentifier(
            WellKnownSidType.LocalSystemSid, null);
        var workRoot = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
            "Valtenia", "installer-tests");
        // NoReparse runs on the work root before CreateDirectory, which simply reuses the folder
        // if it already exists.
        SetupFiles.NoReparse(workRoot);
        Directory.CreateDirectory(workRoot);
        // Format "N" gives 32 hex digits with no hyphens, so each run gets a fresh folder.
        // CreateUserDirectoryExclusive must create it, because it refuses an existing directory
        // (checked below with code install-path).
        var local = Path.Combine(workRoot, Guid.NewGuid().ToString("N"));
        SetupFiles.CreateUserDirectoryExclusive(local);
        var ownedRoots = new List<string>();
        ownedRoots.Add(local);
        var createdFiles = new List<string>();
        try {
            var parent = Path.Combine(local, "Local Data");
            SetupFiles.CreateUserDirectoryExclusive(parent);
            ownedRoots.Add(parent);
            var programsParent = Path.Combine(parent, "Programs");
            var target = SetupFiles.DefaultInstallDirectory(parent);
            // This validator always fails with install-owner (case tested below). The counter
            // proves that selecting a fresh default never calls it.
            int foreignOwnerReads = 0;
            Action<string> validateForeignOwner = delegate {
                foreignOwnerReads++;
                SetupFiles.RequireInstallOwner(
                    administrators, user);
            };
            // With the default kind and the fourth argument false, selection reports FreshDefault
            // without creating either Programs or the target.
            var fresh = SetupFiles.SelectInstallLocationCore(
                target, "default", target,
                false, validateForeignOwner);
            CheckInstallTest(fresh.FreshDefault && foreignOwnerReads == 0 &&
                !Directory.Exists(programsParent) &&
                !Directory.Exists(target));
            // The default path is refused under the "marker" kind, and a custom path is refused
            // under the "default" kind.
            ExpectInstallFailure("install-path", delegate {
                SetupFiles.SelectInstallLocationCore(target,
                    "marker", target, false,
                    validateForeignOwner); });
            ExpectInstallFailure("install-path", delegate {
                SetupFiles.SelectInstallLocationCore(
                    Path.Combine(parent, "custom"),
                    "default", target, false,
                    validateForeignOwner); });
            // With the fourth argument true the owner validator runs, and its install-owner
            // failure must propagate unchanged.
            ExpectInstallFailure("install-owner", delegate {
                SetupFiles.SelectInstallLocationCore(target,
                    "default", target, true,
                    validateForeignOwner); });
            // An owner of LocalSystem fails when the current user is expected; a matching owner
            // passes.
            Action requireForeignOwner = delegate {
                SetupFiles.RequireInstallOwner(system, user); };
            ExpectInstallFailure("install-owner", requireForeignOwner);
            SetupFiles.RequireInstallOwner(user, user);
            // The three candidates vary the path, the kind and the boolean flag in turn, and none
            // of them may match the fresh selection.
            CheckInstallTest(
                !fresh.Matches(new SetupInstallLocation(target,
                    "marker", true)) &&
                !fresh.Matches(new SetupInstallLocation(target,
                    "default", false)) &&
                !fresh.Matches(new SetupInstallLocation(
                    Path.Combine(parent, "other"),
                    "default", true)));

            // These are listed before PrepareFreshDefault creates them, so cleanup still covers
            // them if a later step throws. Their order lets the reverse walk delete the target
            // before Programs.
            ownedRoots.Add(programsParent);
            ownedRoots.Add(target);
            // After preparation the target must pass ValidateInstallDirectory and have protected
            // access rules, meaning inheritance from Programs is disabled.
            SetupFiles.PrepareFreshDefault(target, parent);
            SetupFiles.ValidateInstallDirectory(target);
            CheckInstallTest(
                Directory.GetAccessControl(target)
                    .AreAccessRulesProtected);
            // Once the target exists, selection with the fourth argument true uses
            // ValidateInstallDirectory as its validator and no longer reports FreshDefault.
            var existing = SetupFiles.SelectInstallLocationCore(
                target, "default", target, true,
                SetupFiles.ValidateInstallDirectory);
            CheckInstallTest(!existing.FreshDefault);
            var keep = Path.Combine(target, "keep.txt");
            File.WriteAllText(keep, "keep");
            createdFiles.Add(keep);
            // This full SDDL snapshot lets the check below prove that the refused calls left both
            // the ACL and the file content untouched.
            var existingSecurity = Directory.GetAccessControl(target)
                .GetSecurityDescriptorSddlForm(
                    AccessControlSections.All);
            ExpectInstallFailure("install-path", delegate {
                SetupFiles.CreateUserDirectoryExclusive(target); });
            ExpectInstallFailure("install-path", delegate {
                SetupFiles.PrepareFreshDefault(target, parent); });
            CheckInstallTest(File.ReadAllText(keep) == "keep" &&
                existingSecurity == Directory.GetAccessControl(target)
                    .GetSecurityDescriptorSddlForm(
                        AccessControlSections.All));

            // In this case Programs already exists and carries an inheritable Everyone read rule.
            // Preparing the target must leave the descriptor of Programs unchanged.
            var inheritedParent = Path.Combine(local, "Existing Parent");
            SetupFiles.CreateUserDirectoryExclusive(inheritedParent);
            ownedRoots.Add(inheritedParent);
            var inheritedPrograms = Path.Combine(
                inheritedParent, "Programs");
            SetupFiles.CreateUserDirectoryExclusive(inheritedPrograms);
            ownedRoots.Add(inheritedPrograms);
            var programsSecurity = Directory.GetAccessControl(
                inheritedPrograms);
            programsSecurity.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(
                    WellKnownSidType.WorldSid, null),
                FileSystemRights.ReadAndExecute,
                InheritanceFlags.ContainerInherit |
                InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            Directory.SetAccessControl(inheritedPrograms,
                programsSecurity);
            var inheritedProgramsSecurity = Directory.GetAccessControl(
                inheritedPrograms).GetSecurityDescriptorSddlForm(
                    AccessControlSections.All);
            var inheritedTarget = SetupFiles.DefaultInstallDirectory(
                inheritedParent);
            ownedRoots.Add(inheritedTarget);
            SetupFiles.PrepareFreshDefault(inheritedTarget,
                inheritedParent);
            CheckInstallTest(inheritedProgramsSecurity ==
                Directory.GetAccessControl(inheritedPrograms)
                    .GetSecurityDescriptorSddlForm(
                        AccessControlSections.All));
            // Explicit and inherited rules are both enumerated. Each must name the current user or
            // LocalSystem, so the Everyone rule must not reach the new target.
            foreach (FileSystemAccessRule rule in Directory.GetAccessControl(
                    inheritedTarget).GetAccessRules(
                        true, true,
                        typeof(SecurityIdentifier))) {
                CheckInstallTest(rule.IdentityReference.Equals(user) ||
                    rule.IdentityReference.Equals(system)); }

            // A file sitting where Programs should be makes preparation fail with code path, and
            // that file must survive unchanged.
            var blockedParent = Path.Combine(local, "Blocked Parent");
            SetupFiles.CreateUserDirectoryExclusive(blockedParent);
            ownedRoots.Add(blockedParent);
            var blocker = Path.Combine(blockedParent, "Programs");
            File.WriteAllText(blocker, "parent-file");
            createdFiles.Add(blocker);
            ExpectInstallFailure("path", delegate {
                SetupFiles.PrepareFreshDefault(
                    SetupFiles.DefaultInstallDirectory(blockedParent),
                    blockedParent); });
            CheckInstallTest(File.ReadAllText(blocker) ==
                "parent-file");

            // Here Programs is a real directory but the install leaf itself is a file. This must
            // also fail with code path without altering the file.
            var blockedLeafParent = Path.Combine(
                local, "Blocked Leaf");
            SetupFiles.CreateUserDirectoryExclusive(blockedLeafParent);
            ownedRoots.Add(blockedLeafParent);
            var blockedLeafPrograms = Path.Combine(
                blockedLeafParent, "Programs");
            SetupFiles.CreateUserDirectoryExclusive(
                blockedLeafPrograms);
            ownedRoots.Add(blockedLeafPrograms);
            var blockedLeaf = SetupFiles.DefaultInstallDirectory(
                blockedLeafParent);
            File.WriteAllText(blockedLeaf, "leaf-file");
            createdFiles.Add(blockedLeaf);
            ExpectInstallFailure("path", delegate {
                SetupFiles.PrepareFreshDefault(blockedLeaf,
                    blockedLeafParent); });
            CheckInstallTest(File.ReadAllText(blockedLeaf) ==
                "leaf-file");
            // A non-default directory under the parent is refused with install-path, and the
            // directory must not be created.
            ExpectInstallFailure("install-path", delegate {
                SetupFiles.PrepareFreshDefault(
                    Path.Combine(parent, "custom"), parent); });
            CheckInstallTest(!Directory.Exists(
                Path.Combine(parent, "custom")));
            // A reparse point is refused whether the second argument is true or false. A plain
            // file's attributes are refused when it is true.
            ExpectInstallFailure("path", delegate {
                SetupFiles.RequireOrdinaryAttributes(
                    FileAttributes.Directory |
                    FileAttributes.ReparsePoint, true); });
            ExpectInstallFailure("path", delegate {
                SetupFiles.RequireOrdinaryAttributes(
                    FileAttributes.Normal |
                    FileAttributes.ReparsePoint, false); });
            ExpectInstallFailure("path", delegate {
                SetupFiles.RequireOrdinaryAttributes(
                    FileAttributes.Normal, true); });
            // The Windows folder and the bare local app data folder are both refused as install
            // locations.
            ExpectInstallFailure("install-path", delegate {
                SetupFiles.ValidateInstallPath(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.Windows)); });
            ExpectInstallFailure("install-path", delegate {
                SetupFiles.ValidateInstallPath(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.
                            LocalApplicationData)); });
        } finally {
            // Files are deleted first, then owned directories in reverse creation order so
            // children go before parents. Directory.Delete with false is non-recursive and throws
            // if anything is left inside. Directories that were never created are skipped, and
            // workRoot itself is kept.
            foreach (var path in createdFiles) {
                SetupFiles.NoReparse(path);
                File.Delete(path); }
            for (var i = ownedRoots.Count - 1; i >= 0; i--) {
                var path = ownedRoots[i];
                SetupFiles.NoReparse(path);
                if (!Directory.Exists(path)) continue;
                SetupFiles.ValidateInstallDirectory(path);
                Directory.Delete(path, false); } } }
    [STAThread]
    static int Main(string[] args) {
        // The self-test check runs before any UI setup and only when it is the sole argument.
        if (args.Length == 1 && args[0] == "--self-test") return SelfTest();
        try {
            var options = SetupOptions.Parse(args);
            // These must run before the first window is created, because
            // SetCompatibleTextRenderingDefault throws once a window exists.
            SetProcessDPIAware(); Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            // The process exit code is whatever ResultCode the window holds after its message loop
            // ends.
            using (var window = new SetupWindow(options)) { Application.Run(window); return window.ResultCode; }
        } catch {
            // Any exception from parsing or start-up shows this bilingual message and exits with
            // 2.
            MessageBox.Show("Valtenia setup could not start. Open the installer again from its original download. / Instalarea Valtenia nu a putut porni. Deschide din nou programul de instalare descărcat.", "Valtenia", MessageBoxButtons.OK, MessageBoxIcon.Error); return 2;
        }
    }
    /// <summary>
    /// Returns 0 when every check passes and a distinct code for each failed check. Any unexpected
    /// exception yields 9.
    /// </summary>
    private static int SelfTest() {
        try {
            InstallDirectorySelfTest();
            // FixedEquals is checked for equal strings, strings that differ only in the last
            // character, and strings of different length.
            if (!SetupFiles.FixedEquals("abcd", "abcd") || SetupFiles.FixedEquals("abcd", "abce") || SetupFiles.FixedEquals("a", "aa")) return 1;
            // LocalPath must throw for each entry: a drive root, a UNC share, a parent segment, an
            // alternate data stream, a quote, a newline and a relative name.
            string[] badPaths = {
                @"C:\", @"\\server\share\app.exe", @"C:\test\..\app.exe",
                @"C:\test\app.exe:payload", @"C:\bad""path",
                "C:\\bad\npath", @"relative.exe"
            };
            foreach (var path in badPaths) {
                var rejected = false;
                try { SetupFiles.LocalPath(path); } catch { rejected = true; }
                if (!rejected) return 2;
            }
            var localRoot = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Valtenia",
                "Self Test");
            // A complete update argument set. The sha256 and token values are each 64 characters
            // long, and the flags are written as text booleans.
            var validArgs = new[] {
                "--update", "--installer", Path.Combine(localRoot, "payload.exe"),
                "--sha256", new string('a', 64), "--size", "4096",
                "--app-exe", Path.Combine(localRoot, "Valtenia Desktop.exe"),
                "--parent-pid", "123", "--handoff-dir", localRoot,
                "--token", new string('b', 64), "--locale", "ro-RO",
                "--reduced-motion", "true", "--restart", "false",
                "--version", "0.13.0"
            };
            var parsed = SetupOptions.Parse(validArgs);
            if (!parsed.Update || parsed.Restart || !parsed.ReducedMotion ||
                    parsed.Locale != "ro-RO" || parsed.Version != "0.13.0")
                return 10;
            var badVersionRejected = false;
            // Only the version value is replaced, with one containing a space and an extra switch,
            // so the parser must reject that value alone.
            var badVersionArgs = (string[])validArgs.Clone();
            var badVersionIndex = Array.IndexOf(badVersionArgs, "0.13.0");
            badVersionArgs[badVersionIndex] = "0.13.0 --bad";
            try { SetupOptions.Parse(badVersionArgs); }
            catch { badVersionRejected = true; }
            if (!badVersionRejected) return 11;
            // The expected string leaves the /D path unquoted and last, as NSIS requires.
            if (SetupFiles.NsisArguments(localRoot) != "/S --updated /D=" +
                    localRoot)
                return 3;
            var incompleteRejected = false;
            // An update request lacking the required options beyond --installer must be rejected.
            try { SetupOptions.Parse(new[] { "--update", "--installer", "x" }); }
            catch { incompleteRejected = true; }
            if (!incompleteRejected) return 4;
            var workspace = SetupFiles.NewWorkDirectory();
            var payload = Path.Combine(workspace, "payload.bin");
            try {
                File.WriteAllBytes(payload, Encoding.UTF8.GetBytes(
                    "valtenia-setup-self-test"));
                // Setting Handoff and HandoffValidated directly points Receipt at the workspace
                // without going through handoff parsing.
                parsed.Handoff = workspace;
                parsed.HandoffValidated = true;
                // The expected ready.json shows the layout: schema 1, then the token, then the
                // extra fragment appended as is before the closing brace.
                SetupFiles.Receipt(parsed, "ready", "\"pid\":123");
                if (File.ReadAllText(Path.Combine(workspace, "ready.json")) !=
                    "{\"schema\":1,\"token\":\"" + parsed.Token + "\",\"pid\":123}")
                    return 12;
                // Without cancel.json this passes. A cancel file with the matching token, and also
                // an unparsable one, must raise "cancelled". UTF8Encoding(false) writes these
                // files without a byte-order mark.
                SetupFiles.CheckCancelled(parsed);
                var cancelPath = Path.Combine(workspace, "cancel.json");
                File.WriteAllText(cancelPath, "{\"schema\":1,\"token\":\"" +
                    parsed.Token + "\"}", new UTF8Encoding(false));
                var cancelled = false;
                try { SetupFiles.CheckCancelled(parsed); }
                catch (SetupFailure error) { cancelled = error.Code == "cancelled"; }
                if (!cancelled) return 13;
                File.WriteAllText(cancelPath, "{bad",
                    new UTF8Encoding(false));
                cancelled = false;
                try { SetupFiles.CheckCancelled(parsed); }
                catch (SetupFailure error) { cancelled = error.Code == "cancelled"; }
                if (!cancelled) return 14;
                File.Delete(cancelPath);
                // The hash is lowercase hex without dashes, the same format as PayloadHash.
                using (var sha = SHA256.Create()) {
                    var hash = BitConverter.ToString(sha.ComputeHash(
                        File.ReadAllBytes(payload))).Replace("-", "").ToLowerInvariant();
                    // While the returned handle is held, opening the file for writing must fail
                    // with IOException; otherwise the method returns 5.
                    using (var held = SetupFiles.LockAndVerify(payload, hash,
                        new FileInfo(payload).Length)) {
                    var locked = false;
                    try { using (File.OpenWrite(payload)) { } }
                    catch (IOException) { locked = true; }
                    if (!locked) return 5;
                    }
                    // A hash different from the content's must fail with code integrity, or the
                    // method returns 6.
                    var mismatched = false;
                    try { using (var held = SetupFiles.LockAndVerify(payload,
                            new string('0', 64), new FileInfo(payload).Length)) { } }
                    catch (SetupFailure error) {
                        mismatched = error.Code == "integrity";
                    }
                    if (!mismatched) return 6;
                }
            } finally {
                // File.Delete does not throw for a missing file, so this cleanup works whichever
                // step failed. The workspace is then removed non-recursively.
                File.Delete(payload);
                File.Delete(Path.Combine(workspace, "ready.json"));
                File.Delete(Path.Combine(workspace, "cancel.json"));
                Directory.Delete(workspace, false);
            }
            // Returns 7 if the resource is absent or its length is wrong, and 8 if its hash
            // differs when compared with FixedEquals.
            using (var stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("Valtenia.Payload")) {
                if (stream == null || stream.Length != SetupBuild.PayloadSize)
                    return 7;
                using (var sha = SHA256.Create()) {
                    var hash = BitConverter.ToString(sha.ComputeHash(stream))
                        .Replace("-", "").ToLowerInvariant();
                    if (!SetupFiles.FixedEquals(hash, SetupBuild.PayloadHash))
                        return 8;
                }
            }
            return 0;
        } catch {
            return 9;
        }
    }
}
