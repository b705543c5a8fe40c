using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Makaretu.Dns;

namespace DropToPhone.Tests;

/// <summary>One test a job, through the running server as the phone and this PC reach it.</summary>
[Collection("server")]
public sealed class JobTests(ServerFixture fixture)
{
    private HttpClient Http => fixture.Http;

    [Fact]
    public async Task HealthPreviewPageAndBrandMark()
    {
        Assert.Equal("ok", await Http.GetStringAsync("/health"));
        using var root = await Http.GetAsync("/");
        // HttpClient follows redirects, so the final request URI shows that / sends the browser to
        // /iphone.
        Assert.Equal("/iphone", root.RequestMessage!.RequestUri!.AbsolutePath);
        var page = await root.Content.ReadAsStringAsync();
        Assert.Contains("fetch('/current'", page);
        Assert.Contains("<iframe id=\"frame\"", page);
        var png = await Http.GetByteArrayAsync("/brand-mark.png");
        // A PNG file starts with 0x89 followed by "PNG".
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png[..4]);
    }

    [Fact]
    public async Task PublishOneFile()
    {
        var path = fixture.Write("one/report.pdf", "%PDF-1.4 report");
        var (status, drop) = await fixture.Drop(path);
        Assert.Equal(HttpStatusCode.OK, status);
        var token = (string)drop["token"]!;

        var current = await fixture.Current();
        Assert.True((bool)current["drop"]!);
        Assert.False((bool)current["empty"]!);
        Assert.Equal("report.pdf", (string)current["displayName"]!);
        Assert.Equal("file", (string)current["bundle"]!);
        Assert.Contains("report.pdf", await Http.GetStringAsync($"/d/{token}"));
        using var file = await Http.GetAsync($"/d/{token}/file");
        Assert.Equal("application/pdf", file.Content.Headers.ContentType!.MediaType);
        Assert.Equal("%PDF-1.4 report", await file.Content.ReadAsStringAsync());
        // A single item serves the same bytes as the whole drop's file.
        var item = (string)current["items"]![0]!["id"]!;
        Assert.Equal("%PDF-1.4 report", await Http.GetStringAsync($"/d/{token}/item/{item}"));
    }

    [Fact]
    public async Task PublishFolderAsZip()
    {
        fixture.Write("folder/a.jpg", "jpeg");
        fixture.Write("folder/b.png", "png!");
        fixture.Write("folder/notes.txt", "text");
        var (_, drop) = await fixture.Drop(Path.Combine(fixture.Folder, "folder"));

        var current = await fixture.Current();
        // Three files of mixed kinds get a counted name and a zip named after it, with the space
        // turned into a hyphen.
        Assert.Equal("3 files", (string)current["displayName"]!);
        Assert.Equal("mixed", (string)current["bundle"]!);
        Assert.Equal("3-files.zip", (string)current["fileName"]!);
        using var file = await Http.GetAsync($"/d/{drop["token"]}/file");
        Assert.Equal("application/zip", file.Content.Headers.ContentType!.MediaType);
        using var zip = new ZipArchive(await file.Content.ReadAsStreamAsync());
        // Entries are bare names, with no folder prefix.
        Assert.Equal(["a.jpg", "b.png", "notes.txt"], zip.Entries.Select(e => e.FullName).Order());
        Assert.Equal("text", new StreamReader(zip.GetEntry("notes.txt")!.Open()).ReadToEnd());
    }

    [Fact]
    public async Task PublishVideoAsMp4()
    {
        var avi = Path.Combine(fixture.Folder, "clip.avi");
        // Makes a one-second 160x120 test clip as AVI, so the server has to convert it to MP4.
        Ffmpeg("-f", "lavfi", "-i", "testsrc=duration=1:size=160x120:rate=10", avi);
        var (status, drop) = await fixture.Drop(avi);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("clip.mp4", (string)drop["name"]!);
        Assert.True((bool)drop["video"]!);

        using var file = await Http.GetAsync($"/d/{drop["token"]}/file");
        Assert.Equal("video/mp4", file.Content.Headers.ContentType!.MediaType);
        var bytes = await file.Content.ReadAsByteArrayAsync();
        // An MP4 starts with a 4-byte box size followed by the box type "ftyp".
        Assert.Equal("ftyp", System.Text.Encoding.ASCII.GetString(bytes, 4, 4));
    }

    [Fact]
    public async Task LargeFileReportsSending()
    {
        var path = Path.Combine(fixture.Folder, "large.bin");
        // Just over 64 MiB: 67,108,864 + 4096 = 67,112,960 bytes. SetLength sizes the file without
        // writing its contents.
        const long length = 64L * 1024 * 1024 + 4096;
        using (var stream = File.Create(path))
            stream.SetLength(length);
        var (_, drop) = await fixture.Drop(path);

        var received = (await Http.GetByteArrayAsync($"/d/{drop["token"]}/file")).LongLength;
        // Progress is read after the whole body has arrived, so the bytes sent must equal the
        // total.
        var progress = (await fixture.Current())["progress"]!;
        Assert.Equal(length, received);
        Assert.Equal("sending", (string)progress["phase"]!);
        Assert.Equal(length, (long)progress["bytesSent"]!);
        Assert.Equal(length, (long)progress["bytesTotal"]!);
        File.Delete(path);
    }

    [Fact]
    public async Task SaveOnThisPc()
    {
        // A unique name, because the saved copy lands in the user's Downloads folder rather than
        // the temp folder.
        var (_, drop) = await fixture.Drop(fixture.Write($"save-{Guid.NewGuid():N}.txt", "keep me"));
        var token = (string)drop["token"]!;
        // The receiver page shows the path from the field its script reads.
        var field = Regex.Match(await Http.GetStringAsync($"/d/{token}"), @"showSaved\(data\.(\w+)\)").Groups[1].Value;

        var (status, saved) = await fixture.Post($"/d/{token}/save-pc");
        Assert.Equal(HttpStatusCode.OK, status);
        var path = (string)saved[field]!;
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "DropToPhone"),
                     Path.GetDirectoryName(path));
        Assert.Equal("keep me", File.ReadAllText(path));
        Assert.Equal(63, (int)(await fixture.Current())["remainingGets"]!);
        File.Delete(path);
    }

    [Fact]
    public async Task ClearEndsTheDrop()
    {
        var (_, drop) = await fixture.Drop(fixture.Write("clear.txt", "bye"));
        var (status, _) = await fixture.Post($"/d/{drop["token"]}/clear");
        Assert.Equal(HttpStatusCode.OK, status);

        Assert.False((bool)(await fixture.Current())["drop"]!);
        using var page = await Http.GetAsync($"/d/{drop["token"]}");
        Assert.Equal(HttpStatusCode.NotFound, page.StatusCode);
        Assert.Contains("This drop expired", await page.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SendFromPhone()
    {
        var name = $"phone-{Guid.NewGuid():N}.jpg";
        IncomingFilesEventArgs? received = null;
        void OnReceived(object? sender, IncomingFilesEventArgs e) => received = e;
        fixture.Server.FilesReceived += OnReceived;
        try
        {
            // Two parts with the same name: the second is stored with "-2" before the extension.
            var (status, body) = await fixture.Post("/from-phone", Form((name, "first"), (name, "second")));
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.NotNull(received);
            Assert.Equal("2 files", received.DisplayName);
            Assert.Equal([name, name.Replace(".jpg", "-2.jpg")], received.Paths.Select(Path.GetFileName));
            Assert.Equal(["first", "second"], received.Paths.Select(File.ReadAllText));
            Assert.Equal(received.Paths.Select(Path.GetFileName), body["files"]!.AsArray().Select(n => (string?)n));
        }
        finally
        {
            fixture.Server.FilesReceived -= OnReceived;
            // received stays null if the post failed, so cleanup has nothing to delete then.
            foreach (var path in received?.Paths ?? [])
                File.Delete(path);
        }

        // This is refused by its .exe name, since its content type is octet-stream like the parts
        // that were accepted.
        Assert.Equal(HttpStatusCode.UnsupportedMediaType, (await fixture.Post("/from-phone", Form(("setup.exe", "MZ")))).Status);
        var empty = new MultipartFormDataContent { { new StringContent("1"), "field" } };
        Assert.Equal(HttpStatusCode.BadRequest, (await fixture.Post("/from-phone", empty)).Status);
    }

    [Fact]
    public async Task LogsFromThisPc()
    {
        await Http.GetAsync("/d/no-such-token");
        var logs = await Http.GetStringAsync("/logs");
        Assert.StartsWith("logFile=", logs);
        Assert.Contains("GET /d/no-such-token -> 404", logs);
    }

    [Fact]
    public async Task BonjourFindsThisPc()
    {
        // Continuations run asynchronously, so the mDNS receive callback doesn't run the rest of
        // the test inline.
        var found = new TaskCompletionSource<SRVRecord>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var mdns = new MulticastService();
        mdns.AnswerReceived += (_, e) =>
        {
            var srv = e.Message.Answers.Concat(e.Message.AdditionalRecords).OfType<SRVRecord>()
                .FirstOrDefault(r => r.Name.ToString().Contains("._droptophone._tcp.local"));
            if (srv is not null)
                found.TrySetResult(srv);
        };
        mdns.Start();
        // Up to 10 queries, 500 ms apart (about 5 s), since a multicast query or its answer can be
        // lost.
        for (var attempt = 0; attempt < 10 && !found.Task.IsCompleted; attempt++)
        {
            mdns.SendQuery("_droptophone._tcp.local", type: DnsType.PTR);
            await Task.WhenAny(found.Task, Task.Delay(500));
        }
        Assert.True(found.Task.IsCompleted, "no answer for _droptophone._tcp");
        Assert.Equal(TransferServer.Port, (await found.Task).Port);
    }

    internal static MultipartFormDataContent Form(params (string Name, string Text)[] files)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, text) in files)
        {
            var part = new StringContent(text);
            part.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(part, "file", name);
        }
        return form;
    }

    internal static void Ffmpeg(params string[] arguments)
    {
        var start = new System.Diagnostics.ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        // "-v error" prints only errors, and "-y" overwrites an existing output file.
        foreach (var argument in (string[])["-v", "error", "-y", .. arguments])
            start.ArgumentList.Add(argument);
        using var process = System.Diagnostics.Process.Start(start)!;
        // stderr is drained before waiting, so a full pipe can't stall ffmpeg.
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}
