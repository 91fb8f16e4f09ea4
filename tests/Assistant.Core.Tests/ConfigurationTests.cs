/*
 * Runs Preview, Apply and Restore on a temporary folder seeded by Demo.Create. Choose fixes every
 * choice except whether MOA is on and which aggregator is used.
 */
namespace Assistant.Core.Tests;

public abstract class TempHome : IDisposable
{
    protected readonly string home = Directory.CreateTempSubdirectory().FullName;
    protected string Read(string name) => File.ReadAllText(Path.Combine(home, name));
    public void Dispose() => Directory.Delete(home, true);
}

public class ConfigurationTests : TempHome
{
    /// <summary>
    /// Each test gets a new instance, so it starts from its own fresh demo folder.
    /// </summary>
    public ConfigurationTests() => Demo.Create(home);
    static Choices Choose(bool moa, string aggregator = "agg-model") => new("https://gw.example.com/v1", "sk-secret-token-1234", "main-model", "title-model", moa, "ref-model", aggregator);

    [Fact]
    public void PreviewApplyRestoreOnDemoFolder()
    {
        var original = Snapshot.Read(home);
        var plan = Configuration.Preview(original, Choose(false));
        Assert.Contains(home, plan.Summary);
        Assert.Contains("model.default：anthropic/claude-sonnet-4 → main-model", plan.Summary);
        Assert.Contains("sk-…234", plan.Summary);
        Assert.DoesNotContain("sk-secret-token-1234", plan.Summary);
        // Snapshot is a record, so equality compares home and both texts and shows Preview changed
        // nothing on disk.
        Assert.Equal(original, Snapshot.Read(home));

        var backup = Configuration.Apply(plan);
        // The auxiliary block is appended after the existing keys, and the saved YAML ends with
        // the "..." document end marker.
        Assert.Equal("model:\n  provider: custom\n  default: main-model\n  base_url: https://gw.example.com/v1\nterminal:\n  backend: local\n  timeout: 180\n"
            + "auxiliary:\n  title_generation:\n    provider: custom\n    model: title-model\n    base_url: https://gw.example.com/v1\n...\n", Read("config.yaml"));
        Assert.Equal("OPENROUTER_API_KEY=sk-or-demo-sample\nOPENAI_API_KEY=sk-secret-token-1234\n", Read(".env"));

        Configuration.Restore(backup, home);
        Assert.Equal(original, Snapshot.Read(home));
    }

    [Fact]
    public void RestoreRemovesNewFileAndRefusesAfterLaterEdit()
    {
        File.Delete(Path.Combine(home, ".env"));
        var plan = Configuration.Preview(Snapshot.Read(home), Choose(false));
        // .env did not exist before Apply, so Restore must delete it.
        Configuration.Restore(Configuration.Apply(plan), home);
        Assert.False(File.Exists(Path.Combine(home, ".env")));
        var backup = Configuration.Apply(plan);
        File.AppendAllText(Path.Combine(home, ".env"), "OTHER=1\n");
        // The edit made after Apply makes Restore refuse, and the next assertion shows the edited
        // file was left untouched.
        Assert.Throws<InvalidOperationException>(() => Configuration.Restore(backup, home));
        Assert.EndsWith("OTHER=1\n", Read(".env"));
    }

    [Fact]
    public void MoaAddsRoutesAndToolset()
    {
        var config = Configuration.Preview(Snapshot.Read(home), Choose(true)).Config;
        Assert.Contains("  moa:\n    reference_models:\n    - provider: custom\n      model: ref-model\n", config);
        Assert.Contains("    aggregator_model:\n      provider: custom\n      model: agg-model\n", config);
        Assert.Contains("toolsets:\n- hermes-cli\n- moa\n", config);
        Assert.Throws<InvalidOperationException>(() => Configuration.Preview(Snapshot.Read(home), Choose(true, "")));
    }
}
