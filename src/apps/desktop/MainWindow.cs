/*
 * Runs a connect, preview, apply, test and restore workflow that points a Hermes configuration at
 * a NewAPI endpoint. Connecting fetches the model list, which checks the address and token and
 * fills four model pickers. Preview builds a plan from a snapshot of the target folder plus the
 * current choices, and Apply writes that plan and keeps the backup that Restore consumes. Any
 * input edit drops the client and the plan, so stale settings can't be applied. Async handlers go
 * through Run and synchronous ones through Execute, and both refuse work while busy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Assistant.Core;

namespace Assistant.App;

public partial class MainWindow : Window
{
    readonly bool demo; readonly string? demoHome;
    /// <summary>
    /// client is set only after a successful model fetch. backup and backupHome remember the most
    /// recent apply, and appliedHome is what enables the Hermes test.
    /// </summary>
    NewApi? client; Plan? plan; string? backup, backupHome, appliedHome;
    /// <summary>
    /// busy blocks overlapping operations, closing stops UI updates after the window closes, and
    /// operation is the cancellation source of the current async run.
    /// </summary>
    bool busy, ready, closing; CancellationTokenSource? operation;
    public MainWindow()
    {
        InitializeComponent();
        var args = Environment.GetCommandLineArgs();
        demo = args.Contains("--demo");
        if (demo)
        {
            // The demo home sits beside the executable and is populated by Demo.Create before it
            // is shown.
            demoHome = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "demo-hermes"));
            Demo.Create(demoHome);
            HomeBox.Text = demoHome; AddressBox.Text = "https://demo.example.invalid"; TokenBox.Password = "demo-token-only";
            HomeBox.IsReadOnly = AddressBox.IsReadOnly = true; TokenBox.IsEnabled = false;
            ModeLabel.Text = "模拟模式 · 所有请求为本地模拟，只修改程序旁的 demo-hermes 文件夹。";
        }
        else HomeBox.Text = Hermes.DefaultHome;
        // ready is set only after the boxes are filled, so handlers that check it ignore
        // setup-time changes.
        ready = true; Detection.Text = Hermes.Detect(HomeBox.Text);
        Closed += (_, _) => { closing = true; operation?.Cancel(); client?.Dispose(); };
    }
    void Changed(object sender, RoutedEventArgs e)
    {
        // Edits are ignored while busy, because the inputs are disabled then anyway.
        if (!ready || busy) return;
        client?.Dispose(); client = null; plan = null; appliedHome = null;
        foreach (var box in new ComboBox[] { ModelBox, TitleBox, ReferenceBox, AggregatorBox }) box.ItemsSource = null;
        Invalidate();
    }
    void Invalidate()
    {
        plan = null;
        // Controls may not exist yet if this runs during initialization, so it stops before
        // touching them.
        if (ApplyButton is null) return;
        ApplyButton.IsEnabled = false; PreviewBox.Text = "设置已变化，请重新预览。";
        PreviewButton.IsEnabled = client is not null && !busy; ApiTestButton.IsEnabled = client is not null && !busy; HermesTestButton.IsEnabled = appliedHome is not null && !busy;
    }
    void SelectionChanged(object sender, SelectionChangedEventArgs e) { if (ready) Invalidate(); }
    void MoaChanged(object sender, RoutedEventArgs e) { if (MoaPanel is not null) MoaPanel.IsEnabled = MoaCheck.IsChecked == true; if (ready) Invalidate(); }
    void DetectClick(object sender, RoutedEventArgs e) => Execute(() => Detection.Text = Hermes.Detect(Target()));
    /// <summary>
    /// Path.GetFullPath throws on empty or invalid text. In demo mode any path other than demoHome
    /// (compared case-insensitively) is rejected; both errors reach Failure.
    /// </summary>
    string Target() { var value = Path.GetFullPath(HomeBox.Text.Trim()); if (demo && !string.Equals(value, demoHome, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("模拟模式只能操作指定的 demo-hermes 目录。"); return value; }
    void OpenSiteClick(object sender, RoutedEventArgs e) => Execute(() =>
    {
        if (demo) { Log("模拟模式：不会打开网站。"); return; }
        Process.Start(new ProcessStartInfo(new Uri(NewApi.Normalize(AddressBox.Text).GetLeftPart(UriPartial.Authority)).ToString()) { UseShellExecute = true });
    });
    async void ConnectClick(object sender, RoutedEventArgs e) => await Run(async ct =>
    {
        // The old connection is cleared first, so a failed connect leaves no client and disabled
        // actions.
        client?.Dispose(); client = null; appliedHome = null; Invalidate();
        foreach (var box in new ComboBox[] { ModelBox, TitleBox, ReferenceBox, AggregatorBox }) box.ItemsSource = null;
        Log("正在验证连接与模型列表…");
        // Demo mode ignores the boxes and uses the fixed address, token and local handler.
        var candidate = new NewApi(demo ? "https://demo.example.invalid" : AddressBox.Text, demo ? "demo-token-only" : TokenBox.Password, demo ? Demo.Handler() : null);
        try
        {
            var names = await candidate.Models(ct);
            // client is assigned only after success. On failure the catch disposes the candidate
            // and rethrows to Run.
            client = candidate;
            foreach (var box in new ComboBox[] { ModelBox, TitleBox, ReferenceBox, AggregatorBox }) { box.ItemsSource = names; box.SelectedIndex = 0; }
            // The first name containing "minimax" (ignoring case), if any, replaces the first-item
            // default in all four pickers.
            var preferred = names.FirstOrDefault(m => m.Contains("minimax", StringComparison.OrdinalIgnoreCase)); if (preferred is not null) foreach (var box in new ComboBox[] { ModelBox, TitleBox, ReferenceBox, AggregatorBox }) box.SelectedItem = preferred;
            Log($"模型列表：通过，共 {names.Count} 个；聊天：未测试；Hermes：未测试；标题和 MOA：未测试。");
        }
        catch { candidate.Dispose(); throw; }
    });
    /// <summary>
    /// A picker with no selection contributes an empty string.
    /// </summary>
    Choices Choices() => new(demo ? "https://demo.example.invalid" : AddressBox.Text, demo ? "demo-token-only" : TokenBox.Password, ModelBox.SelectedItem as string ?? "", TitleBox.SelectedItem as string ?? "", MoaCheck.IsChecked == true, ReferenceBox.SelectedItem as string ?? "", AggregatorBox.SelectedItem as string ?? "");
    void PreviewClick(object sender, RoutedEventArgs e) => Execute(() =>
    {
        if (client is null) throw new InvalidOperationException("请先验证连接。");
        // The snapshot is read now, so the plan reflects the files as they were at preview time.
        plan = Configuration.Preview(Snapshot.Read(Target()), Choices()); PreviewBox.Text = plan.Summary; ApplyButton.IsEnabled = true; Log("预览已生成，尚未写入文件。");
    });
    void ApplyClick(object sender, RoutedEventArgs e) => Execute(() =>
    {
        if (plan is null) throw new InvalidOperationException("请重新预览。");
        if (MessageBox.Show(this, "将按预览修改所选 Hermes 配置，并备份 config.yaml 与 .env。备份包含令牌，请妥善保管。继续？", "应用预览", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // plan is cleared, so applying again needs a fresh preview. The home is recorded so
        // Restore and the Hermes test target the folder that was written.
        backup = Configuration.Apply(plan); backupHome = plan.Before.Home; appliedHome = backupHome; plan = null; ApplyButton.IsEnabled = false; RestoreButton.IsEnabled = true; HermesTestButton.IsEnabled = true;
        Log("配置写入及读回验证：通过。已创建备份；聊天：未测试。运行中的 Hermes 可能需自行重启；桌面固定选择需手动切回日常模型。");
    });
    void RestoreClick(object sender, RoutedEventArgs e) => Execute(() =>
    {
        if (backup is null || backupHome is null) throw new InvalidOperationException("本次没有可恢复的备份。");
        if (MessageBox.Show(this, "恢复本次应用前的配置与凭据？如果之后有其他修改，将拒绝覆盖。", "恢复备份", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // backup is cleared after restoring, so each apply can be restored at most once.
        Configuration.Restore(backup, backupHome); backup = null; appliedHome = null; RestoreButton.IsEnabled = false; Invalidate(); Log("恢复：通过，已还原本次修改前的原始文件。");
    });
    async void ApiTestClick(object sender, RoutedEventArgs e) => await Run(async ct =>
    {
        if (client is null) throw new InvalidOperationException("请先连接。"); Log("正在发送短聊天测试…");
        // Only the reply length is logged, not its content.
        var reply = await client.Chat(ModelBox.SelectedItem as string ?? "", ct); Log($"NewAPI 聊天：通过，返回有效文字（{reply.Length} 字符）。标题及 MOA：未测试。");
    });
    async void HermesTestClick(object sender, RoutedEventArgs e) => await Run(async ct =>
    {
        if (demo) { Log("Hermes 聊天：未测试。模拟模式没有调用真实 Hermes。"); return; }
        if (appliedHome is null) throw new InvalidOperationException("请先应用配置。"); Log("正在测试 Hermes 聊天（最多 60 秒）…"); Log(await Hermes.Test(appliedHome, ct));
    });
    /// <summary>
    /// The export is written as UTF-8 without a byte order mark, prefixed by a version line and, in
    /// demo mode, a mode line.
    /// </summary>
    void ExportClick(object sender, RoutedEventArgs e) => Execute(() => { var dialog = new SaveFileDialog { FileName = "Hermes检测结果.txt", Filter = "文本文件|*.txt" }; if (dialog.ShowDialog(this) == true) File.WriteAllText(dialog.FileName, "Hermes 配置助手 0.1.1\n" + (demo ? "模拟模式\n" : "") + Results.Text, new UTF8Encoding(false)); });
    void CancelClick(object sender, RoutedEventArgs e) => operation?.Cancel();
    async Task Run(Func<CancellationToken, Task> action)
    {
        // The busy check and flag make a second click during a run a no-op.
        if (busy) return; busy = true; operation = new CancellationTokenSource(); SetInputsEnabled(false);
        // The source is disposed in every case. After closing, errors are not logged and inputs
        // are not re-enabled.
        try { await action(operation.Token); } catch (Exception e) { if (!closing) Failure(e); } finally { operation.Dispose(); operation = null; busy = false; if (!closing) SetInputsEnabled(true); }
    }
    void SetInputsEnabled(bool value)
    {
        foreach (var control in new Control[] { HomeBox, AddressBox, TokenBox, ModelBox, TitleBox, ReferenceBox, AggregatorBox, MoaCheck, ConnectButton }) control.IsEnabled = value;
        if (demo) TokenBox.IsEnabled = false;
        // The reference and aggregator pickers stay off unless MOA is checked. Cancel is enabled
        // only while inputs are disabled, i.e. during a run.
        var moa = value && MoaCheck.IsChecked == true; AggregatorBox.IsEnabled = ReferenceBox.IsEnabled = moa; CancelButton.IsEnabled = !value;
        PreviewButton.IsEnabled = ApiTestButton.IsEnabled = value && client is not null; ApplyButton.IsEnabled = value && plan is not null; RestoreButton.IsEnabled = value && backup is not null; HermesTestButton.IsEnabled = value && appliedHome is not null;
    }
    void Execute(Action action)
    {
        // Synchronous work runs to completion with no cancellation token.
        if (busy) return; try { action(); } catch (Exception e) { Failure(e); }
    }
    void Failure(Exception e)
    {
        // Checking ToString covers inner exceptions, so a certificate or authentication failure
        // nested in an HttpRequestException gets the certificate message.
        // InvalidOperationException messages are shown as written, and everything else gets a
        // generic message.
        var message = e is HttpRequestException ? (e.ToString().Contains("Authentication", StringComparison.OrdinalIgnoreCase) || e.ToString().Contains("certificate", StringComparison.OrdinalIgnoreCase) ? "HTTPS 证书验证失败。请使用受信任的证书；本助手不会关闭验证。" : "无法连接服务，请检查网络、地址和证书。") : e is OperationCanceledException ? "请求已取消或超时。" : e is InvalidOperationException ? e.Message : "操作失败，未确认成功。请检查文件权限、格式或配置兼容性。";
        // Any occurrence of the current token in the message is masked before logging.
        if (!string.IsNullOrEmpty(TokenBox.Password)) message = message.Replace(TokenBox.Password, "[令牌已隐藏]"); Log("失败：" + message);
    }
    /// <summary>
    /// Status shows only the latest line, while Results keeps a timestamped history that Export
    /// saves.
    /// </summary>
    void Log(string text) { if (demo) text = "[模拟] " + text; Status.Text = text; Results.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + text + "\n"); Results.ScrollToEnd(); }
}
