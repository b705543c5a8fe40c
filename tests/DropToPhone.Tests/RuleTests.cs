/*
 * Checks that the shared server refuses bad drops with HTTP 400 and a readable error, and that the
 * drop already published stays current afterwards. It also checks that unknown tokens get 404 and
 * that same-named photos are bundled into one zip. Drops go through ServerFixture's debug endpoint
 * or straight to TransferServer.PublishAsync, and results are read back from /current. All these
 * tests share one server, so each one that checks the current drop first publishes its own.
 */
using System.IO.Compression;
using System.Net;

namespace DropToPhone.Tests;

/// <summary>The rules and error paths that the jobs rest on.</summary>
[Collection("server")]
public sealed class RuleTests(ServerFixture fixture)
{
    [Fact]
    public async Task RefusedDropsKeepTheCurrentOne()
    {
        // This drop must survive every refused drop below; its token is compared at the end.
        var (_, drop) = await fixture.Drop(fixture.Write("kept.txt", "kept"));
        var tooMany = Path.Combine(fixture.Folder, "many");
        // i runs from 0 to 40 inclusive, so 41 files land in "many", one more than the 40-file
        // limit the expected error names.
        for (var i = 0; i <= 40; i++)
            fixture.Write($"many/{i}.txt", "x");
        // Plain text under a video extension, so the refusal comes from the MP4 conversion step.
        fixture.Write("broken.avi", "not a video");

        foreach (var (path, error) in new[]
                 {
                     (fixture.Write("tools/setup.exe", "MZ"), "programs and scripts are blocked"),
                     (fixture.Write("empty.txt", ""), "“empty.txt” is empty."),
                     (tooMany, "limited to 40 files"),
                     (Path.Combine(fixture.Folder, "missing.txt"), "Nothing usable was dropped"),
                     (Path.Combine(fixture.Folder, "broken.avi"), "could not be converted to MP4")
                 })
        {
            var (status, body) = await fixture.Drop(path);
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Contains(error, (string)body["error"]!);
        }
        // Each refusal above must have left the first drop published.
        var current = await fixture.Current();
        Assert.Equal(drop["token"]!.ToString(), (string)current["token"]!);
    }

    [Fact]
    public async Task VideoWithoutFfmpegIsRefused()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH is process-wide, so pointing it at the temp folder hides ffmpeg from the server,
        // and the finally block must restore it for later tests.
        Environment.SetEnvironmentVariable("PATH", fixture.Folder);
        try
        {
            var (status, body) = await fixture.Drop(fixture.Write("old.wmv", "wmv"));
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Contains("needs ffmpeg", (string)body["error"]!);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public async Task WrongTokenReachesNothing()
    {
        await fixture.Drop(fixture.Write("secret.txt", "secret"));
        // A token that does not match gets 404 from the page, the file, save-pc and clear alike.
        using var page = await fixture.Http.GetAsync("/d/wrong");
        Assert.Equal(HttpStatusCode.NotFound, page.StatusCode);
        using var file = await fixture.Http.GetAsync("/d/wrong/file");
        Assert.Equal(HttpStatusCode.NotFound, file.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await fixture.Post("/d/wrong/save-pc")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await fixture.Post("/d/wrong/clear")).Status);
        // Even the clear under the wrong token left the real drop in place.
        Assert.True((bool)(await fixture.Current())["drop"]!);
    }

    [Fact]
    public async Task SameNamesInOneZipAndPhotoBundle()
    {
        var first = fixture.Write("left/IMG_1.jpg", "left");
        var second = fixture.Write("right/IMG_1.jpg", "right");
        // Published directly, skipping HTTP, so the returned session can be inspected; both inputs
        // share the name IMG_1.jpg.
        var session = await fixture.Server.PublishAsync([first, second]);

        var current = await fixture.Current();
        Assert.Equal("2 photos", (string)current["displayName"]!);
        Assert.Equal("photo", (string)current["bundle"]!);
        Assert.True(session.CanSaveToPhotos);
        using var zip = ZipFile.OpenRead(session.SourcePath);
        // The second copy gets a "-2" suffix instead of overwriting the first inside the zip.
        Assert.Equal(["IMG_1.jpg", "IMG_1-2.jpg"], zip.Entries.Select(e => e.FullName));
        // Clearing the drop must also delete the zip it built on disk.
        fixture.Server.Clear();
        Assert.False(File.Exists(session.SourcePath));
    }
}
