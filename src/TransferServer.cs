using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DropToPhone;

/// <summary>
/// Local HTTP server for the newest drop. A single file is served as it is (video
/// that the iPhone cannot play is converted to MP4 first); several files are packed
/// into one zip. Only the newest drop is kept. Save on this PC consumes one of the
/// allowed gets.
/// </summary>
public sealed class TransferServer : IDisposable
{
    private readonly object _gate = new();
    private readonly BonjourAdvertiser _bonjour = new();

    // The one and only active session. Publishing replaces it.
    private DropSession? _session;
    private WebApplication? _app;
    // Converted/packed copies. The originals the user dropped are never touched.
    private readonly List<string> _ownedFiles = new();
    private bool _lanClientSeen;
    private bool _currentDropReachedFromLan;
    private bool _preparing;
    private int _publishGeneration;
    private DropProgress _progress = DropProgress.Idle;
    private DropProgress _incoming = DropProgress.Idle;

    public const int Port = 17890;
    public static readonly TimeSpan SessionLifetime = TimeSpan.FromMinutes(10);
    public const int MaxBytes = 250 * 1024 * 1024;
    public const int MaxGets = 64;   // generous; consumed only on /save-pc

    public event EventHandler<IncomingFilesEventArgs>? FilesReceived;
    public event EventHandler? IncomingStarted;

    public bool LanClientSeen
    {
        get { lock (_gate) return _lanClientSeen; }
    }

    public bool CurrentDropReachedFromLan
    {
        get { lock (_gate) return _currentDropReachedFromLan; }
    }

    /// <summary>The currently published drop, for the window to display.</summary>
    public DropSession? Current
    {
        get { lock (_gate) return Valid(_session); }
    }

    /// <summary>Live drop/save progress for the dashboard (polled over /current).</summary>
    public DropProgress Progress
    {
        get { lock (_gate) return SnapshotProgress(); }
    }

    /// <summary>Live "send to PC" progress from /from-phone.</summary>
    public DropProgress IncomingProgress
    {
        get { lock (_gate) return _incoming; }
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = Array.Empty<string>(),
            // Make the process name readable in Task Manager instead of the DLL name.
            ApplicationName = "Avery's Drop to Phone"
        });
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://*:{Port}");
        builder.WebHost.ConfigureKestrel(options =>
        {
            // Large files must not hit the multipart/body default limits.
            options.Limits.MaxRequestBodySize = MaxBytes;
        });
        builder.Services.Configure<FormOptions>(options =>
        {
            // Cap the whole drop to 250 MB even if Kestrel were ever bypassed.
            options.MultipartBodyLengthLimit = MaxBytes;
            options.ValueLengthLimit = int.MaxValue;
            options.MemoryBufferThreshold = 64 * 1024;
        });

        var app = builder.Build();

        app.Use(async (context, next) =>
        {
            var path = context.Request.Path.Value ?? "";
            if (path.Equals("/current", StringComparison.OrdinalIgnoreCase) ||
                path.Equals("/health", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("/d/", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.Headers.CacheControl = "no-store, no-cache, max-age=0";
                context.Response.Headers.Pragma = "no-cache";
            }
            NoteLanClient(context);
            var started = DateTimeOffset.Now;
            try
            {
                await next();
            }
            catch (Exception e)
            {
                AppLog.Error($"HTTP {context.Request.Method} {context.Request.Path} threw", e);
                throw;
            }
            finally
            {
                if (path != "/current" && path != "/health")
                {
                    var ms = (DateTimeOffset.Now - started).TotalMilliseconds;
                    AppLog.Info($"HTTP {context.Request.Method} {context.Request.Path}{context.Request.QueryString} " +
                                $"-> {context.Response.StatusCode} in {ms:0}ms " +
                                $"from {context.Connection.RemoteIpAddress}");
                }
            }
        });

        app.MapGet("/health", () => Results.Text("ok", "text/plain"));
        app.MapGet("/", () => Results.Redirect("/iphone"));
        app.MapGet("/iphone", () => Results.Content(IphonePreviewPage.Html(), "text/html; charset=utf-8"));
        app.MapGet("/brand-mark.png", HandleBrandMark);
        app.MapGet("/current", HandleCurrent);
        app.MapGet("/logs", HandleLogs);
        app.MapGet("/d/{token}", HandlePage);
        app.MapGet("/d/{token}/file", HandleFile);
        app.MapGet("/d/{token}/item/{id}", HandleItem);
        app.MapPost("/d/{token}/save-pc", HandleSavePc);
        app.MapPost("/d/{token}/clear", HandleClear);
        app.MapPost("/from-phone", HandleFromPhone).DisableAntiforgery();
        app.MapPost("/debug/drop", HandleDebugDrop);
        await app.StartAsync(cancellationToken);
        AppLog.Info($"Transfer server listening on http://*:{Port}");
        _bonjour.Start(Port);
        _app = app;
    }

    /// <summary>Publish one file, replacing anything already there.</summary>
    public DropSession Publish(string path)
    {
        return PublishAsync(new[] { path }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Resolve (convert / zip) the drop off the UI thread, then make it current.
    /// A single file is served unchanged unless it needs converting to MP4.
    /// </summary>
    public async Task<DropSession> PublishAsync(IReadOnlyList<string> paths,
                                                CancellationToken cancellationToken = default)
    {
        var generation = BeginPrepare(paths);
        var ownedNew = new List<string>();
        try
        {
            var resolved = ResolvePaths(paths);
            if (resolved.Count == 0)
                throw new InvalidOperationException(
                    "Nothing usable was dropped. Choose photos, videos, PDFs, or other documents.");
            if (resolved.Count > 40)
                throw new InvalidOperationException(
                    "This drop is limited to 40 files at a time.");

            long total = resolved.Sum(p => new FileInfo(p).Length);
            if (total > MaxBytes)
                throw new InvalidOperationException(
                    "This drop is limited to 250 MB.");

            // Convert incompatible media up front (actually slow work).
            var items = new List<DropItem>();
            for (var index = 0; index < resolved.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ThrowIfStale(generation);
                var original = resolved[index];
                var name = Path.GetFileName(original);
                SetProgress("transcode", (double)index / resolved.Count, $"Preparing {name}…", 0, total, name);
                var sourcePath = original;
                var fileName = name;
                var extension = Path.GetExtension(original);
                var kind = DropKinds.Classify(original);
                var length = new FileInfo(original).Length;

                if (length == 0)
                    throw new InvalidOperationException($"“{name}” is empty.");

                if (Mp4Transcoder.NeedsTranscode(original))
                {
                    AppLog.Info($"Needs MP4 transcode for iPhone: {original}");
                    var itemBase = (double)index / resolved.Count;
                    var itemSpan = 1.0 / resolved.Count;
                    sourcePath = Mp4Transcoder.ConvertToMp4(original, fraction =>
                        SetProgress("transcode", itemBase + fraction * itemSpan * 0.9,
                                    $"Converting {name} to MP4…", 0, total, name), cancellationToken);
                    ownedNew.Add(sourcePath);
                    fileName = Path.GetFileNameWithoutExtension(original) + ".mp4";
                    extension = ".mp4";
                    kind = "video";
                    length = new FileInfo(sourcePath).Length;
                }

                items.Add(new DropItem
                {
                    Id = NewItemId(),
                    FileName = fileName,
                    ContentType = DropKinds.ContentTypeFor(extension),
                    SourcePath = sourcePath,
                    ByteLength = length,
                    Kind = kind
                });
            }

            // MP4 is already the container for video; a single file is served raw.
            var bundle = DropKinds.Bundle(items);
            var display = DropKinds.DisplayName(items);

            string servedPath;
            string servedName;
            string servedType;
            long servedLength;
            if (items.Count == 1)
            {
                servedPath = items[0].SourcePath;
                servedName = items[0].FileName;
                servedType = items[0].ContentType;
                servedLength = items[0].ByteLength;
            }
            else
            {
                SetProgress("zip", 0.92, "Packing files…", 0, total, display);
                servedPath = DropZip.Create(items, fraction =>
                    SetProgress("zip", 0.92 + fraction * 0.07, "Packing files…", 0, total, display));
                ownedNew.Add(servedPath);
                servedName = SafeZipName(display);
                servedType = "application/zip";
                servedLength = new FileInfo(servedPath).Length;
            }

            if (servedLength > MaxBytes)
                throw new InvalidOperationException(
                    "This drop is limited to 250 MB.");

            var session = new DropSession
            {
                Token = NewToken(),
                Items = items,
                FileName = servedName,
                ContentType = servedType,
                SourcePath = servedPath,
                ByteLength = servedLength,
                IsVideo = items.Count == 1 && items[0].IsVideo,
                CanSaveToPhotos = items.All(x => x.CanSaveToPhotos),
                Bundle = bundle,
                ExpiresAt = DateTimeOffset.UtcNow + SessionLifetime,
                RemainingGets = MaxGets
            };
            List<string> replaced;
            lock (_gate)
            {
                ThrowIfStale(generation);
                replaced = _ownedFiles.ToList();
                _ownedFiles.Clear();
                _ownedFiles.AddRange(ownedNew);
                _session = session;
                _currentDropReachedFromLan = false;
                _preparing = false;
                _progress = new DropProgress
                {
                    Phase = "ready",
                    Fraction = 1,
                    Label = "Ready",
                    BytesTotal = session.ByteLength,
                    FileName = display
                };
            }
            DeleteOwned(replaced);
            AppLog.Info($"Publish ok token={session.Token} name={session.FileName} items={session.Items.Count} " +
                        $"bytes={session.ByteLength} bundle={session.Bundle} expires={session.ExpiresAt:o}");
            return session;
        }
        catch
        {
            DeleteOwned(ownedNew);
            lock (_gate)
            {
                if (_publishGeneration == generation)
                {
                    _preparing = false;
                    if (_session is null)
                        _progress = DropProgress.Idle;
                }
            }
            throw;
        }
    }

    public void Clear()
    {
        List<string> toDelete;
        lock (_gate)
        {
            _publishGeneration++;
            _session = null;
            toDelete = _ownedFiles.ToList();
            _ownedFiles.Clear();
            _currentDropReachedFromLan = false;
            _preparing = false;
            _progress = DropProgress.Idle;
        }
        DeleteOwned(toDelete);
        AppLog.Info("Session cleared");
    }

    /// <summary>URL for the Share card, with the token in the path.</summary>
    public static string PhoneUrl(string lanIp, string token)
    {
        return $"http://{lanIp}:{Port}/d/{token}?pc={Uri.EscapeDataString(BonjourAdvertiser.MachineName)}";
    }

    /// <summary>Loopback URL for opening the drop on this PC.</summary>
    public static string LocalTestUrl(string token)
    {
        return $"http://127.0.0.1:{Port}/d/{token}";
    }

    public void Dispose()
    {
        Clear();
        _bonjour.Dispose();
        if (_app is not null)
        {
            _app.StopAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
            _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    private int BeginPrepare(IReadOnlyList<string> paths)
    {
        var label = paths.Count == 1 ? $"Preparing {Path.GetFileName(paths[0])}…" : $"Preparing {paths.Count} files…";
        lock (_gate)
        {
            _publishGeneration++;
            var generation = _publishGeneration;
            _preparing = true;
            _progress = new DropProgress { Phase = "transcode", Fraction = 0, Label = label, FileName = label };
            return generation;
        }
    }

    private void ThrowIfStale(int generation)
    {
        lock (_gate)
        {
            if (_publishGeneration != generation)
                throw new OperationCanceledException("This drop was replaced.");
        }
    }

    private void SetProgress(string phase, double fraction, string label, long sent, long total, string fileName)
    {
        lock (_gate)
        {
            _progress = new DropProgress
            {
                Phase = phase, Fraction = fraction, Label = label,
                BytesSent = sent, BytesTotal = total, FileName = fileName
            };
        }
    }

    private void AddBytesSent(DropSession session, int n)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_session, session)) return;
            session.BytesSent += n;
            _progress = new DropProgress
            {
                Phase = "sending",
                Fraction = session.ByteLength <= 0 ? 1
                    : Math.Clamp((double)session.BytesSent / session.ByteLength, 0, 1),
                Label = $"Sending {DropKinds.DisplayName(session.Items)}…",
                BytesSent = session.BytesSent, BytesTotal = session.ByteLength,
                FileName = session.FileName
            };
        }
    }

    /// <summary>POST /debug/drop?path= publishes a file from this PC (loopback only).</summary>
    private IResult HandleDebugDrop(HttpContext context)
    {
        if (!IsLoopback(context))
            return Results.StatusCode(StatusCodes.Status403Forbidden);

        var path = context.Request.Query["path"].ToString();
        if (string.IsNullOrWhiteSpace(path))
        {
            AppLog.Warn("debug/drop missing path");
            return Results.Json(new { ok = false, error = "path query required" }, statusCode: StatusCodes.Status400BadRequest);
        }

        try
        {
            var session = Publish(path);
            return Results.Json(new { ok = true, token = session.Token, name = session.FileName, bytes = session.ByteLength, video = session.IsVideo });
        }
        catch (Exception e)
        {
            AppLog.Error("debug/drop failed", e);
            return Results.Json(new { ok = false, error = e.Message }, statusCode: StatusCodes.Status400BadRequest);
        }
    }

    /// <summary>Same text as the on-screen Logs panel (loopback only).</summary>
    private IResult HandleLogs(HttpContext context)
    {
        if (!IsLoopback(context))
        {
            AppLog.Warn("Rejected /logs from non-loopback");
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        }
        return Results.Text(AppLog.Tail(), "text/plain; charset=utf-8");
    }

    // ---- routes -------------------------------------------------------

    /// <summary>Dashboard poll: what is on this PC right now.</summary>
    private IResult HandleCurrent()
    {
        lock (_gate)
        {
            var progress = SnapshotProgress();
            var session = Valid(_session);
            if (session is null)
                return Results.Json(new
                {
                    drop = false,
                    // A conversion/zip that has not finished yet is not "no drop",
                    // so a slow mp4 can never flash the idle screen mid-way.
                    preparing = _preparing,
                    empty = true,
                    progress = progress.ToJson()
                });

            var items = session.Items.Select(i => new
            {
                id = i.Id,
                fileName = i.FileName,
                kind = i.Kind,
                byteLength = i.ByteLength,
                contentType = i.ContentType,
                canSaveToPhotos = i.CanSaveToPhotos
            }).ToArray();

            return Results.Json(new
            {
                drop = true,
                preparing = false,
                empty = false,
                token = session.Token,
                fileName = session.FileName,
                displayName = DropKinds.DisplayName(session.Items),
                remainingGets = session.RemainingGets,
                isVideo = session.IsVideo,
                canSaveToPhotos = session.CanSaveToPhotos,
                itemCount = session.Items.Count,
                bundle = session.Bundle,
                byteLength = session.ByteLength,
                url = "/d/" + session.Token,
                progress = progress.ToJson(),
                items
            });
        }
    }

    /// <summary>Snapshot of the drop progress, recounting a single file as it sends.</summary>
    private DropProgress SnapshotProgress()
    {
        var session = Valid(_session);
        if (session is not null && _progress.Phase == "sending")
        {
            return new DropProgress
            {
                Phase = "sending",
                Fraction = session.ByteLength <= 0 ? 1
                    : Math.Clamp((double)session.BytesSent / session.ByteLength, 0, 1),
                Label = _progress.Label,
                BytesSent = session.BytesSent, BytesTotal = session.ByteLength,
                FileName = session.FileName
            };
        }
        return _progress;
    }

    private IResult HandlePage(string token, HttpContext context)
    {
        var session = Peek(token, consume: false);
        if (session is null)
        {
            AppLog.Warn("HandlePage miss token=" + token);
            return Results.Content(ExpiredHtml(), "text/html; charset=utf-8", statusCode: StatusCodes.Status404NotFound);
        }
        AppLog.Info($"HandlePage ok token={token} name={session.FileName} items={session.Items.Count}");
        context.Response.Headers.CacheControl = "no-store";
        return Results.Content(ReceiverPage.Html(session), "text/html; charset=utf-8");
    }

    private IResult HandleFile(string token, HttpContext context)
    {
        var session = Peek(token, consume: false);
        if (session is null)
        {
            AppLog.Warn("HandleFile miss token=" + token);
            return Results.NotFound("This drop expired, was replaced, or the link is wrong.");
        }
        return ServeFile(session, session.SourcePath, session.ContentType, session.FileName, context);
    }

    private IResult HandleItem(string token, string id, HttpContext context)
    {
        var session = Peek(token, consume: false);
        if (session is null)
        {
            AppLog.Warn("HandleItem miss token=" + token);
            return Results.NotFound("This drop expired, was replaced, or the link is wrong.");
        }
        var item = session.Items.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.Ordinal));
        if (item is null) return Results.NotFound("That file is not in this drop.");
        return ServeFile(session, item.SourcePath, item.ContentType, item.FileName, context);
    }

    private IResult ServeFile(DropSession session, string path, string contentType, string downloadName,
                              HttpContext context)
    {
        if (!File.Exists(path))
        {
            AppLog.Warn("ServeFile source missing " + path);
            return Results.NotFound("The dropped file is no longer on disk.");
        }
        if (string.IsNullOrEmpty(context.Request.Headers.Range))
            AppLog.Info($"ServeFile ok name={downloadName} bytes={new FileInfo(path).Length}");

        context.Response.Headers.CacheControl = "no-store";

        // Buffer modest files and serve them without range processing.
        // Huge files still stream.
        try
        {
            var info = new FileInfo(path);
            if (info.Length <= 64L * 1024 * 1024)
            {
                var bytes = File.ReadAllBytes(path);
                AppLog.Info($"ServeFile buffered name={downloadName} bytes={bytes.Length}");
                return Results.File(bytes, contentType, downloadName, enableRangeProcessing: false);
            }
            return Results.File(
                new CountingReadStream(path, n => AddBytesSent(session, n)),
                contentType,
                downloadName,
                enableRangeProcessing: false);
        }
        catch (Exception e)
        {
            AppLog.Error("ServeFile failed for " + path, e);
            return Results.Problem("Could not send the dropped file.");
        }
    }

    private IResult HandleSavePc(string token, HttpContext context)
    {
        if (!IsLoopback(context))
        {
            AppLog.Warn("Rejected save-pc from non-loopback (Simple Browser / this PC only)");
            return Results.Json(new { ok = false, error = "save-pc is only for this PC simulator" },
                statusCode: StatusCodes.Status403Forbidden);
        }
        var session = Peek(token, consume: true);
        if (session is null)
        {
            AppLog.Warn("HandleSavePc miss token=" + token);
            return Results.Json(new { ok = false, error = "drop expired or wrong link" },
                statusCode: StatusCodes.Status404NotFound);
        }
        try
        {
            Directory.CreateDirectory(AppLog.SavedPhotosPath);
            var saved = new List<string>();
            foreach (var item in session.Items)
            {
                var dest = UniquePath(AppLog.SavedPhotosPath, item.FileName);
                File.Copy(item.SourcePath, dest, overwrite: false);
                saved.Add(dest);
            }
            AppLog.Info($"HandleSavePc wrote {saved.Count} file(s) to {AppLog.SavedPhotosPath}");
            return Results.Json(new { ok = true, saved = saved[0], paths = saved, bytes = session.ByteLength });
        }
        catch (Exception e)
        {
            AppLog.Error("HandleSavePc write failed", e);
            return Results.Json(new { ok = false, error = e.Message }, statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    private IResult HandleClear(string token)
    {
        var session = Peek(token, consume: false);
        if (session is null)
        {
            AppLog.Warn("HandleClear miss token=" + token);
            return Results.Json(new { ok = false, error = "already cleared or expired" }, statusCode: StatusCodes.Status404NotFound);
        }
        Clear();
        AppLog.Info("HandleClear ok token=" + token);
        return Results.Json(new { ok = true });
    }

    /// <summary>Send from iPhone: POST multipart/form-data, one or more file parts, to this PC.</summary>
    private async Task HandleFromPhone(HttpContext context)
    {
        // Kestrel and form limits are set on the builder; override per-request as well.
        var maxBodyFeature = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (maxBodyFeature is { IsReadOnly: false })
            maxBodyFeature.MaxRequestBodySize = MaxBytes;

        var declared = context.Request.ContentLength;
        if (declared is > MaxBytes)
        {
            context.Response.StatusCode = StatusCodes.Status413PayloadTooLarge;
            await context.Response.WriteAsJsonAsync(new { ok = false, error = "This drop is limited to 250 MB." });
            return;
        }
        long expected = context.Request.ContentLength ?? 0;
        long inbound = 0;
        SetIncomingProgress("receiving", 0, "Receiving from iPhone…", 0, expected, null);
        IncomingStarted?.Invoke(this, EventArgs.Empty);

        void NoteInbound(int n)
        {
            inbound += n;
            var shownTotal = expected > 0 ? expected : inbound;
            SetIncomingProgress("receiving",
                shownTotal <= 0 ? 0 : Math.Min((double)inbound / shownTotal, 0.95),
                "Receiving from iPhone…", inbound, shownTotal, null);
        }
        context.Request.Body = new ProgressReadStream(context.Request.Body, NoteInbound);

        IFormCollection form;
        try
        {
            form = await context.Request.ReadFormAsync(context.RequestAborted);
        }
        catch (Exception e)
        {
            AppLog.Warn($"from-phone form read failed: {e.Message}");
            SetIncomingProgress("idle", 0, "", 0, 0, null);
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            await context.Response.WriteAsJsonAsync(new { ok = false, error = "Could not read the upload." });
            return;
        }

        var files = form.Files;
        if (files.Count == 0)
        {
            SetIncomingProgress("idle", 0, "", 0, 0, null);
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            await context.Response.WriteAsJsonAsync(new { ok = false, error = "No files were attached." });
            return;
        }
        if (files.Count > 40)
        {
            SetIncomingProgress("idle", 0, "", 0, 0, null);
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            await context.Response.WriteAsJsonAsync(new { ok = false, error = "This drop is limited to 40 files at a time." });
            return;
        }

        foreach (var f in files)
        {
            var safeName = SafeIncomingName(f.FileName);
            if (DropKinds.IsBlocked(safeName))
            {
                SetIncomingProgress("idle", 0, "", 0, 0, null);
                context.Response.StatusCode = StatusCodes.Status415UnsupportedMediaType;
                await context.Response.WriteAsJsonAsync(new { ok = false, error = $"“{safeName}” can’t be sent (programs and scripts are blocked)." });
                return;
            }
        }

        var total = files.Sum(f => f.Length);
        if (total > MaxBytes)
        {
            SetIncomingProgress("idle", 0, "", 0, 0, null);
            context.Response.StatusCode = StatusCodes.Status413PayloadTooLarge;
            await context.Response.WriteAsJsonAsync(new { ok = false, error = "This drop is limited to 250 MB." });
            return;
        }

        Directory.CreateDirectory(AppLog.SavedPhotosPath);
        var saved = new List<string>();
        SetIncomingProgress("receiving", 0.97, "Saving on this PC…", inbound,
                            Math.Max(expected, inbound), files[0].FileName);
        try
        {
            foreach (var file in files)
            {
                context.RequestAborted.ThrowIfCancellationRequested();
                var fileName = SafeIncomingName(file.FileName);
                if (file.Length == 0)
                    throw new InvalidOperationException($"“{fileName}” is empty.");
                var dest = UniquePath(AppLog.SavedPhotosPath, fileName);
                await using var output = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                                                        64 * 1024, FileOptions.Asynchronous);
                saved.Add(dest);
                await using var input = file.OpenReadStream();
                var buffer = new byte[64 * 1024];
                int read;
                while ((read = await input.ReadAsync(buffer, context.RequestAborted)) > 0)
                    await output.WriteAsync(buffer.AsMemory(0, read), context.RequestAborted);
            }
            var names = saved.Select(path => Path.GetFileName(path) ?? "file").ToArray();
            var display = names.Length == 1 ? names[0] : $"{names.Length} files";
            SetIncomingProgress("ready", 1, "Received", total, total, display);
            AppLog.Info($"from-phone saved {saved.Count} file(s) bytes={total} to {AppLog.SavedPhotosPath}");
            FilesReceived?.Invoke(this, new IncomingFilesEventArgs
            {
                Paths = saved,
                DisplayName = display,
                Folder = AppLog.SavedPhotosPath,
                Bytes = total
            });
            await context.Response.WriteAsJsonAsync(new
            {
                ok = true,
                files = names,
                folder = AppLog.SavedPhotosPath,
                bytes = total
            });
        }
        catch (OperationCanceledException)
        {
            DeleteOwned(saved);
            SetIncomingProgress("idle", 0, "", 0, 0, null);
            AppLog.Warn("from-phone cancelled");
        }
        catch (Exception e)
        {
            DeleteOwned(saved);
            SetIncomingProgress("idle", 0, "", 0, 0, null);
            AppLog.Error("from-phone failed", e);
            context.Response.StatusCode = StatusCodes.Status500InternalServerError;
            await context.Response.WriteAsJsonAsync(new { ok = false, error = e.Message });
        }
        finally
        {
            lock (_gate)
            {
                if (_incoming.Phase == "ready")
                    _incoming = DropProgress.Idle;
            }
        }
    }

    private void SetIncomingProgress(string phase, double fraction, string label, long sent, long total, string? fileName)
    {
        lock (_gate)
        {
            _incoming = new DropProgress
            {
                Phase = phase, Fraction = fraction, Label = label,
                BytesSent = sent, BytesTotal = total, FileName = fileName
            };
        }
    }

    private static string SafeIncomingName(string? fileName)
    {
        var name = Path.GetFileName(fileName ?? "");
        if (string.IsNullOrWhiteSpace(name))
            return "file";
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name;
    }

    /// <summary>Looks up the current drop by token; only /save-pc consumes a get.</summary>
    private DropSession? Peek(string token, bool consume)
    {
        lock (_gate)
        {
            var session = Valid(_session);
            if (session is null)
            {
                AppLog.Info($"Peek miss: no valid session consume={consume}");
                return null;
            }

            var expected = Encoding.UTF8.GetBytes(session.Token);
            var presented = Encoding.UTF8.GetBytes(token);
            if (expected.Length != presented.Length ||
                !CryptographicOperations.FixedTimeEquals(expected, presented))
            {
                AppLog.Warn($"Peek token mismatch consume={consume}");
                return null;
            }

            if (consume)
            {
                if (session.RemainingGets <= 0) { AppLog.Warn("Peek consume but RemainingGets=0"); _session = null; return null; }
                session.RemainingGets--;
            }
            return session;
        }
    }

    /// <summary>
    /// Remember that another machine reached this PC, and whether it reached the
    /// current drop through /current, a /d/{token} route, or /from-phone.
    /// </summary>
    private void NoteLanClient(HttpContext context)
    {
        var ip = context.Connection.RemoteIpAddress;
        if (ip is null || IsLoopbackAddress(ip)) return;

        var path = context.Request.Path.Value ?? "";
        var method = context.Request.Method;
        var countsAsPhone = HttpMethods.IsGet(method) &&
                            (path.Equals("/current", StringComparison.OrdinalIgnoreCase) ||
                             path.StartsWith("/d/", StringComparison.OrdinalIgnoreCase))
                            || HttpMethods.IsPost(method) && path.Equals("/from-phone", StringComparison.OrdinalIgnoreCase);

        lock (_gate)
        {
            _lanClientSeen = true;
            if (!countsAsPhone) return;
            var session = Valid(_session);
            if (session is null) return;

            if (path.Equals("/current", StringComparison.OrdinalIgnoreCase))
            {
                if (!_currentDropReachedFromLan)
                    AppLog.Info($"LAN iPhone reached /current from {ip} token={session.Token}");
                _currentDropReachedFromLan = true;
                return;
            }

            // Any token-bearing route counts once the current drop is known.
            var rest = path.Length > 3 ? path[3..] : "";
            var slash = rest.IndexOf('/');
            var token = slash < 0 ? rest : rest[..slash];
            if (string.Equals(token, session.Token, StringComparison.Ordinal))
                _currentDropReachedFromLan = true;
        }
    }

    /// <summary>True when a request comes from this PC itself (loopback, also IPv4-mapped).</summary>
    private static bool IsLoopback(HttpContext context)
    {
        return IsLoopbackAddress(context.Connection.RemoteIpAddress);
    }

    private static bool IsLoopbackAddress(IPAddress? ip)
    {
        if (ip is null) return false;
        if (IPAddress.IsLoopback(ip)) return true;
        return ip.IsIPv4MappedToIPv6 && IPAddress.IsLoopback(ip.MapToIPv4());
    }

    // ---- helpers ------------------------------------------------------

    /// <summary>
    /// Expand dragged paths: a folder becomes the files that sit directly inside it
    /// (subfolders are not followed, so a drop can never recurse into something huge).
    /// </summary>
    private static List<string> ResolvePaths(IReadOnlyList<string> paths)
    {
        var found = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            if (string.IsNullOrWhiteSpace(path)) continue;
            if (Directory.Exists(path))
            {
                foreach (var inside in Directory.EnumerateFiles(path))
                    AddPath(inside, found, seen);
            }
            else
            {
                AddPath(path, found, seen);
            }
        }
        return found;
    }

    private static void AddPath(string path, List<string> found, HashSet<string> seen)
    {
        if (!File.Exists(path))
        {
            AppLog.Warn("Publish skipped missing " + path);
            return;
        }
        if (DropKinds.IsBlocked(path))
            throw new InvalidOperationException(
                $"“{Path.GetFileName(path)}” can’t be sent (programs and scripts are blocked).");
        if (!seen.Add(path)) return;
        found.Add(path);
    }

    private static string UniquePath(string directory, string fileName)
    {
        var name = Path.GetFileName(fileName);
        if (string.IsNullOrWhiteSpace(name)) name = "file";
        var candidate = Path.Combine(directory, name);
        if (!File.Exists(candidate)) return candidate;

        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        for (var n = 2; n < 1000; n++)
        {
            candidate = Path.Combine(directory, $"{stem}-{n}{ext}");
            if (!File.Exists(candidate)) return candidate;
        }
        return Path.Combine(directory, $"{stem}-{Guid.NewGuid():N}{ext}");
    }

    private static DropSession? Valid(DropSession? session)
    {
        if (session is null) return null;
        if (session.ExpiresAt < DateTimeOffset.UtcNow || session.RemainingGets <= 0) return null;
        return session;
    }

    private static string NewToken()
    {
        var bytes = RandomNumberGenerator.GetBytes(24);
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static string NewItemId() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();

    private static string SafeZipName(string display)
    {
        var cleaned = new string(display.Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-').ToArray()).Trim();
        if (string.IsNullOrWhiteSpace(cleaned)) cleaned = "drop";
        return cleaned.Replace(' ', '-') + ".zip";
    }

    /// <summary>Delete only the copies this server owns: transcodes and built zips.</summary>
    private static void DeleteOwned(IEnumerable<string> paths)
    {
        foreach (var path in paths)
            Mp4Transcoder.DeleteFile(path);
    }

    private static IResult HandleBrandMark()
    {
#if WINDOWS
        var info = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/app-icon.png"));
        if (info?.Stream is null)
            return Results.NotFound();
        using var stream = info.Stream;
#else
        // No WPF here: the same file is embedded in the assembly.
        using var stream = typeof(TransferServer).Assembly.GetManifestResourceStream("DropToPhone.Assets.app-icon.png");
        if (stream is null)
            return Results.NotFound();
#endif
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return Results.File(copy.ToArray(), "image/png");
    }

    private static string ExpiredHtml() => $$"""
        <!DOCTYPE html><html><head><meta name="viewport" content="width=device-width, initial-scale=1">
        <title>Drop expired</title>
        <style>
          :root { color-scheme: light; }
          body { font-family: system-ui, -apple-system, sans-serif; background: #f2f4f5; color: #1d2939; padding: 0; margin: 0; }
          {{BrandWebChrome.Css}}
        </style>
        </head>
        <body>
        {{BrandWebChrome.Bar("This drop is gone. Drop again on Windows.")}}
        <div class="phone-body">
          <p class="status">This drop expired, was replaced, or the link is wrong. Drop the files again on the PC.</p>
        </div>
        {{BrandWebChrome.Sheets()}}
        {{BrandWebChrome.Script}}
        </body></html>
        """;
}
