// Stand-in for llama.cpp's llama-server, which LocalAiProvider runs from the local AI download; the
// runtime and model can't be had here. It takes the same command line (-m model --host H --port P,
// other options ignored) and answers GET /health and POST /v1/chat/completions on that address. It
// has no model: from the passages in the request it picks the sentences sharing the most words
// with the instruction and returns them as {"items":[{"id","quote"}]}.
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

string Option(string name) => args[Array.IndexOf(args, name) + 1];
if (!File.Exists(Option("-m"))) return 1;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://{Option("--host")}:{Option("--port")}/");
listener.Start();
while (true)
{
    var context = listener.GetContext();
    string reply = "{\"status\":\"ok\"}";
    if (context.Request.Url!.AbsolutePath == "/v1/chat/completions")
    {
        using var request = JsonDocument.Parse(context.Request.InputStream);
        string content = request.RootElement.GetProperty("messages").EnumerateArray().Last().GetProperty("content").GetString()!;
        string instruction = content.Split("<passage")[0];
        var words = Words(instruction);
        var items = Regex.Matches(content, "<passage id=\"([^\"]+)\">\n(.*?)\n</passage>", RegexOptions.Singleline)
            .SelectMany(m => Regex.Split(m.Groups[2].Value, @"(?<=[.!?])\s+").Select(sentence => (id: m.Groups[1].Value, sentence, shared: Words(sentence).Count(words.Contains))))
            .Where(s => s.shared > 0).OrderByDescending(s => s.shared).Take(3)
            .Select(s => new { id = s.id, quote = s.sentence.Length > 240 ? s.sentence[..240] : s.sentence });
        string answer = JsonSerializer.Serialize(new { items });
        reply = JsonSerializer.Serialize(new { choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" } } });
    }
    context.Response.ContentType = "application/json";
    using (var output = context.Response.OutputStream) output.Write(System.Text.Encoding.UTF8.GetBytes(reply));
}

static HashSet<string> Words(string text) => Regex.Matches(text.ToLowerInvariant(), @"\w+").Select(m => m.Value).ToHashSet();
