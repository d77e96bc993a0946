/*
 * Checks the AI path on three shared chunks. LocalAiProvider refuses until its runtime, model and
 * install marker exist; once the llama-server stub sits in the runtime's place, its picks are
 * expected to pass AiPdfService.Validate. AiRetrieval.Find and Validate are also checked on their
 * own. The tests run in the Profile collection on a TempProfile.
 */
using Xunit;

namespace SynoDex.Tests;

[Collection("Profile")]
public sealed class AiTests : TempProfile
{

    /// <summary>
    /// Each chunk has an id, a page number and text. Only c1 mentions the office, and only c0
    /// mentions the invoice and the payment.
    /// </summary>
    private static readonly AiChunk[] Chunks =
    [
        new("c0", 1, "The invoice total is 420 euros. Payment is due at the end of March."),
        new("c1", 2, "In 2019 the office moved to Lyon. Staff now work from the new building near the station."),
        new("c2", 3, "Contact the support team by email for questions about the service."),
    ];

    /// <summary>
    /// The platform attribute matches File.SetUnixFileMode below, which is not supported on
    /// Windows.
    /// </summary>
    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task LocalAiAnswersFromTheChunkThatHoldsTheAnswerAndRefusesWithoutTheModel()
    {
        await using (var missing = new LocalAiProvider())
        {
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => missing.SelectAsync("Question: x", Chunks, default));
            Assert.StartsWith("Download the local AI model first", refused.Message);
        }

        // The stand-in goes where the download puts llama-server, beside a model and the marker.
        Directory.CreateDirectory(Path.GetDirectoryName(AiModelSetup.Runtime)!);
        // The runtime path gets a shell script that runs the stub server's dll under dotnet and
        // passes every argument through unchanged.
        File.WriteAllText(AiModelSetup.Runtime, $"#!/bin/sh\nexec dotnet \"{Path.Combine(AppContext.BaseDirectory, "llama-server.dll")}\" \"$@\"\n");
        File.SetUnixFileMode(AiModelSetup.Runtime, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The stub only checks that the model file exists, so an empty file is enough.
        File.WriteAllText(AiModelSetup.Model, "");
        File.WriteAllText(Path.Combine(AiModelSetup.Root, "installed.txt"), "");

        await using var provider = new LocalAiProvider();
        // Of all the chunks, the question's word "office" occurs only in c1's first sentence, so
        // the stub's word-overlap ranking is expected to put that sentence first. Validate then
        // attaches c1's page, 2.
        var evidence = AiPdfService.Validate(await provider.SelectAsync("Question: Where did the office move?", Chunks, default), Chunks);
        Assert.Equal(("c1", 2, "In 2019 the office moved to Lyon."), (evidence[0].ChunkId, evidence[0].Page, evidence[0].Quote));
    }

    [Fact]
    public void RetrievalFindsThePassagesHoldingTheQuestionsTerms()
    {
        Assert.Equal(["c0"], AiRetrieval.Find(Chunks, "When is the invoice payment due?").Select(c => c.Id));
        // Words shared only in passing, like "is" in c0 or "about" in c2, are expected not to
        // retrieve a chunk.
        Assert.Empty(AiRetrieval.Find(Chunks, "What is this document about?"));
    }

    [Fact]
    public void ValidateRefusesAQuoteThatIsNotInTheChunkItNames()
    {
        // The first quote is real but sits in c1, not in the c0 it names. The second names a chunk
        // that does not exist, so both items are dropped.
        const string json = """{"items":[{"id":"c0","quote":"In 2019 the office moved to Lyon."},{"id":"c9","quote":"The invoice total is 420 euros."}]}""";
        Assert.Empty(AiPdfService.Validate(json, Chunks));
    }
}
