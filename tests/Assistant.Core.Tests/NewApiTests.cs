/*
 * Uses Demo.Handler so NewApi can be tested without a network, and checks which addresses
 * Normalize accepts or refuses.
 */
namespace Assistant.Core.Tests;

public class NewApiTests
{
    [Fact]
    public async Task DemoModeListsModelsAndChats()
    {
        using var api = new NewApi("https://demo.example.invalid", "demo-token-only", Demo.Handler());
        var names = await api.Models(default);
        Assert.Contains(names, name => name.Contains("minimax", StringComparison.OrdinalIgnoreCase));
        Assert.Contains(names[0], await api.Chat(names[0], default));
    }

    [Fact]
    public async Task RefusedTokenIsReportedWithoutIt()
    {
        using var api = new NewApi("https://demo.example.invalid", "sk-wrong-token", Demo.Handler());
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => api.Models(default));
        Assert.Contains("令牌被拒绝", error.Message);
        // The refusal message must not echo the token that was sent.
        Assert.DoesNotContain("sk-wrong-token", error.Message);
    }

    [Theory]
    [InlineData(" https://gw.example.com/v1/ ", "https://gw.example.com/")]
    [InlineData("http://127.0.0.1:3000/newapi", "http://127.0.0.1:3000/newapi")]
    public void NormalizeAcceptsHttpAddresses(string address, string expected) => Assert.Equal(expected, NewApi.Normalize(address).ToString());

    [Theory]
    [InlineData("")]
    [InlineData("ftp://gw.example.com")]
    [InlineData("gw.example.com")]
    public void NormalizeRefusesOtherAddresses(string address) => Assert.Throws<InvalidOperationException>(() => NewApi.Normalize(address));
}
