/*
 * Builds a whole launcher for the tests: a temporary home that XDG_DATA_HOME points at, a settings
 * file written before the first start, and a container from AddLauncherCore in which the window
 * shell and the handler behind every factory-made HttpClient are replaced by fakes. FakeServer
 * answers by URL path from a table that tests may rewrite, records each path it is asked for, and
 * can throw as if offline; ServeMirror fills that table with a small game mirror whose hashes
 * match the bytes it serves. Restart disposes the container and builds a new one over the same
 * files, which is how tests check what one launch leaves for the next. Until polls for work that
 * view-models start without returning a task.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DravaRa.Launcher.Config;
using DravaRa.Launcher.Ui;
using Microsoft.Extensions.DependencyInjection;

// The launcher's root comes from XDG_DATA_HOME, which is process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DravaRa.Launcher.Tests;

/// <summary>
/// The launcher as the program wires it (CoreBootstrapper), in a temporary root, with a fake
/// server behind every HTTP client and a fake window shell.
/// </summary>
public sealed class Harness : IDisposable
{
    /// <summary>
    /// The only password the fake login routes accept: they check whether the raw request body
    /// contains this text, whatever the name.
    /// </summary>
    public const string Password = "correct-horse";

    public const string MirrorManifest = "http://mirror.test/dravara/manifest.json";

    /// <summary>
    /// The stand-in for Java and the game: collects the handoff over the token socket, keeps it and
    /// its arguments in handoff.txt in its working directory, runs while a file "hold" is there,
    /// and exits with code 3.
    /// </summary>
    public const string Game = """
        #!/bin/sh
        exec python3 - "$@" <<'PY'
        import os, socket, sys, time
        path = [a for a in sys.argv[1:] if a.startswith("-Ddravara.session.socket=")][0].split("=", 1)[1]
        s = socket.socket(socket.AF_UNIX)
        s.connect(path)
        s.sendall(b"DRAVARA-HELLO\n")
        open("handoff.txt", "w").write(s.makefile().readline() + "\n".join(sys.argv[1:]))
        while os.path.exists("hold"): time.sleep(0.05)
        sys.exit(3)
        PY
        """;

    /// <summary>
    /// A fresh temporary folder for each Harness, deleted again in Dispose.
    /// </summary>
    private readonly string home = Directory.CreateTempSubdirectory("dravara-test-").FullName;

    public Harness(Action<LauncherConfig>? configure = null)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        // Points every backend and download URL at the hosts api.test and mirror.test. FakeServer
        // tells requests apart by path alone, so the host names only need to be consistent.
        var config = new LauncherConfig
        {
            AuthProvider = AuthProvider.DravaRaApi,
            DevelopmentApiUrl = "http://api.test/",
            DrataZaApiUrl = "http://api.test/",
            PatchManifestUrl = string.Empty,
            VersionManifestUrl = "http://mirror.test/game/versions.json",
            AssetResourcesUrl = "http://mirror.test/resources",
            JavaRuntimeIndexUrl = "http://mirror.test/java/all.json",
        };
        // The hook runs before the save, so a change such as AuthProvider is what the very first
        // start reads.
        configure?.Invoke(config);
        LauncherConfig.Save(Root, config);
        Restart();
    }

    public string Root => Path.Combine(home, "DravaRaLauncher");

    /// <summary>
    /// One instance is kept across restarts, so route changes made before a Restart still hold
    /// after it.
    /// </summary>
    public FakeServer Server { get; } = new();

    public FakeShell Shell { get; } = new();

    /// <summary>
    /// Set by Restart; the constructor calls Restart, so it is filled before any test code runs.
    /// </summary>
    public ServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// Resolved from the current container, so after a Restart it reflects the saved settings, such
    /// as a new game directory.
    /// </summary>
    public LauncherPaths Paths => Get<LauncherPaths>();

    /// <summary>
    /// GetRequiredService throws when T is not registered, which makes a wiring mistake fail the
    /// test at once.
    /// </summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public string Log(string name) => ReadShared(Path.Combine(Paths.LogDirectory, name));

    /// <summary>
    /// FileShare.ReadWrite lets the test open a log that the launcher still holds open for writing.
    /// </summary>
    public static string ReadShared(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }

    /// <summary>A new start of the launcher over the same root and settings file.</summary>
    public void Restart()
    {
        // Services is null on the first call from the constructor. Otherwise the old container is
        // disposed first, which ends the services it created, as closing the launcher would.
        Services?.Dispose();
        var services = new ServiceCollection();
        services.AddLauncherCore();
        services.AddSingleton<IAppShell>(Shell);
        // Every client made through the HTTP client factory gets this same FakeServer as its
        // primary handler.
        services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(() => Server));
        Services = services.BuildServiceProvider();
    }

    /// <summary>Waits for work that a view-model started without handing back a task.</summary>
    public static async Task Until(Func<bool> condition, int seconds = 20)
    {
        // Checks every 20 ms and counts only the time spent sleeping. With the default of 20
        // seconds, the assertion fails when the condition is still false after 1000 sleeps.
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.True(waited < seconds * 1000, "condition not reached in time");
            await Task.Delay(20);
        }
    }

    public void Dispose()
    {
        Services.Dispose();
        // Only an IOException is swallowed, so a file left open does not fail the test; other
        // errors still propagate.
        try { Directory.Delete(home, recursive: true); } catch (IOException) { }
    }
}

/// <summary>
/// Counts Shutdown calls and runs the OnShutdown hook. Post runs the action at once on the caller's
/// thread, so work the launcher posts to its UI happens synchronously in the tests.
/// </summary>
public sealed class FakeShell : IAppShell
{
    public int Shutdowns { get; private set; }

    /// <summary>Runs as the launcher shuts down.</summary>
    public Action? OnShutdown { get; set; }

    public void Shutdown()
    {
        Shutdowns++;
        OnShutdown?.Invoke();
    }

    public void Minimize() { }

    public void Post(Action action) => action();
}

/// <summary>
/// Plays the servers: the two auth backends and the news of api.test, and a small game mirror.
/// One account exists (Steve, <see cref="Harness.Password"/>); the name "Taken" is registered.
/// </summary>
public sealed class FakeServer : HttpMessageHandler
{
    public FakeServer()
    {
        // The one session every successful default route returns: Steve with access-1 and
        // refresh-1.
        var session = new { accessToken = "access-1", refreshToken = "refresh-1", expiresIn = 900, player = new { uuid = "u-1", username = "Steve", displayName = "Steve" } };
        var refused = Json(new { code = "invalid_credentials", message = "Incorrect player name or password." }, HttpStatusCode.Unauthorized);
        Routes["/api/health"] = _ => Json(new { status = "ok" });
        Routes["/api/auth/login"] = body => body.Contains(Harness.Password) ? Json(session) : refused;
        // Accepts only a body containing refresh-1 and answers with the same session, so refresh-1
        // stays valid after it is used.
        Routes["/api/auth/refresh"] = body => body.Contains("refresh-1") ? Json(session) : refused;
        // The quotes are part of the match, so only the name "Taken" written as a JSON string
        // counts as taken.
        Routes["/api/auth/register"] = body => body.Contains("\"Taken\"")
            ? Json(new { code = "username_taken", message = "That player name is already taken." }, HttpStatusCode.Conflict)
            : Json(session);
        Routes["/api/game/session"] = _ => Json(new { sessionId = "session-1", gameToken = "game-token-1", expiresIn = 300 });
        Routes["/auth/game-login"] = body => body.Contains(Harness.Password)
            ? Json(new { gameToken = "game-token-1", sessionId = "session-1", expiresIn = 300 })
            : new HttpResponseMessage(HttpStatusCode.Unauthorized);
        // The development backend's register answers with a status alone: Created, or Conflict for
        // "Taken".
        Routes["/auth/register"] = body => new HttpResponseMessage(body.Contains("\"Taken\"") ? HttpStatusCode.Conflict : HttpStatusCode.Created);
        // Article i has category[i], the title category plus index (as in "Events 1"), and a day
        // of 10 minus i, so index 0 is the newest.
        Routes["/api/news"] = _ => Json(new
        {
            articles = new[] { "Patch Notes", "Events", "Patch Notes", "Patch Notes", "Patch Notes" }
                .Select((category, i) => new { category, date = $"2026-12-{10 - i:00}", title = $"{category} {i}", excerpt = "Summary", body = new[] { "Body" } }),
        });
    }

    /// <summary>By URL path; each gets the request body.</summary>
    public Dictionary<string, Func<string, HttpResponseMessage>> Routes { get; } = new();

    /// <summary>
    /// Each requested path in arrival order, including those made while Offline; the lock is there
    /// because requests can arrive at the same time.
    /// </summary>
    public List<string> Requests { get; } = new();

    public bool Offline { get; set; }

    public static HttpResponseMessage Json(object value, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = JsonContent.Create(value) };

    /// <summary>
    /// Serves the same bytes for every request to the path, replacing any earlier route.
    /// </summary>
    public void Serve(string path, byte[] bytes) =>
        Routes[path] = _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) };

    public void Serve(string path, object json) => Serve(path, JsonSerializer.SerializeToUtf8Bytes(json));

    /// <summary>
    /// Both hashes are given as lowercase hex, the form written into the mirror's manifests.
    /// </summary>
    public static string Sha1(byte[] bytes) => Convert.ToHexString(SHA1.HashData(bytes)).ToLowerInvariant();

    public static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// A game mirror for the settings' default versions: the version list, a vanilla profile with
    /// its client, a library, a library its rules exclude, one asset, a Java runtime whose java is
    /// <paramref name="java"/>, and DRAVARA's patch manifest with the NeoForge profile and the mod.
    /// </summary>
    public void ServeMirror(string java)
    {
        var client = Encoding.UTF8.GetBytes("client");
        var library = Encoding.UTF8.GetBytes("library");
        var asset = Encoding.UTF8.GetBytes("asset");
        var assetHash = Sha1(asset);
        var index = JsonSerializer.SerializeToUtf8Bytes(new { objects = new Dictionary<string, object> { ["sounds/a.ogg"] = new { hash = assetHash, size = asset.Length } } });
        Serve("/game/client.jar", client);
        Serve("/game/lib-1.0.jar", library);
        Serve("/game/index.json", index);
        // The asset sits under the first two hex characters of its SHA-1 and then the full hash,
        // below the path that AssetResourcesUrl names.
        Serve($"/resources/{assetHash[..2]}/{assetHash}", asset);
        // Download URLs are relative, so they resolve against /game/, where the profile itself is
        // served.
        var profile = JsonSerializer.SerializeToUtf8Bytes(new
        {
            id = "1.21.1",
            type = "release",
            mainClass = "net.minecraft.client.main.Main",
            assetIndex = new { id = "17", url = "index.json", sha1 = Sha1(index) },
            javaVersion = new { component = "java-runtime-delta", majorVersion = 21 },
            downloads = new { client = new { url = "client.jar", sha1 = Sha1(client) } },
            arguments = new { jvm = new object[] { "-cp", "${classpath}" }, game = new object[] { "--username", "${auth_player_name}" } },
            libraries = new object[]
            {
                new { name = "org.example:lib:1.0", downloads = new { artifact = new { url = "lib-1.0.jar", sha1 = Sha1(library), path = "org/example/lib/1.0/lib-1.0.jar" } } },
                new { name = "org.example:other:1.0", rules = new[] { new { action = "disallow" } }, downloads = new { artifact = new { url = "other-1.0.jar", sha1 = "00", path = "org/example/other/1.0/other-1.0.jar" } } },
            },
        });
        // The version list must carry the SHA-1 of exactly these profile bytes.
        Serve("/game/1.21.1.json", profile);
        Serve("/game/versions.json", new { versions = new[] { new { id = "1.21.1", url = "1.21.1.json", sha1 = Sha1(profile) } } });

        var javaBytes = Encoding.UTF8.GetBytes(java);
        Serve("/java/runtime/java", javaBytes);
        // One directory entry and one executable file, whose raw URL "java" resolves to
        // /java/runtime/java, next to the manifest.
        Serve("/java/runtime/manifest.json", new
        {
            files = new Dictionary<string, object>
            {
                ["bin"] = new { type = "directory" },
                ["bin/java"] = new { type = "file", executable = true, downloads = new { raw = new { url = "java", sha1 = Sha1(javaBytes) } } },
            },
        });
        var release = new[] { new { manifest = new { url = "runtime/manifest.json" } } };
        // The same release is listed under every platform key, so whichever key the running OS
        // selects, the runtime is found.
        Serve("/java/all.json", new[] { "linux", "linux-arm64", "linux-i386", "mac-os", "mac-os-arm64", "windows-x64", "windows-x86", "windows-arm64" }
            .ToDictionary(platform => platform, _ => new Dictionary<string, object> { ["java-runtime-delta"] = release }));

        // Inherits from 1.21.1, so launching it also needs the vanilla profile above.
        var neoForge = JsonSerializer.SerializeToUtf8Bytes(new
        {
            id = "neoforge-21.1.77",
            inheritsFrom = "1.21.1",
            mainClass = "net.neoforged.Launcher",
            arguments = new { jvm = new object[] { "-DlibraryDirectory=${library_directory}" }, game = new object[] { "--version", "${version_name}" } },
        });
        var mod = Encoding.UTF8.GetBytes("mod");
        var files = new List<object>();
        // Each file is served under /dravara/ followed by its path and is listed with its size and
        // SHA-256, so the manifest matches what is served.
        foreach (var (path, bytes) in new[] { ("versions/neoforge-21.1.77/neoforge-21.1.77.json", neoForge), ("mods/dravara-1.0.0.jar", mod) })
        {
            Serve("/dravara/" + path, bytes);
            files.Add(new { path, size = bytes.Length, sha256 = Sha256(bytes) });
        }

        Serve("/dravara/manifest.json", new { version = "1.0.0", files });
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The path is recorded before the Offline check, so a request that fails still appears in
        // Requests.
        var path = request.RequestUri!.AbsolutePath;
        lock (Requests)
        {
            Requests.Add(path);
        }

        if (Offline)
        {
            throw new HttpRequestException("No connection could be made.");
        }

        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(ct);
        // Routing uses AbsolutePath alone, so host and query are ignored; an unknown path gets
        // 404.
        return Routes.TryGetValue(path, out var route) ? route(body) : new HttpResponseMessage(HttpStatusCode.NotFound);
    }
}
