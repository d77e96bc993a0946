namespace SynoDex;

using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Coordinates local document selection, provider grounding, verification, and formatting.
/// </summary>
internal static class AiPdfService
{
    internal const string NotFound = "I couldn't find that information in this document.";

    /// <summary>Identifies only explicitly requested or imperative action wording.</summary>
    internal static bool ExplicitAction(string text)
        => Regex.IsMatch(text,
            @"\b(?:must|shall|required to|needs to)\b|\baction(?: items?)?\s*:|^(?:please )?(?:send|submit|complete|review|approve|pay|deliver|schedule|contact|prepare)\b|(?:必須|必须|待辦|待办)",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>Validates a provider structured response against supplied chunks only.</summary>
    internal static AiEvidence[] Validate(string json, AiChunk[] supplied)
    {
        // Malformed JSON throws here instead of returning an empty result.
        using var document = JsonDocument.Parse(json);
        var result = new List<AiEvidence>();
        if (!document.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            return [];

        // Only the first five items are examined, even when some of them are later rejected.
        foreach (var item in items.EnumerateArray().Take(5))
        {
            if (!item.TryGetProperty("id", out var rawId) || !item.TryGetProperty("quote", out var rawQuote) ||
                rawId.ValueKind != JsonValueKind.String || rawQuote.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            var chunk = supplied.FirstOrDefault(c => c.Id == rawId.GetString());
            var quote = AiDocument.Normalize(rawQuote.GetString());
            // A quote counts only if, after normalization, it appears verbatim in the chunk it
            // names, so the provider cannot invent text or cite a chunk it was not given.
            if (chunk is null || quote.Length is < 3 or > 240 ||
                !AiDocument.Normalize(chunk.Text).Contains(quote, StringComparison.Ordinal))
            {
                continue;
            }

            // Evidence is capped at 1,000 quote characters in total; the first quote that would
            // pass the cap ends the scan, and later, shorter quotes are not tried.
            if (result.Sum(r => r.Quote.Length) + quote.Length > 1_000)
                break;

            result.Add(new AiEvidence(chunk.Id, chunk.Page, quote));
        }

        // Duplicate results on the same page represent one underlying passage.
        return result.DistinctBy(r => (r.Page, r.Quote)).ToArray();
    }

    /// <summary>Runs the complete bounded request pipeline without changing the saved PDF.</summary>
    internal static async Task<AiAnswer> AnswerAsync(
        AiDocument document, string question, string? mode, IAiProvider provider,
        IProgress<string>? progress, CancellationToken token)
    {
        // Refuses up front when the file no longer matches the loaded document.
        document.Source.VerifySource();
        if (document.Chunks.Length == 0)
            return new(AiDocument.NoText, []);
        if (question.Length > 1_000)
            throw new InvalidOperationException("Keep your question under 1,000 characters.");

        var collected = new List<AiEvidence>();
        if (mode is null)
        {
            var selected = AiRetrieval.Find(document.Chunks, question);
            if (selected.Length == 0)
                return new(NotFound, []);
            collected.AddRange(Validate(await provider.SelectAsync("Question: " + question, selected, token), selected));
        }
        else
        {
            if (mode is not ("Short Summary" or "Key Points" or "Action Items"))
                throw new InvalidOperationException("Choose a summary mode.");

            // Action Items sends only chunks that already contain explicit action wording; other
            // modes read every chunk.
            var source = mode == "Action Items"
                ? document.Chunks.Where(c => ExplicitAction(c.Text)).ToArray()
                : document.Chunks;
            // Sections of six chunks keep each provider request bounded; an empty action source
            // yields no batches and the no-action message.
            var batches = source.Chunk(6).ToArray();
            for (var i = 0; i < batches.Length; i++)
            {
                token.ThrowIfCancellationRequested();
                progress?.Report($"Reading document section {i + 1} of {batches.Length}…");
                collected.AddRange(Validate(await provider.SelectAsync(
                    "Task: " + mode + ". Select the most important factual evidence from this section.", batches[i], token),
                    batches[i]));
            }
            // The model never has authority to create an action item.
            // Every selected item must pass this explicit wording
            // gate before grouping or display.
            if (mode == "Action Items")
                collected = collected.Where(e => ExplicitAction(e.Quote)).ToList();

            // Subsequent bounded rounds reduce multi-section document
            // evidence while preserving citations.
            while (collected.Count > 5)
            {
                var next = new List<AiEvidence>();
                foreach (var group in collected.Chunk(20))
                {
                    var selected = group.Select((e, i) => new AiChunk("r" + i, e.Page, e.Quote)).ToArray();
                    var chosen = Validate(await provider.SelectAsync(
                        "Task: " + mode + ". Select at most 3 most important items.", selected, token), selected);
                    // Reduction chunks carry ids "r" plus their index in the group, so the index
                    // parsed back maps each chosen quote to its original evidence and keeps its
                    // page; an id such as "r7" resolves to group[7].
                    next.AddRange(chosen.Select(p => group[int.Parse(p.ChunkId[1..])] with { Quote = p.Quote }));
                }
                // When a round fails to shrink the set, it is cut to five so the loop always ends.
                if (next.Count >= collected.Count)
                    next = next.Take(5).ToList();
                collected = next;
            }
        }

        // Verify the source again after the provider calls before any
        // derived answer is returned.
        token.ThrowIfCancellationRequested();
        // The second check catches a document that changed while provider calls were running.
        document.Source.VerifySource();

        // Application-level validation remains the authority for action items.
        if (mode == "Action Items")
            collected = collected.Where(e => ExplicitAction(e.Quote)).ToList();

        // Deduplication runs again because separate batches can return the same quote from the
        // same page.
        var final = collected.DistinctBy(e => (e.Page, e.Quote)).Take(5).ToArray();
        return new(
            final.Length == 0 ? mode == "Action Items"
                ? "No explicit action items were found." : NotFound :
            string.Join(mode == "Short Summary" ? " " : "\n\n",
                final.Select(e => (mode is "Key Points" or "Action Items" ? "• " : "") + e.Quote + $" [Page {e.Page}]")),
            final);
    }
}
