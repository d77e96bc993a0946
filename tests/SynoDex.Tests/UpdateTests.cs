/*
 * Tests the update check, download and handoff with no network. Serve builds an HttpClient whose
 * handler answers the manifest URI with a serialized 2.4.1 release and every other request with
 * the five installer bytes. The hash in that manifest is whatever the test passes in. The class
 * derives TempProfile and joins the Profile collection, so UpdateStorage writes into a temp
 * profile and never runs alongside other profile tests. The last test uses one stub object as
 * downloader, handoff and prepared update to see what UpdateFlow commits and disposes.
 */
using System.Net;
using System.Security.Cryptography;
using Xunit;

namespace SynoDex.Tests;

[Collection("Profile")]
public sealed class UpdateTests : TempProfile
{
    /// <summary>
    /// Passing SHA256.HashData of these bytes to Serve gives a manifest whose hash matches the
    /// served installer.
    /// </summary>
    private static readonly byte[] Installer = [1, 2, 3, 4, 5];

    /// <summary>Serves the 2.4.1 manifest, with the given SHA-256, and the installer's bytes.</summary>
    private static HttpClient Serve(byte[] sha256) => new(new Server(request =>
        request.RequestUri == InstallerRelease.ManifestUri
            ? new InstallerRelease(new Version(2, 4, 1, 0), new Uri("https://www.alvefen.example/downloads/AlveFen-2.4.1-win-x64-setup.exe"), Installer.Length, Convert.ToHexString(sha256)).Serialize()
            : Installer));

    /// <summary>
    /// Every request gets 200 OK; the body function alone picks the content, so any URI other than
    /// the manifest receives the installer bytes.
    /// </summary>
    private sealed class Server(Func<HttpRequestMessage, byte[]> body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body(request)) });
    }

    [Fact]
    public async Task ANewerManifestOffersItsReleaseAndOneForTheInstalledVersionOffersNone()
    {
        var checker = new UpdateChecker(Serve(SHA256.HashData(Installer)));
        // Installed 2.4.0 is older than the announced 2.4.1, so the release is offered; with 2.4.1
        // installed, the check returns null.
        Assert.Equal(new Version(2, 4, 1, 0), (await checker.CheckOnceAsync(new Version(2, 4, 0, 0), default))?.Version);
        Assert.Null(await checker.CheckOnceAsync(new Version(2, 4, 1, 0), default));
    }

    [Fact]
    public async Task DownloadKeepsOnlyTheAnnouncedBytesAndCleanupClearsThem()
    {
        var announced = new Version(2, 4, 1, 0);
        // The download runs against a manifest whose hash matches, so the saved file must hold
        // exactly the installer bytes.
        var update = await new UpdateDownloadService(true, Serve(SHA256.HashData(Installer))).DownloadAsync(new Version(2, 4, 0, 0), announced, new Progress<int>(), default);
        Assert.Equal(Installer, File.ReadAllBytes(update.FilePath));
        // CleanupExpired must then leave UpdateStorage.Folder with no files.
        UpdateStorage.CleanupExpired();
        Assert.Empty(Directory.EnumerateFiles(UpdateStorage.Folder));

        // This manifest announces a 32-byte hash other than the installer's own, so the download
        // must throw InvalidDataException and leave no file behind.
        var wrong = new UpdateDownloadService(true, Serve(new byte[32]));
        await Assert.ThrowsAsync<InvalidDataException>(() => wrong.DownloadAsync(new Version(2, 4, 0, 0), announced, new Progress<int>(), default));
        Assert.Empty(Directory.EnumerateFiles(UpdateStorage.Folder));
    }

    private sealed class Prepared : IUpdateDownloader, IUpdateHandoff, IPreparedUpdate
    {
        /// <summary>
        /// These flags record whether the flow called Commit and Dispose. DownloadAsync returns a
        /// DownloadedUpdate with a null! first argument, and PrepareAsync hands back this same
        /// object.
        /// </summary>
        internal bool Committed, Disposed;
        public Task<DownloadedUpdate> DownloadAsync(Version current, Version announced, IProgress<int> progress, CancellationToken token) =>
            Task.FromResult(new DownloadedUpdate(null!, "setup.exe"));
        public Task<IPreparedUpdate> PrepareAsync(DownloadedUpdate update, CancellationToken token) => Task.FromResult<IPreparedUpdate>(this);
        public void Commit() => Committed = true;
        public void Dispose() => Disposed = true;
    }

    [Fact]
    public async Task FlowNeitherCommitsNorShutsDownWhenItMayNoLongerCommit()
    {
        var prepared = new Prepared();
        bool shutDown = false;
        // The callback that returns false must make RunAsync throw OperationCanceledException
        // without calling Commit or the shutdown callback, while the prepared update is still
        // disposed.
        await Assert.ThrowsAsync<OperationCanceledException>(() => new UpdateFlow(prepared, prepared)
            .RunAsync(new Version(2, 4, 0, 0), new Version(2, 4, 1, 0), new Progress<int>(), () => false, () => shutDown = true, default));
        Assert.False(prepared.Committed || shutDown);
        Assert.True(prepared.Disposed);
    }
}
