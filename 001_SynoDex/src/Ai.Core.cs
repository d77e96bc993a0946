using System.Net.Http;
using System.Text.Json;

namespace SynoDex;

/// <summary>
/// A text passage for the assistant, tagged with the page it came from.
/// </summary>
internal sealed record AiChunk(string Id, int Page, string Text);
