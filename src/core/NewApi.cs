/*
 * Talks to a NewAPI gateway's OpenAI-style /v1 endpoints with a bearer token. Normalize and V1
 * turn a user-entered address into a /v1 root. Models and Chat both go through Send, which turns
 * HTTP failures into InvalidOperationException messages that never include the token.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Assistant.Core;

public sealed class NewApi : IDisposable
{
    readonly HttpClient http;
    public NewApi(string address, string token, HttpMessageHandler? handler)
    {
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("请填写令牌。");
        var root = V1(address);
        http = handler is null ? new HttpClient() : new HttpClient(handler);
        // The trailing slash makes relative paths like "models" resolve under /v1 instead of
        // replacing its last segment.
        http.BaseAddress = new Uri(root + "/"); http.Timeout = TimeSpan.FromSeconds(30);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }
    public static Uri Normalize(string address)
    {
        var text = (address ?? "").Trim().TrimEnd('/');
        if (text.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)) text = text[..^3];
        // A text without a scheme, such as gw.example.com, is not an absolute URI and is refused.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) throw new InvalidOperationException("请填写以 http:// 或 https:// 开头的 NewAPI 地址。");
        return uri;
    }
    internal static string V1(string address) => Normalize(address).ToString().TrimEnd('/') + "/v1";
    public async Task<IReadOnlyList<string>> Models(CancellationToken ct)
    {
        var json = await Send(new(HttpMethod.Get, "models"), ct);
        // Entries without a non-empty id are dropped, and a list that ends up empty is an error.
        var names = json["data"]?.AsArray().Select(m => m?["id"]?.ToString() ?? "").Where(m => m.Length > 0).ToList() ?? [];
        return names.Count > 0 ? names : throw new InvalidOperationException("模型列表为空，请检查令牌可用的模型。");
    }
    public async Task<string> Chat(string model, CancellationToken ct)
    {
        // The max_tokens of 32 keeps the test reply short.
        var body = JsonSerializer.Serialize(new { model, messages = new[] { new { role = "user", content = "请只回复：你好" } }, max_tokens = 32 });
        var json = await Send(new(HttpMethod.Post, "chat/completions") { Content = new StringContent(body, Encoding.UTF8, "application/json") }, ct);
        var reply = json["choices"]?[0]?["message"]?["content"]?.ToString();
        return string.IsNullOrWhiteSpace(reply) ? throw new InvalidOperationException("聊天测试没有返回文字。") : reply;
    }
    async Task<JsonNode> Send(HttpRequestMessage request, CancellationToken ct)
    {
        using var response = await http.SendAsync(request, ct);
        // 401 and 403 are reported before the general status check, so a bad token gets its own
        // message.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new InvalidOperationException("令牌被拒绝，请检查令牌是否正确、是否有效。");
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"服务返回状态 {(int)response.StatusCode}，请检查地址。");
        return JsonNode.Parse(await response.Content.ReadAsStringAsync(ct)) ?? throw new InvalidOperationException("服务返回了空内容。");
    }
    public void Dispose() => http.Dispose();
}
