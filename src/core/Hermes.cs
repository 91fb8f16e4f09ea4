/*
 * Inspects a Hermes home folder and runs the hermes command against it. Detect reads the folder
 * through Snapshot and Configuration and reports its state as text, without throwing. Test runs a
 * one-question chat through the command found on PATH, with HERMES_HOME pointed at the chosen
 * folder.
 */
using System.Diagnostics;

namespace Assistant.Core;

public static class Hermes
{
    public static string DefaultHome => Environment.GetEnvironmentVariable("HERMES_HOME") is { Length: > 0 } home ? home : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".hermes");
    /// <summary>
    /// PATH folders are checked in order, and each folder tries hermes.exe, hermes.cmd and hermes
    /// before the next folder is checked.
    /// </summary>
    static string? Command() => (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
        .SelectMany(folder => new[] { "hermes.exe", "hermes.cmd", "hermes" }.Select(name => Path.Combine(folder, name))).FirstOrDefault(File.Exists);
    public static string Detect(string home)
    {
        var command = Command() is null ? "hermes 命令：未找到。" : "hermes 命令：已找到。";
        try
        {
            var found = Snapshot.Read(home); var model = Configuration.Map(Configuration.Load(found.Config), "model");
            string Get(string key) => model.Children.TryGetValue(key, out var value) ? value.ToString() : "未设置";
            return $"目录：{found.Home}\nconfig.yaml：{(found.Config is null ? "缺失" : "存在")}；.env：{(found.Env is null ? "缺失" : "存在")}\n"
                + $"当前模型：provider={Get("provider")}，default={Get("default")}，base_url={Get("base_url")}\nOPENAI_API_KEY：{(Configuration.Key.IsMatch(found.Env ?? "") ? "已设置" : "未设置")}；{command}";
        }
        catch (Exception e) { return (e is InvalidOperationException ? e.Message : "无法读取该目录的配置。") + command; }
    }
    public static async Task<string> Test(string home, CancellationToken ct)
    {
        var info = new ProcessStartInfo(Command() ?? throw new InvalidOperationException("未找到 Hermes：PATH 中没有 hermes 命令。")) { RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        foreach (var argument in new[] { "chat", "-q", "请只回复：你好", "-Q" }) info.ArgumentList.Add(argument);
        info.Environment["HERMES_HOME"] = home;
        // The linked source ends the run after 60 seconds or when the caller cancels, whichever
        // happens first.
        using var process = Process.Start(info)!; using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(60));
        // Both streams are read before waiting for exit, so a full output pipe cannot stall the
        // process.
        var output = process.StandardOutput.ReadToEndAsync(timeout.Token); var error = process.StandardError.ReadToEndAsync(timeout.Token);
        // On timeout or cancel, the whole process tree is killed before the exception is passed
        // on.
        try { await process.WaitForExitAsync(timeout.Token); } catch (OperationCanceledException) { process.Kill(true); throw; }
        var answer = (await output).Trim();
        // A pass needs both exit code 0 and non-blank standard output; otherwise the error carries
        // the exit code and the first stderr line.
        if (process.ExitCode == 0 && answer.Length > 0) return $"Hermes 聊天：通过，返回有效文字（{answer.Length} 字符）。";
        throw new InvalidOperationException($"Hermes 聊天未通过，退出码 {process.ExitCode}：{(await error).Trim().Split('\n')[0]}");
    }
}
