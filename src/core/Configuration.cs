/*
 * Builds new config.yaml and .env texts for a Hermes home folder from the gateway choices, writes
 * them with a backup, and can undo that write. Snapshot.Read captures both files as text, with
 * null for a missing file. Preview edits a YAML tree and the env text in memory only and returns a
 * Plan. Apply writes that Plan and returns a timestamped backup folder, and Restore depends on the
 * applied- copies that Apply leaves there.
 */
using System.Text.RegularExpressions;
using YamlDotNet.RepresentationModel;

namespace Assistant.Core;

public sealed record Choices(string Address, string Token, string Model, string TitleModel, bool Moa, string Reference, string Aggregator);

public sealed record Snapshot(string Home, string? Config, string? Env)
{
    public static Snapshot Read(string home)
    {
        // The path is made absolute first, so the Home kept in the Snapshot and every path later
        // combined from it are absolute.
        home = Path.GetFullPath(home);
        if (!Directory.Exists(home)) throw new InvalidOperationException("Hermes 目录不存在，请检查路径。");
        return new(home, Configuration.Text(Path.Combine(home, "config.yaml")), Configuration.Text(Path.Combine(home, ".env")));
    }
}

public sealed record Plan(Snapshot Before, string Config, string Env, string Summary);

public static class Configuration
{
    static readonly string[] Files = ["config.yaml", ".env"];
    /// <summary>
    /// Multiline lets ^ match at any line start, so the key is found anywhere in .env, and the
    /// value stops before \r, so a CRLF ending is not captured.
    /// </summary>
    internal static readonly Regex Key = new(@"^OPENAI_API_KEY=[^\r\n]*", RegexOptions.Multiline);
    internal static string? Text(string path) => File.Exists(path) ? File.ReadAllText(path) : null;
    internal static YamlMappingNode Load(string? yaml)
    {
        var stream = new YamlStream(); stream.Load(new StringReader(yaml ?? ""));
        // An empty text, or a root that is not a mapping, yields a new empty mapping, so callers
        // always get a node they can edit.
        return stream.Documents.FirstOrDefault()?.RootNode as YamlMappingNode ?? new();
    }
    internal static YamlMappingNode Map(YamlMappingNode parent, string key)
    {
        // A missing key, or a value that is not a mapping, is replaced in the parent by a new
        // empty mapping, so this call changes the parent.
        if (parent.Children.TryGetValue(key, out var node) && node is YamlMappingNode map) return map;
        parent.Children[key] = map = new(); return map;
    }
    public static Plan Preview(Snapshot before, Choices choices)
    {
        if (choices.Model.Length == 0 || choices.TitleModel.Length == 0) throw new InvalidOperationException("请选择主模型和标题模型。");
        if (choices.Moa && (choices.Reference.Length == 0 || choices.Aggregator.Length == 0)) throw new InvalidOperationException("启用 MOA 时请选择参考模型和聚合模型。");
        var url = NewApi.V1(choices.Address); var lines = new List<string> { $"Hermes 目录：{before.Home}" };
        var root = Load(before.Config); var auxiliary = Map(root, "auxiliary");
        void Set(YamlMappingNode map, string path, string name, YamlNode value)
        {
            // A summary line is added only when the printed old and new values differ; the regex
            // rewrites printed "{ key, value }" pairs as "key: value".
            string old = map.Children.TryGetValue(name, out var node) ? node.ToString() : "（无）", now = value.ToString();
            if (old != now) lines.Add(Regex.Replace($"{path}.{name}：{old} → {now}", @"\{ ([^{},]+), ([^{}]*) \}", "$1: $2"));
            map.Children[name] = value;
        }
        YamlMappingNode Route(string model) => new() { { "provider", "custom" }, { "model", model }, { "base_url", url } };
        foreach (var (map, path, key, model) in new[] { (Map(root, "model"), "model", "default", choices.Model), (Map(auxiliary, "title_generation"), "auxiliary.title_generation", "model", choices.TitleModel) })
        {
            Set(map, path, "provider", "custom"); Set(map, path, key, model); Set(map, path, "base_url", url);
        }
        if (choices.Moa)
        {
            var moa = Map(auxiliary, "moa");
            Set(moa, "auxiliary.moa", "reference_models", new YamlSequenceNode(Route(choices.Reference))); Set(moa, "auxiliary.moa", "aggregator_model", Route(choices.Aggregator));
            // An existing toolsets sequence is edited in place; when it is absent or not a
            // sequence, a new list starting with hermes-cli is used.
            var toolsets = root.Children.TryGetValue("toolsets", out var node) && node is YamlSequenceNode list ? list : new YamlSequenceNode(new YamlScalarNode("hermes-cli"));
            if (!toolsets.Children.Contains(new YamlScalarNode("moa"))) { toolsets.Add("moa"); root.Children["toolsets"] = toolsets; lines.Add("toolsets：添加 moa"); }
        }
        var writer = new StringWriter(); new YamlStream(new YamlDocument(root)).Save(writer, false);
        // Skipping 15 characters drops the "OPENAI_API_KEY=" prefix so only the old value is
        // masked.
        var env = before.Env ?? ""; var line = "OPENAI_API_KEY=" + choices.Token; var found = Key.Match(env);
        if (found.Value != line) lines.Add($"OPENAI_API_KEY：{(found.Success ? Mask(found.Value[15..]) : "（无）")} → {Mask(choices.Token)}");
        // Only the first matching line is replaced; otherwise the key is appended after a newline
        // when needed, e.g. "A=1" becomes "A=1\nOPENAI_API_KEY=tok\n".
        env = found.Success ? Key.Replace(env, _ => line, 1) : env + (env.Length == 0 || env.EndsWith('\n') ? "" : "\n") + line + "\n";
        return new(before, writer.ToString(), env, string.Join("\n", lines));
    }
    /// <summary>
    /// Example: sk-secret-token-1234 is shown as sk-…234, and tokens of eight characters or fewer
    /// are shown only as ***.
    /// </summary>
    static string Mask(string token) => token.Length > 8 ? $"{token[..3]}…{token[^3..]}" : "***";
    public static string Apply(Plan plan)
    {
        var home = plan.Before.Home; var backup = Directory.CreateDirectory(Path.Combine(home, "backups", "assistant-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"))).FullName;
        var written = Files.Zip(new[] { plan.Config, plan.Env }).ToList();
        foreach (var (name, text) in written)
        {
            var file = Path.Combine(home, name);
            // A file that did not exist gets no plain copy, which Restore reads as "delete on
            // undo"; the applied- copy is always written for Restore's check.
            if (File.Exists(file)) File.Copy(file, Path.Combine(backup, name));
            File.WriteAllText(Path.Combine(backup, "applied-" + name), text);
            File.WriteAllText(file, text);
        }
        // Every file is read back only after all writes; on a mismatch the written files and the
        // backup are left in place.
        if (written.Any(w => Text(Path.Combine(home, w.First)) != w.Second)) throw new InvalidOperationException("写入后读回的内容与预览不一致。");
        return backup;
    }
    public static void Restore(string backup, string home)
    {
        // Restore refuses when either current file differs from what Apply wrote, including a
        // deleted file, so later edits are not overwritten.
        if (Files.Any(f => Text(Path.Combine(home, f)) != Text(Path.Combine(backup, "applied-" + f)))) throw new InvalidOperationException("应用后文件已被修改，拒绝覆盖。");
        foreach (var f in Files)
            if (File.Exists(Path.Combine(backup, f))) File.Copy(Path.Combine(backup, f), Path.Combine(home, f), true); else File.Delete(Path.Combine(home, f));
    }
}
