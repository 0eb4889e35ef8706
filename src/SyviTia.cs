/*
 * Replaces an installed desktop program with a downloaded installer once the running program has
 * exited; a second mode creates the per-user updates folder with a locked-down access list. In
 * update mode Run checks its arguments, the folder layout, ownership and access rules and the
 * absence of reparse points. It also checks the installer's SHA-256 digest and the signer of both
 * the installer and the launcher, then prints READY and waits for a GO line on standard input.
 * After approval it waits for the parent to exit, runs the installer quietly through
 * InstallAndReopen, restarts the launcher and cleans up the installer. Outcomes are reported
 * through SafeLog's single-entry log file, a localized message box and the process exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

internal static class SyviTia {
    /// <summary>
    /// Compared ordinally and case-sensitively with the signer certificate's simple name in
    /// VerifyPublisher.
    /// </summary>
    private const string Publisher = "DrariTor Technology Limited";
    /// <summary>
    /// Used both as the message box caption and, with ".exe" appended, as the only accepted
    /// launcher file name.
    /// </summary>
    private const string Title = "DrariTor Workstation";
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern int MessageBox(IntPtr owner, string text, string caption, uint type);
    /// <summary>
    /// Any exception escaping Run, including every validation failure, becomes exit code 2 and a
    /// log line that holds only the exception type name.
    /// </summary>
    public static int Main(string[] args){
        try {
            return Run(args);
        } catch (Exception ex) {
            SafeLog("Update helper failed before completion: " + ex.GetType().Name + ".");
            return 2;
        }
    }
    /// <summary>
    /// Returns 0 after preparing the root or when approval is withheld, 3 when the parent outlives
    /// the shutdown wait, and otherwise whatever InstallAndReopen returns (0, 4 or 5).
    /// </summary>
    static int Run(string[] args){
        // Prepare mode accepts only a path that resolves to the updates root itself, so it cannot
        // be pointed at any other folder.
        if(args.Length == 2 && args[0] == "--prepare-update-root"){
            string preparedRoot = FullPath(args[1]);
            if(!preparedRoot.Equals(UpdatesRoot(), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException();
            PreparePrivateDirectory(preparedRoot);
            return 0;
        }
        if(args.Length != 6 || args[0] != "--update-after-exit") throw new InvalidOperationException();
        // The parent id must be positive and differ from this process; later it must match the
        // launcher's path and session.
        int parent; if(!int.TryParse(args[1], out parent) || parent <= 0 || parent == Process.GetCurrentProcess().Id) throw new InvalidOperationException();
        string installer = FullPath(args[2]); string expected = args[3]; string language = args[4]; string launcher = FullPath(args[5]);
        if(!IsDigest(expected) || (language != "en" && language != "fr")) throw new InvalidOperationException();
        string root = UpdatesRoot(); string directory = Path.GetDirectoryName(installer);
        // The installer must sit in a folder whose name starts with "workstation-" directly under
        // the updates root: <root>\workstation-1\setup.exe passes, while
        // <root>\workstation-1\sub\setup.exe fails the parent-folder comparison.
        if(directory == null || !string.Equals(Path.GetDirectoryName(directory), root, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(directory).StartsWith("workstation-", StringComparison.Ordinal)) throw new InvalidOperationException();
        string exe = FullPath(Process.GetCurrentProcess().MainModule.FileName);
        string helpers = Path.Combine(root, "helpers");
        // This helper must itself run from the helpers folder, as a "SyviTia-*.exe".
        if(!IsInside(helpers, exe) || !Path.GetFileName(exe).StartsWith("SyviTia-", StringComparison.Ordinal) || !Path.GetExtension(exe).Equals(".exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException();
        // These checks run before anything is read. The three folders must be owned by the current
        // user with no foreign write access. The paths from the root down to the installer folder
        // and to this executable must hold no reparse points, and the three files must be ordinary
        // existing files.
        AssertPrivateDirectory(root); AssertPrivateDirectory(helpers); AssertPrivateDirectory(directory); AssertNoReparse(root, directory); AssertNoReparse(root, exe); AssertPlainFile(exe); AssertPlainFile(installer); AssertPlainFile(launcher);
        if(!Path.GetExtension(installer).Equals(".exe", StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(launcher).Equals(Title + ".exe", StringComparison.Ordinal)) throw new InvalidOperationException();
        bool approved = false;
        try {
            // The stream stays open with FileShare.Read through hashing, the signature checks, the
            // approval exchange, the wait and the installation, so other opens of the installer
            // for writing are refused for that whole span.
            using(FileStream file = new FileStream(installer, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if(!Hash(file).Equals(expected, StringComparison.Ordinal)) throw new InvalidOperationException();
                // The parent's main module must be the launcher in the same session. Otherwise the
                // run ends with code 2 and no cleanup, since approval is not yet set.
                VerifyPublisher(installer); VerifyPublisher(launcher); using(Process parentProcess = Process.GetProcessById(parent)) { string path = FullPath(parentProcess.MainModule.FileName);
                    if(!path.Equals(launcher, StringComparison.OrdinalIgnoreCase) || parentProcess.SessionId != Process.GetCurrentProcess().SessionId) throw new UnauthorizedAccessException();
                    // The caller gets "READY\n" and must answer with one line. Anything but "GO",
                    // including end of input (null), exits with 0 and installs nothing. Once
                    // approved, the installer and its folder are cleaned up on every later exit
                    // path, including the shutdown timeout.
                    Ready(); if(ReadApproval() != "GO") return 0; approved = true;
                    if(!parentProcess.WaitForExit(ShutdownTimeout())) { SafeLog("Update cancelled: Workstation or its local server did not stop before the timeout. No installation was attempted."); Alert(language, "Workstation is still closing. The update was not installed. Wait for the local server to stop, then reopen Workstation and try again.", "Workstation est toujours en cours de fermeture. La mise à jour n’a pas été installée. Attendez l’arrêt du serveur local, puis rouvrez Workstation et réessayez."); return 3; }
                    return InstallAndReopen(installer, launcher, language);
                }
            }
        }
        finally { if(approved) Cleanup(directory, installer); }
    }
    /// <summary>
    /// Finished is false only when the installer outlived its time limit; InstallAndReopen then
    /// does not look at Code.
    /// </summary>
    struct InstallResult { internal readonly int Code; internal readonly bool Finished; internal InstallResult(int code, bool finished){Code=code;Finished=finished;} }
    /// <summary>
    /// Runs the installer with quiet, no-restart arguments from its own folder. A null process
    /// becomes code 2 and a start failure becomes the Win32 native error code; both count as
    /// finished.
    /// </summary>
    static InstallResult Install(string installer){
        ProcessStartInfo info = new ProcessStartInfo(installer, "/quiet /norestart");
        info.UseShellExecute = true; info.WorkingDirectory = Path.GetDirectoryName(installer);
        try { using(Process p = Process.Start(info)) { if(p == null) return new InstallResult(2, true); if(!p.WaitForExit(InstallerTimeout())) return new InstallResult(1460, false); return new InstallResult(p.ExitCode, true); } }
        catch(System.ComponentModel.Win32Exception ex) { return new InstallResult(ex.NativeErrorCode, true); }
    }
    /// <summary>
    /// Both 0 and 3010 count as success. The launcher is reopened whether or not the install
    /// succeeded. A message box appears only when reopening fails, the install failed, or 3010
    /// signalled a needed restart. A plain success shows nothing and returns 0.
    /// </summary>
    static int InstallAndReopen(string installer, string launcher, string language){
        try {
            InstallResult result = Install(installer);
            // The installer is left running, and on this path the launcher is not reopened.
            if(!result.Finished) { SafeLog("The Windows installer did not finish before the 30-minute limit. It was left running and no reboot was initiated."); Alert(language, "Windows is still installing the update. Wait for it to finish, then open Workstation from the Start menu.", "Windows installe toujours la mise à jour. Attendez la fin de l’installation, puis ouvrez Workstation depuis le menu Démarrer."); return 5; }
            bool success=result.Code==0 || result.Code==3010;
            SafeLog(success ? (result.Code==3010 ? "Update installed; Windows reported restart-required. No reboot was initiated." : "Update installed successfully.") : "The Windows installer returned exit code " + result.Code + ". Existing data was preserved.");
            bool reopened=Reopen(launcher);
            if(!reopened) Alert(language, "Workstation could not reopen. Open it from the Start menu. If it is missing, download it again from draritor.com/desktop.", "Workstation n’a pas pu se rouvrir. Ouvrez-le depuis le menu Démarrer. S’il est absent, téléchargez-le à nouveau sur draritor.com/desktop.");
            else if(!success) Alert(language, "The update was not installed. You can try again from About in Workstation.", "La mise à jour n’a pas été installée. Réessayez depuis À propos dans Workstation.");
            else if(result.Code==3010) Alert(language, "The update was installed, but Windows needs a restart to finish applying it. Restart Windows when convenient; Workstation will not restart your computer automatically.", "La mise à jour est installée, mais Windows doit redémarrer pour terminer. Redémarrez Windows lorsque cela vous convient ; Workstation ne redémarrera pas votre ordinateur automatiquement.");
            return success ? 0 : 4;
        } catch(Exception ex) {
            SafeLog("The update failed after Workstation closed: " + ex.GetType().Name + ". Existing data was preserved.");
            bool reopened=Reopen(launcher);
            Alert(language, reopened ? "The update was not installed. You can try again from About in Workstation." : "Workstation could not reopen. Open it from the Start menu. If it is missing, download it again from draritor.com/desktop.", reopened ? "La mise à jour n’a pas été installée. Réessayez depuis À propos dans Workstation." : "Workstation n’a pas pu se rouvrir. Ouvrez-le depuis le menu Démarrer. S’il est absent, téléchargez-le à nouveau sur draritor.com/desktop.");
            return 4;
        }
    }
    /// <summary>
    /// Re-verifies the launcher's signature just before starting it; any failure, including a
    /// missing file, yields false instead of an exception.
    /// </summary>
    static bool Reopen(string launcher){ try { if(!File.Exists(launcher)) return false; VerifyPublisher(launcher); ProcessStartInfo info=new ProcessStartInfo(launcher); info.UseShellExecute=true; using(Process p=Process.Start(info)) return p != null; } catch { return false; } }
    /// <summary>
    /// Writes raw ASCII bytes to the standard output stream and flushes them, so the caller sees
    /// the line before this process blocks in ReadApproval.
    /// </summary>
    static void Ready(){ byte[] bytes=Encoding.ASCII.GetBytes("READY\n"); Stream stream=Console.OpenStandardOutput(); stream.Write(bytes,0,bytes.Length); stream.Flush(); }
    /// <summary>
    /// Reads one ASCII line through a 128-byte buffer and leaves the underlying stream open; end of
    /// input returns null.
    /// </summary>
    static string ReadApproval(){ using(StreamReader reader=new StreamReader(Console.OpenStandardInput(), Encoding.ASCII, false, 128, true)) return reader.ReadLine(); }
    /// <summary>
    /// Each step swallows its own errors. The installer is deleted unless it is a reparse point,
    /// and the folder is removed only when nothing else remains in it.
    /// </summary>
    static void Cleanup(string directory, string installer){ try { if(File.Exists(installer) && !IsReparse(installer)) File.Delete(installer); } catch {} try { if(Directory.Exists(directory) && Directory.GetFileSystemEntries(directory).Length == 0) Directory.Delete(directory); } catch {} }
    /// <summary>
    /// Together with the current user, these are the only identities allowed write rights in
    /// folders checked by AssertPrivateDirectory.
    /// </summary>
    static readonly SecurityIdentifier SystemSid=new SecurityIdentifier("S-1-5-18"); static readonly SecurityIdentifier AdministratorsSid=new SecurityIdentifier("S-1-5-32-544");
    /// <summary>
    /// WinVerifyTrust must return 0, and then the signer certificate's simple name must equal
    /// Publisher exactly; either failure throws UnauthorizedAccessException.
    /// </summary>
    static void VerifyPublisher(string path){
        if(WinTrust.Verify(path)!=0) throw new UnauthorizedAccessException();
        using(X509Certificate2 certificate=new X509Certificate2(X509Certificate.CreateFromSignedFile(path))) { if(!Publisher.Equals(certificate.GetNameInfo(X509NameType.SimpleName,false),StringComparison.Ordinal)) throw new UnauthorizedAccessException(); }
    }
    /// <summary>
    /// A folder passes only if it exists, is not a reparse point and is owned by the current user.
    /// No Allow rule, explicit or inherited, may grant any writer right to an identity outside the
    /// three listed. Deny rules are not examined. The updates root must also have inheritance
    /// disabled.
    /// </summary>
    static void AssertPrivateDirectory(string path){
        if(!Directory.Exists(path) || IsReparse(path)) throw new UnauthorizedAccessException();
        DirectorySecurity acl=Directory.GetAccessControl(path); SecurityIdentifier currentUser=WindowsIdentity.GetCurrent().User; SecurityIdentifier owner=(SecurityIdentifier)acl.GetOwner(typeof(SecurityIdentifier));
        if(!owner.Equals(currentUser) || (path.Equals(UpdatesRoot(), StringComparison.OrdinalIgnoreCase) && !acl.AreAccessRulesProtected)) throw new UnauthorizedAccessException();
        FileSystemRights writerRights=FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
        foreach(FileSystemAccessRule rule in acl.GetAccessRules(true,true,typeof(SecurityIdentifier))) { SecurityIdentifier identity=(SecurityIdentifier)rule.IdentityReference; if(rule.AccessControlType==AccessControlType.Allow && (rule.FileSystemRights & writerRights)!=0 && !identity.Equals(currentUser) && !identity.Equals(SystemSid) && !identity.Equals(AdministratorsSid)) throw new UnauthorizedAccessException(); }
    }
    /// <summary>
    /// Creates the parent if it is missing and rejects reparse points at the parent, root and
    /// helpers. It replaces the access list of the root, and of helpers if present, with
    /// PrivateAcl. It then re-checks the root so the prepared state matches what update mode
    /// demands.
    /// </summary>
    static void PreparePrivateDirectory(string root){
        string parent=Path.GetDirectoryName(root); if(string.IsNullOrWhiteSpace(parent)) throw new InvalidOperationException();
        if(Directory.Exists(parent)){
            if(IsReparse(parent)) throw new UnauthorizedAccessException();
        } else {
            Directory.CreateDirectory(parent);
        }
        if(Directory.Exists(root)) { if(IsReparse(root)) throw new UnauthorizedAccessException(); }
        // CreateDirectory does nothing when the folder already exists, so this line covers both
        // the new and the existing root.
        Directory.CreateDirectory(root);
        Directory.SetAccessControl(root,PrivateAcl());
        string helpers=Path.Combine(root,"helpers");
        if(Directory.Exists(helpers)){ if(IsReparse(helpers)) throw new UnauthorizedAccessException(); Directory.SetAccessControl(helpers,PrivateAcl()); }
        AssertPrivateDirectory(root);
    }
    /// <summary>
    /// Builds a protected list that drops inherited entries, makes the current user owner, and
    /// grants full control, inherited by subfolders and files, to exactly the three identities
    /// AssertPrivateDirectory tolerates.
    /// </summary>
    static DirectorySecurity PrivateAcl(){ DirectorySecurity acl=new DirectorySecurity(); SecurityIdentifier currentUser=WindowsIdentity.GetCurrent().User; acl.SetAccessRuleProtection(true,false); acl.SetOwner(currentUser);
        foreach(SecurityIdentifier identity in new[]{currentUser,SystemSid,AdministratorsSid}) acl.AddAccessRule(new FileSystemAccessRule(identity,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
        return acl; }
    static void AssertPlainFile(string path){ if(!File.Exists(path) || IsReparse(path)) throw new FileNotFoundException(); }
    /// <summary>
    /// Walks upward from the child, or from its folder when the child is a file, and rejects any
    /// reparse point on the way, the root included. Running out of parents without meeting the root
    /// throws.
    /// </summary>
    static void AssertNoReparse(string root,string child){ if(!IsInside(root,child)) throw new UnauthorizedAccessException(); for(string current=File.Exists(child)?Path.GetDirectoryName(child):child; current!=null; current=Path.GetDirectoryName(current)){ if(IsReparse(current)) throw new UnauthorizedAccessException(); if(current.Equals(root,StringComparison.OrdinalIgnoreCase)) return; } throw new UnauthorizedAccessException(); }
    /// <summary>
    /// Appending a separator keeps the prefix test whole-segment: with root C:\U, C:\U\h\x.exe is
    /// inside but C:\UX\x.exe is not, and the root itself is not inside.
    /// </summary>
    static bool IsInside(string root,string child){ root=FullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; return FullPath(child).StartsWith(root,StringComparison.OrdinalIgnoreCase); }
    static bool IsReparse(string path){ return (File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0; }
    static string FullPath(string path){ return Path.GetFullPath(path); }
    /// <summary>
    /// Accepts exactly 64 lowercase hexadecimal characters, the form Hash produces, so Run's
    /// ordinal comparison needs no case folding.
    /// </summary>
    static bool IsDigest(string value){ if(value==null || value.Length!=64) return false; foreach(char c in value) if(!((c>='0' && c<='9') || (c>='a' && c<='f'))) return false; return true; }
    /// <summary>
    /// BitConverter turns the 32-byte digest into dashed uppercase pairs, 95 characters; removing
    /// the dashes leaves 64 characters, which are then lowercased.
    /// </summary>
    static string Hash(Stream stream){ using(SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant(); }
    static string UpdatesRoot(){ return FullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DrariTor.com","Updates")); }
    /// <summary>
    /// 180000 ms is three minutes.
    /// </summary>
    static int ShutdownTimeout(){ return 180000; }
    /// <summary>
    /// 1800000 ms is the 30-minute limit named in InstallAndReopen's log message.
    /// </summary>
    static int InstallerTimeout(){ return 1800000; }
    /// <summary>
    /// French text is chosen only for "fr"; any other value gets English. A display failure is
    /// logged, not thrown.
    /// </summary>
    static void Alert(string language,string english,string french){ string text=language=="fr" ? french : english; try { MessageBox(IntPtr.Zero,text,Title,0x00000030|0x00010000); } catch { SafeLog("The localized update warning could not be displayed."); } }
    /// <summary>
    /// WriteAllText replaces the file, so only the latest message is kept, prefixed with a UTC
    /// round-trip timestamp. Every error is swallowed, so logging never ends the run.
    /// </summary>
    static void SafeLog(string message){ try { string directory=UpdatesRoot(); Directory.CreateDirectory(directory); File.WriteAllText(Path.Combine(directory,"last-update.log"),DateTimeOffset.UtcNow.ToString("O")+" "+message+Environment.NewLine); } catch {} }
    static class WinTrust {
        [DllImport("wintrust.dll",ExactSpelling=true,CharSet=CharSet.Unicode,SetLastError=true)] static extern int WinVerifyTrust(IntPtr window,[MarshalAs(UnmanagedType.LPStruct)] Guid action,Data data);
        static readonly Guid Action=new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        internal static int DataSize{ get{ return Marshal.SizeOf(typeof(Data)); } }
        /// <summary>
        /// Runs only in a 64-bit process where Data marshals to 80 bytes: the size int plus 4
        /// padding (8), two pointers (16), two uints (8), a uint plus padding (8), a pointer (8), a
        /// uint plus padding (8), two pointers (16), two uints (8). Reordering or changing a field
        /// breaks this check. The nested using disposes data first, then file.
        /// </summary>
        internal static int Verify(string path){ if(IntPtr.Size != 8 || DataSize != 80) throw new InvalidOperationException("Unexpected WINTRUST_DATA layout."); using(FileInfo file=new FileInfo(path)) using(Data data=new Data(file)) return WinVerifyTrust(new IntPtr(-1),Action,data); }
        [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
        sealed class FileInfo : IDisposable {
            /// <summary>
            /// Field order and types define the unmanaged layout that Data copies into native
            /// memory.
            /// </summary>
            public int size=Marshal.SizeOf(typeof(FileInfo)); public IntPtr filePath; public IntPtr file=IntPtr.Zero; public IntPtr knownSubject=IntPtr.Zero;
            public FileInfo(string path){ filePath=Marshal.StringToCoTaskMemUni(path); }
            public void Dispose(){ if(filePath!=IntPtr.Zero){ Marshal.FreeCoTaskMem(filePath); filePath=IntPtr.Zero; } }
        }
        [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
        sealed class Data : IDisposable {
            public int size=Marshal.SizeOf(typeof(Data));
            public IntPtr policy=IntPtr.Zero;
            public IntPtr sip=IntPtr.Zero;
            public uint ui=2;
            public uint revocation=1;
            public uint union=1;
            public IntPtr fileInfo;
            public uint stateAction;
            public IntPtr state=IntPtr.Zero;
            public IntPtr url=IntPtr.Zero;
            public uint flags=0x00000040;
            public uint context;
            /// <summary>
            /// Copies the fields, including the path pointer, into newly allocated native memory;
            /// the path string itself stays owned by FileInfo.
            /// </summary>
            public Data(FileInfo info){ fileInfo=Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(FileInfo))); Marshal.StructureToPtr(info,fileInfo,false); }
            /// <summary>
            /// Frees only the native copy; FileInfo.Dispose frees the path string separately.
            /// </summary>
            public void Dispose(){ if(fileInfo!=IntPtr.Zero){ Marshal.DestroyStructure(fileInfo,typeof(FileInfo)); Marshal.FreeCoTaskMem(fileInfo); fileInfo=IntPtr.Zero; } }
        }
    }
}
