/*
 * Provides sample data for running without a real gateway. Create seeds a home folder with sample
 * config.yaml and .env files. Handler supplies an HTTP handler that answers model-list and chat
 * requests locally.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Assistant.Core;

public static class Demo
{
    public static void Create(string home)
    {
        Directory.CreateDirectory(home);
        var config = Path.Combine(home, "config.yaml"); var env = Path.Combine(home, ".env");
        // Each file is written only when it is absent, so existing contents are never overwritten.
        if (!File.Exists(config)) File.WriteAllText(config, "model:\n  provider: openrouter\n  default: anthropic/claude-sonnet-4\nterminal:\n  backend: local\n  timeout: 180\n");
        if (!File.Exists(env)) File.WriteAllText(env, "OPENROUTER_API_KEY=sk-or-demo-sample\n");
    }
    public static HttpMessageHandler Handler() => new Simulated();
    sealed class Simulated : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Any bearer token other than demo-token-only gets a 401, which NewApi.Send reports as
            // a refused token.
            if (request.Headers.Authorization?.Parameter != "demo-token-only") return new(HttpStatusCode.Unauthorized);
            var path = request.RequestUri?.AbsolutePath;
            if (request.Method == HttpMethod.Get && path == "/v1/models") return Json(new { data = new[] { "gpt-4o-mini", "MiniMax-M2", "deepseek-chat" }.Select(id => new { id }) });
            if (request.Method != HttpMethod.Post || path != "/v1/chat/completions") return new(HttpStatusCode.NotFound);
            var body = JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))!;
            // The reply echoes the requested model and the first message's content, so callers can
            // check that the request round-tripped.
            return Json(new { choices = new[] { new { message = new { role = "assistant", content = $"模拟回复（{body["model"]}）：{body["messages"]?[0]?["content"]}" } } } });
        }
        static HttpResponseMessage Json(object value) => new(HttpStatusCode.OK) { Content = JsonContent.Create(value) };
    }
}
