/*
 * Startup for the WPF setup program. It hooks crash handlers first, then parses command-line
 * switches into static read-only properties that the rest of the app reads. If the process is not
 * elevated and `--noelevate` was not given, it relaunches itself as administrator and exits.
 * `--logfile` is parsed before any crash can be logged, so both the crash log and the script's
 * results go to that same file.
 */
using System.Windows;

namespace Welbera.Setup;

public partial class App : Application
{
    // CLI args
    public static string? UrlOverride { get; private set; }
    public static string? TargetOverride { get; private set; }
    public static string? DbDirOverride { get; private set; }
    public static string? SaPassOverride { get; private set; }  // รหัส sa ของระบบ (ไม่ใส่ = pos)
    public static bool Auto { get; private set; }           // ติดตั้ง/อัปเดตอัตโนมัติ
    public static string? LogFile { get; private set; }     // run_setup.ps1 อ่านผลตรงนี้
    public static bool NoElevate { get; private set; }      // smoke_test ใช้ (อยู่ใน profile ของผู้ใช้)
    public static bool NoFirewall { get; private set; }     // smoke_test: ไม่ตั้ง firewall rule
    public static bool NoIcons { get; private set; }        // smoke_test: ไม่สร้าง shortcut

    // ---- Branch Setup: เชื่อม SQL เดิม (DB+user ถูก DBA สร้างไว้แล้ว) ----
    public static bool BranchMode { get; private set; }
    public static string? BranchServer { get; private set; }
    public static string? BranchDb { get; private set; }
    public static string? BranchUser { get; private set; }
    public static string? BranchPass { get; private set; }

    // --brn: รหัสสาขา (--server/--db/--user/--pass ยังใส่ได้เพื่อกรอกเอง)
    public static string? BranchCode { get; private set; }

    // --testbranches [n]: โหมดทดสอบ — แสดงปุ่ม line-client สาขาปลอม n สาขาในหน้า Mode
    public static int TestBranches { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // กัน setup ตาย “เงียบ ๆ”: จับ exception ไม่ทัน (ทั้งบน UI thread
        // และ background thread) → เขียนไฟล์ก่อนตาย
        DispatcherUnhandledException += (_, ex) =>
        {
            WriteCrash(ex.Exception);
            ex.Handled = true;   // กัน WPF แสดง modal error dialog ค้าง
            Shutdown(1);         // เขียน log แล้วปิดเงียบ ๆ
        };
        // Exceptions on background threads cannot be marked handled here, so they are only logged
        // and the process still terminates.
        AppDomain.CurrentDomain.UnhandledException += (_, ex) => WriteCrash(ex.ExceptionObject as Exception);

        // Matching ignores case because each arg is upper-cased first. Unknown args are skipped,
        // and a repeated switch overwrites the earlier value. A value switch with no following arg
        // fails its `when` guard and is ignored.
        for (var i = 0; i < e.Args.Length; i++)
            switch (e.Args[i].ToUpperInvariant())
            {
                case "--URL" when i + 1 < e.Args.Length: UrlOverride = e.Args[++i]; break;
                case "--TARGET" when i + 1 < e.Args.Length: TargetOverride = e.Args[++i]; break;
                case "--DBDIR" when i + 1 < e.Args.Length: DbDirOverride = e.Args[++i]; break;
                case "--SAPASS" when i + 1 < e.Args.Length: SaPassOverride = e.Args[++i]; break;
                case "/A" or "-A" or "--AUTO": Auto = true; break;
                case "--LOGFILE" when i + 1 < e.Args.Length: LogFile = e.Args[++i]; break;
                case "--NOELEVATE": NoElevate = true; break;
                case "--NOFW": NoFirewall = true; break;
                case "--NOICONS": NoIcons = true; break;
                case "--BRANCH": BranchMode = true; break;
                case "--SERVER" when i + 1 < e.Args.Length: BranchServer = e.Args[++i]; break;
                case "--DB" when i + 1 < e.Args.Length: BranchDb = e.Args[++i]; break;
                case "--USER" when i + 1 < e.Args.Length: BranchUser = e.Args[++i]; break;
                case "--PASS" when i + 1 < e.Args.Length: BranchPass = e.Args[++i]; break;
                case "--BRN" when i + 1 < e.Args.Length: BranchCode = e.Args[++i]; break;
                case "--TESTBRANCHES":
                    // The next arg is consumed even when it is not a number: "--testbranches 3"
                    // gives 3, while "--testbranches x" gives 0 and swallows "x".
                    if (i + 1 < e.Args.Length) TestBranches = int.TryParse(e.Args[++i], out var n) ? n : 0;
                    break;
            }

        // Relaunch through the shell "runas" verb with the same args. Any failure, such as a
        // declined UAC prompt, is swallowed, and this instance still exits with code 0.
        if (!NoElevate && !IsAdmin())
        {
            try
            {
                // Args containing a space are re-quoted, so C:\My Dir is passed on as "C:\My Dir"
                // and stays one argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = Environment.ProcessPath!,
                    Arguments = string.Join(" ", e.Args.Select(a => a.Contains(' ') ? $"\"{a}\"" : a)),
                    UseShellExecute = true,
                    Verb = "runas"
                });
            }
            catch { }
            Shutdown(0);
            return;
        }

        // Only the instance that is already elevated, or runs with `--noelevate`, reaches normal
        // WPF startup.
        base.OnStartup(e);
    }

    static bool IsAdmin()
    {
        // Checks the current process token, so an administrator account running without UAC
        // elevation reports false.
        using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
        return new System.Security.Principal.WindowsPrincipal(id)
            .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }

    static void WriteCrash(Exception? ex)
    {
        try
        {
            // Without `--logfile`, crashes are appended to a fixed file in the temp folder.
            var f = LogFile ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "WelberaSetup_crash.log");
            // Appends rather than overwrites so earlier crash entries are kept. Any write error is
            // swallowed so logging never throws from inside a handler.
            System.IO.File.AppendAllText(f, $"[{DateTime.Now:s}] CRASH: {ex}{Environment.NewLine}");
        }
        catch { }
    }
}
