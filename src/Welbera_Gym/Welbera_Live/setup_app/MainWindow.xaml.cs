/*
 * Runs a WPF installer window with three pages: mode choice, branch connection and step progress.
 * On load it either shows the branch page or looks for an existing local database, then checks an
 * existing install for an update. In auto mode it then runs the matching install path and exits
 * with code 0 or 1. Both install paths are lists of Step records that RunStepsAsync runs in order
 * on a worker thread, stopping at the first exception. A branch install needs a successful
 * ConnectAsync first, because that call fills _connection and _branch, which InstallBranchAsync
 * reads.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace Welbera.Setup;

/// <summary>หน้าต่างหลัก: เลือกประเภทเครื่อง → ติดตั้งเครื่องหลัก/เครื่องสาขาทีละขั้น (StepRow) พร้อม log</summary>
public partial class MainWindow : Window
{
    // หนึ่งขั้นตอน: ชื่อ + งาน (รับ progress ดาวน์โหลด คืนสถานะสั้น ๆ)
    record Step(string Name, Func<IProgress<double>, Task<string>> Work);

    /// <summary>
    /// Install folder: the command-line override if one was given, else the fixed default.
    /// </summary>
    readonly string _target = App.TargetOverride ?? @"C:\Welbera";
    readonly SetupEngine _engine;
    /// <summary>
    /// Read once in the constructor; null means nothing is installed here yet, and its BrnId
    /// decides between the main-machine and branch paths.
    /// </summary>
    readonly SetupEngine.ExistingConnection? _existing;
    /// <summary>
    /// Stays null unless an existing install was found, and AutoAsync stops early only on an
    /// explicit false.
    /// </summary>
    bool? _updateAvailable;
    /// <summary>
    /// Page that Back returns to after a failed install; RunStepsAsync replaces it with the page
    /// the install started from.
    /// </summary>
    FrameworkElement _backPage;

    // เครื่องสาขา: ผลการเชื่อมต่อล่าสุด
    SetupEngine.BranchConnection? _connection;
    List<SetupEngine.BranchRow> _branches = [];
    SetupEngine.BranchRow? _branch;
    /// <summary>
    /// True when the SQL server reported by the probe runs on this machine; it turns on server
    /// shortcuts and the backup task for branch installs.
    /// </summary>
    bool _serverIsHere;

    public MainWindow()
    {
        InitializeComponent();
        // Set after InitializeComponent, because the named XAML pages are only assigned there.
        _backPage = PageMode;
        _engine = new SetupEngine
        {
            BaseUrl = App.UrlOverride ?? SetupEngine.DefaultBaseUrl,
            SaPassword = App.SaPassOverride ?? SetupEngine.DefaultSaPassword,
            Log = Log,
        };
        // The override is applied before the text box is filled, so the box shows the folder
        // really used; InstallMainAsync reads the box back.
        if (App.DbDirOverride != null) _engine.DbFileDir = App.DbDirOverride;
        TxtDbDir.Text = _engine.DbFileDir;
        _existing = SetupEngine.ReadExistingConnection(_target);
        if (App.TestBranches > 0)
        {
            BtnTestBranches.Content = $"ทดสอบหน้าเลือกสาขา ({App.TestBranches} สาขา)";
            BtnTestBranches.Visibility = Visibility.Visible;
        }
    }

    async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Branch mode skips the local database probe, since its database lives on the server the
        // user enters.
        if (App.BranchMode) ShowBranchPage();
        else await FindDatabaseAsync();

        if (_existing != null)
        {
            _updateAvailable = await _engine.IsUpdateAvailableAsync(_target);
            // Example: an existing BrnId equal to HeadOfficeBrnId shows the main-machine label;
            // any other value shows the branch label.
            TxtMachineState.Text = $"เครื่องนี้ติดตั้งแล้ว ({(_existing.BrnId == SetupEngine.HeadOfficeBrnId ? "เครื่องหลัก" : "เครื่องสาขา")}) — "
                + (_updateAvailable == true ? "มีเวอร์ชันใหม่ กดติดตั้งเพื่ออัปเดต" : "เป็นเวอร์ชันล่าสุดแล้ว");
            TxtMachineState.Visibility = Visibility.Visible;
        }

        // Runs after the update check so that AutoAsync can see _updateAvailable.
        if (App.Auto) await AutoAsync();
    }

    // ติดตั้ง/อัปเดตอัตโนมัติ ไม่ต้องคลิก — exit code 0 = สำเร็จ, 1 = ไม่สำเร็จ
    async Task AutoAsync()
    {
        if (_updateAvailable == false)
        {
            Log("เป็นเวอร์ชันล่าสุดแล้ว — ไม่ต้องอัปเดต");
            Application.Current.Shutdown(0);
            return;
        }
        bool ok;
        // && binds tighter than ||, so the branch path runs for the branch-mode flag, or for an
        // existing install whose BrnId is not the head office.
        if (App.BranchMode || _existing != null && _existing.BrnId != SetupEngine.HeadOfficeBrnId)
        {
            if (!App.BranchMode) ShowBranchPage(); // เครื่องสาขาเดิม: ใช้การเชื่อมต่อใน connection.json
            // Short-circuit: the install runs only if ConnectAsync succeeded and set _connection
            // and _branch.
            ok = await ConnectAsync() && await InstallBranchAsync();
        }
        else ok = await InstallMainAsync();
        Application.Current.Shutdown(ok ? 0 : 1);
    }

    // instance ของรอบนี้: MSSQLSERVER ถ้ามี ไม่งั้น SQL2022EXPRESS
    static SetupEngine.SqlInstanceInfo? FindInstance()
    {
        var all = SetupEngine.Installed2022Instances();
        // The default instance wins when both exist; the result is null when neither name is among
        // the installed instances.
        return all.Find(i => i.Name.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase))
            ?? all.Find(i => i.Name.Equals(SetupEngine.SqlInstance, StringComparison.OrdinalIgnoreCase));
    }

    // มีฐาน Welbera อยู่แล้ว → ใช้ของเดิม (SetupDatabaseAsync ข้ามการ restore) ไม่ต้องเลือกโฟลเดอร์
    async Task FindDatabaseAsync()
    {
        // With no instance, the folder picker stays enabled so a new database location can be
        // chosen.
        if (FindInstance() is not { } inst) return;
        _engine.ActiveInstance = inst.Name;
        // Both checks must pass; the folder controls are then disabled because the existing
        // database is reused and no files are created.
        if (await _engine.CanConnectSaAsync() && await _engine.DatabaseExistsAsync())
        {
            TxtDbState.Text = $"พบฐานข้อมูล Welbera ใน {inst.Name} แล้ว — ใช้ฐานข้อมูลเดิม ไม่สร้างใหม่";
            TxtDbState.Visibility = Visibility.Visible;
            TxtDbDir.IsEnabled = BtnBrowse.IsEnabled = false;
        }
    }

    Task<bool> InstallMainAsync()
    {
        // The folder is read at click time, so edits made in the box before clicking apply.
        _engine.DbFileDir = TxtDbDir.Text.Trim();
        return RunStepsAsync(PageMode,
            RuntimeStep(),
            new("SQL Server 2022", async dl =>
            {
                if (FindInstance() is not { } inst)
                {
                    await _engine.InstallSqlServerAsync(dl);
                    return $"ติดตั้ง {SetupEngine.SqlInstance} แล้ว";
                }
                // For an existing instance, ActiveInstance is set here, before the later steps
                // run.
                _engine.ActiveInstance = inst.Name;
                // A collation mismatch throws, which stops this step and every step after it.
                if (inst.Collation != SetupEngine.RequiredCollation)
                    throw new InvalidOperationException(
                        $"Collation ของ {inst.Name} คือ {inst.Collation} — ต้องเป็น {SetupEngine.RequiredCollation}");
                // If the sa login fails, the password is reset through Windows authentication
                // before going on.
                if (!await _engine.CanConnectSaAsync()) await _engine.ResetSaViaWindowsAuthAsync();
                return $"ใช้ {inst.Name} ที่มีอยู่";
            }),
            new("SQL Management Studio", async dl =>
            {
                if (SetupEngine.SsmsInstalled()) return "มีอยู่แล้ว";
                await _engine.InstallSsmsAsync(dl);
                return "ติดตั้งแล้ว";
            }),
            AppFilesStep(),
            new("ฐานข้อมูล", async _ =>
            {
                await _engine.SetupDatabaseAsync(_target);
                return "พร้อมใช้งาน";
            }),
            new("เครือข่าย / Firewall", async _ =>
            {
                if (App.NoFirewall) return "ข้าม (--nofw)";
                await _engine.EnableNetworkAsync();
                return "ตั้งแล้ว";
            }),
            ShortcutStep(serverTools: true),
            BackupStep(serverIsHere: true));
    }

    Task<bool> InstallBranchAsync()
    {
        // Captured before the steps start, so the connection.json step writes the branch as it was
        // at the click.
        var (connection, branch) = (_connection!, _branch!);
        return RunStepsAsync(PageBranch,
            RuntimeStep(),
            AppFilesStep(),
            new("connection.json", _ =>
            {
                _engine.WriteConnectionJson(_target, connection, branch.Id);
                return Task.FromResult($"สาขา {branch.Display}");
            }),
            ShortcutStep(_serverIsHere),
            BackupStep(_serverIsHere));
    }

    Step RuntimeStep() => new(".NET 9 Desktop Runtime", async dl =>
    {
        if (SetupEngine.HasDotnet9Desktop()) return "มีอยู่แล้ว";
        await _engine.InstallRuntimeAsync(dl);
        return "ติดตั้งแล้ว";
    });

    Step AppFilesStep() => new("ไฟล์โปรแกรม", async dl =>
    {
        await _engine.InstallAppFilesAsync(_target, dl);
        return "ติดตั้งแล้ว";
    });

    // shortcut สร้างผ่าน COM บน UI thread (STA)
    Step ShortcutStep(bool serverTools) => new("Shortcut", _ =>
    {
        if (App.NoIcons) return Task.FromResult("ข้าม (--noicons)");
        // Invoke blocks the worker thread until the shortcuts exist, so "done" is reported only
        // afterwards.
        Dispatcher.Invoke(() => _engine.CreateShortcuts(_target, serverTools));
        return Task.FromResult("สร้างแล้ว");
    });

    Step BackupStep(bool serverIsHere) => new("สำรองข้อมูลอัตโนมัติ", async _ =>
    {
        if (!serverIsHere) return "ข้าม (ฐานข้อมูลอยู่เครื่องอื่น)";
        await _engine.InstallBackupTaskAsync(_target);
        return "เสร็จ";
    });

    // รันทีละขั้นนอก UI thread: Running → Done หรือ Error (จบการติดตั้ง แล้วกลับไปแก้ที่หน้าเดิมได้)
    async Task<bool> RunStepsAsync(FrameworkElement from, params Step[] steps)
    {
        // Every row is built up front, so the whole step list is visible before the first step
        // runs.
        var rows = steps.Select(s => new StepRow(s.Name)).ToList();
        StepsPanel.Children.Clear();
        rows.ForEach(r => StepsPanel.Children.Add(r.Root));
        // Back is hidden while the steps run and shown again only when a step fails.
        BtnBack.Visibility = Visibility.Collapsed;
        _backPage = from;
        Show(PageSteps);

        var ok = await Task.Run(async () =>
        {
            for (var i = 0; i < steps.Length; i++)
            {
                rows[i].Running("กำลังดำเนินการ...");
                try
                {
                    // Each step gets its own DownloadProgress, so percentages land on that step's
                    // row.
                    var status = await steps[i].Work(new DownloadProgress(rows[i]));
                    rows[i].Done(status);
                    Log($"{steps[i].Name}: {status}");
                }
                catch (Exception ex)
                {
                    rows[i].Error(ex.Message);
                    Log($"ติดตั้งไม่สำเร็จ — {steps[i].Name}: {ex.Message}");
                    // The first failure ends the loop; later rows stay in their initial state.
                    return false;
                }
            }
            Log("ติดตั้งเสร็จสมบูรณ์");
            return true;
        });
        if (!ok) BtnBack.Visibility = Visibility.Visible;
        return ok;
    }

    // % ดาวน์โหลดขึ้นที่ StepRow ทันที (Progress<T> ส่งทีหลัง อาจทับสถานะ Done)
    sealed class DownloadProgress(StepRow row) : IProgress<double>
    {
        /// <summary>
        /// P0 formats the fraction as a whole percent, e.g. 0.42 becomes 42 percent.
        /// </summary>
        public void Report(double value) => row.Running($"ดาวน์โหลด {value:P0}");
    }

    // ---------- เครื่องสาขา ----------

    // ช่องเชื่อมต่อ: จาก option ก่อน ไม่มี → จาก connection.json เดิม; ชื่อฐานว่าง → Welbera
    void ShowBranchPage()
    {
        var old = _existing?.Connection;
        // Priority for each field: command-line option, then the old connection.json, then empty.
        TxtServer.Text = App.BranchServer ?? old?.Server ?? "";
        var db = App.BranchDb ?? old?.Database;
        TxtDb.Text = string.IsNullOrWhiteSpace(db) ? SetupEngine.DbName : db;
        TxtUser.Text = App.BranchUser ?? old?.User ?? "";
        TxtPass.Password = App.BranchPass ?? old?.Password ?? "";
        Show(PageBranch);
    }

    async Task<bool> ConnectAsync()
    {
        TxtBranchMsg.Text = "";
        // The branch panel and install button stay hidden until a connection succeeds, so a failed
        // attempt cannot be followed by an install.
        PanelBranch.Visibility = BtnInstallBranch.Visibility = Visibility.Collapsed;
        try
        {
            // Takes the first blank field in display order; when none is blank, FirstOrDefault
            // returns a default tuple whose name is null.
            var empty = new[] { ("เซิร์ฟเวอร์ SQL", TxtServer.Text), ("ฐานข้อมูล", TxtDb.Text), ("ผู้ใช้", TxtUser.Text), ("รหัสผ่าน", TxtPass.Password) }
                .FirstOrDefault(f => string.IsNullOrWhiteSpace(f.Item2)).Item1;
            if (empty != null) throw new InvalidOperationException($"กรุณากรอก{empty}");

            // Server, database and user are trimmed but the password is kept exactly as typed.
            var c = new SetupEngine.BranchConnection(TxtServer.Text.Trim(), TxtDb.Text.Trim(), TxtUser.Text.Trim(), TxtPass.Password);
            Log($"กำลังเชื่อมต่อ {c.Server} / {c.Database}...");
            var probe = await SetupEngine.ProbeBranchDatabaseAsync(c);
            var required = await _engine.RequiredDbVersionAsync();
            // If required is null, the lifted comparison is false and the version check passes.
            if (probe.DbVersion > required)
                throw new InvalidOperationException(
                    $"ชุดติดตั้งนี้เก่ากว่าฐานข้อมูล (ฐานข้อมูลเวอร์ชัน {probe.DbVersion}, ชุดติดตั้งรองรับถึง {required}) — กรุณาใช้ชุดติดตั้งล่าสุด");
            if (probe.Branches.Count == 0) throw new InvalidOperationException($"ไม่พบสาขาในฐานข้อมูล {c.Database}");

            // ChooseBranch may throw; it runs before any field is assigned, so a failure leaves
            // the previous connection state intact.
            _branch = ChooseBranch(probe.Branches);
            (_connection, _branches) = (c, probe.Branches);
            _serverIsHere = string.Equals(probe.ServerMachine, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            TxtBranch.Text = _branch.Display;
            PanelBranch.Visibility = BtnInstallBranch.Visibility = Visibility.Visible;
            Log($"เชื่อมต่อแล้ว — สาขา {_branch.Display}");
            return true;
        }
        catch (Exception ex)
        {
            TxtBranchMsg.Text = ex.Message;
            Log($"เชื่อมต่อไม่สำเร็จ: {ex.Message}");
            return false;
        }
    }

    // สาขา: --brn (ไม่สนตัวพิมพ์) → BrnId ใน connection.json เดิม → รายการแรก (อัตโนมัติ + หลายสาขา ต้องมี --brn)
    SetupEngine.BranchRow ChooseBranch(List<SetupEngine.BranchRow> branches)
    {
        if (App.BranchCode != null)
            return branches.Find(b => b.Code.Equals(App.BranchCode, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"ไม่พบสาขารหัส {App.BranchCode} ในฐานข้อมูลนี้");
        // With no existing install, nothing matches and the code falls through.
        if (branches.Find(b => b.Id == _existing?.BrnId) is { } stored) return stored;
        // Auto mode refuses to guess when there are several branches and no code or stored id
        // matched.
        if (App.Auto && branches.Count > 1)
            throw new InvalidOperationException($"ฐานข้อมูลนี้มี {branches.Count} สาขา — กรุณาระบุรหัสสาขาด้วย --brn");
        // With one branch, or in interactive use, the first branch is taken; the user can change
        // it through the picker.
        return branches[0];
    }

    // ---------- ปุ่ม ----------

    async void BtnMain_Click(object sender, RoutedEventArgs e) => await InstallMainAsync();
    void BtnBranch_Click(object sender, RoutedEventArgs e) => ShowBranchPage();
    async void BtnConnect_Click(object sender, RoutedEventArgs e) => await ConnectAsync();
    async void BtnInstallBranch_Click(object sender, RoutedEventArgs e) => await InstallBranchAsync();
    void BtnBack_Click(object sender, RoutedEventArgs e) => Show(_backPage);
    void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    void BtnPick_Click(object sender, RoutedEventArgs e)
    {
        if (BranchPickWindow.Pick(this, _branches, _branch!) is not { } picked) return; // ยกเลิก → ใช้สาขาเดิม
        _branch = picked;
        TxtBranch.Text = picked.Display;
    }

    // --testbranches n: ลองหน้าเลือกสาขากับสาขาปลอม n สาขา — ไม่เชื่อมต่อ ไม่ติดตั้ง
    void BtnTestBranches_Click(object sender, RoutedEventArgs e)
    {
        // Example: n = 3 gives ids 1 to 3 with codes T001, T002 and T003; fake[0] exists because
        // the button is only shown when n > 0.
        var fake = Enumerable.Range(1, App.TestBranches)
            .Select(i => new SetupEngine.BranchRow(i, $"T{i:000}", $"สาขาทดสอบ {i}")).ToList();
        var picked = BranchPickWindow.Pick(this, fake, fake[0]);
        Log(picked is null ? "ทดสอบ: ยกเลิกการเลือกสาขา" : $"ทดสอบ: เลือกสาขา {picked.Display}");
    }

    void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "เลือกโฟลเดอร์เก็บฐานข้อมูล" };
        if (dlg.ShowDialog(this) == true) TxtDbDir.Text = dlg.FolderName;
    }

    void Show(FrameworkElement page)
    {
        // Exactly one page is visible after each call.
        foreach (var p in new FrameworkElement[] { PageMode, PageBranch, PageSteps })
            p.Visibility = p == page ? Visibility.Visible : Visibility.Collapsed;
    }

    // log: กล่องในหน้าต่าง + ไฟล์ --logfile (รูปแบบเดียวกับ App.WriteCrash)
    void Log(string text)
    {
        // Invoke lets worker-thread steps write to the TextBox; because the call is synchronous,
        // lines keep their order.
        Dispatcher.Invoke(() =>
        {
            TxtLog.AppendText(text + Environment.NewLine);
            TxtLog.ScrollToEnd();
        });
        if (App.LogFile == null) return;
        // File errors are swallowed so logging can never fail an install; "s" gives a sortable
        // local timestamp.
        try { File.AppendAllText(App.LogFile, $"[{DateTime.Now:s}] {text}{Environment.NewLine}"); }
        catch { }
    }

    void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs the left button held down, hence the state check.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
