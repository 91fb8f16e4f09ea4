/*
 * Checks Detect on the demo folder, then runs a real gateway and hermes command end to end.
 */
namespace Assistant.Core.Tests;

public class HermesTests : TempHome
{
    [Fact]
    public void DetectReportsFolderModelAndKey()
    {
        Demo.Create(home);
        var report = Hermes.Detect(home);
        Assert.Contains("provider=openrouter，default=anthropic/claude-sonnet-4", report);
        Assert.Contains("OPENAI_API_KEY：未设置", report);
        Assert.Contains("不存在", Hermes.Detect(Path.Combine(home, "missing")));
    }

    [Fact]
    public async Task StandInServerThroughHermes()
    {
        // Needs the NEWAPI_TEST_URL and NEWAPI_TEST_TOKEN variables and a hermes command on PATH.
        string url = Environment.GetEnvironmentVariable("NEWAPI_TEST_URL")!, token = Environment.GetEnvironmentVariable("NEWAPI_TEST_TOKEN")!;
        using var api = new NewApi(url, token, null);
        var model = (await api.Models(default))[0];
        Assert.Contains(model, await api.Chat(model, default));
        Configuration.Apply(Configuration.Preview(Snapshot.Read(home), new(url, token, model, model, false, "", "")));
        Assert.StartsWith("Hermes 聊天：通过", await Hermes.Test(home, default));

        // Overwriting .env with a wrong key makes hermes fail, and the expected 401 has to appear
        // in its first stderr line.
        File.WriteAllText(Path.Combine(home, ".env"), "OPENAI_API_KEY=sk-wrong\n");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Hermes.Test(home, default));
        Assert.Contains("401", error.Message);
    }
}
