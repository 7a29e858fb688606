using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Transcribe2Text.Linux;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Transcribe2Text.Tests;

/// <summary>
/// The Linux platform parts under a temporary folder, bUnit contexts holding the app's own services
/// (MauiProgram), the stand-in servers, and the tiny Whisper model and WAV files the tests make.
/// </summary>
public static class TestApp
{
    /// <summary>
    /// Created once per test run and handed to the platform as its base folder; every generated
    /// file lives beneath it.
    /// </summary>
    public static readonly string Root = Directory.CreateTempSubdirectory("t2t-tests-").FullName;

    /// <summary>
    /// Runs when the test assembly loads, so the platform is set up before any test reads
    /// FileSystem paths.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize() => LinuxPlatform.Initialize(typeof(MauiProgram).Assembly, Root);

    public static string CacheFolder => Path.Combine(FileSystem.CacheDirectory, Constants.DataFolder);

    public static string ModelPath => Path.Combine(CacheFolder, Constants.WhisperModel);

    public static string LicensePath => Path.Combine(FileSystem.AppDataDirectory, Constants.DataFolder, "license.json");

    /// <summary>A fresh install: no model, no licence, no restored Whisper runtime, no settings.</summary>
    public static void Reset()
    {
        // Both folders are deleted recursively, and a missing folder is skipped, so Reset also
        // works on a first run.
        foreach (var folder in new[] { CacheFolder, Path.Combine(FileSystem.AppDataDirectory, Constants.DataFolder) })
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        // Setting a variable to null removes it, so server URLs, save folder or microphone file
        // left by one test don't leak into the next.
        foreach (var setting in new[] { "GITHUB_API_URL", "LICENSE_SERVER_URL", "WHISPER_MODEL_URL", "SAVE_FOLDER", "MICROPHONE_WAV" })
            Environment.SetEnvironmentVariable("TRANSCRIBE2TEXT_" + setting, null);
    }

    public static BunitContext CreateContext(Action<IServiceCollection>? replace = null)
    {
        var context = new BunitContext();
        // Loose mode makes unplanned JavaScript interop calls return defaults instead of failing
        // the render.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        // Services not registered with bUnit resolve from a freshly built app container, so pages
        // get the app's real services.
        context.Services.AddFallbackServiceProvider(MauiProgram.CreateMauiApp().Services);
        // Overrides go into bUnit's own collection, which is consulted before the fallback, so a
        // replacement such as BrokenMicrophone wins.
        replace?.Invoke(context.Services);
        // Re-initializes the platform with this context's renderer dispatcher, replacing the
        // module-load setup.
        LinuxPlatform.Initialize(typeof(MauiProgram).Assembly, Root, context.Renderer.Dispatcher);
        return context;
    }

    public static string? LastNavigation(BunitContext context, out bool forceLoad)
    {
        // bUnit keeps history newest first, so this is the latest navigation, or null if the page
        // never navigated.
        var last = context.Services.GetRequiredService<Bunit.TestDoubles.BunitNavigationManager>().History.FirstOrDefault();
        forceLoad = last?.Options.ForceLoad == true;
        return last is null ? null : new Uri(last.Uri, UriKind.RelativeOrAbsolute).IsAbsoluteUri ? new Uri(last.Uri).AbsolutePath : last.Uri;
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port, which is released when the listener is
        // disposed on return.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>Starts the stand-in servers and points the app's settings at them.</summary>
    public static HttpListener StartServers(string? release, string? filesFolder = null)
    {
        var port = FreePort();
        var url = $"http://127.0.0.1:{port}";
        // All three settings share one base address (GitHub API at the root, licence under
        // /license, model under /files/), so one listener on the port serves them all. The
        // returned listener is left to the caller.
        Environment.SetEnvironmentVariable("TRANSCRIBE2TEXT_GITHUB_API_URL", url);
        Environment.SetEnvironmentVariable("TRANSCRIBE2TEXT_LICENSE_SERVER_URL", url + "/license");
        Environment.SetEnvironmentVariable("TRANSCRIBE2TEXT_WHISPER_MODEL_URL", url + "/files/" + Constants.WhisperModel);
        return StandInServers.Start(port, release, filesFolder);
    }

    /// <summary>Captures what the app writes to the console, such as the host launcher's lines.</summary>
    public static StringWriter CaptureConsole()
    {
        var output = new StringWriter();
        // The synchronized wrapper serializes writes from background threads. Console.Out is not
        // restored here.
        Console.SetOut(TextWriter.Synchronized(output));
        return output;
    }

    public static string WriteToneWav(string name, double seconds = 3)
    {
        var path = Path.Combine(Root, name);
        // A 440 Hz sine at gain 0.3, 16 kHz mono, 16-bit PCM, so the default 3 seconds gives 48000
        // samples. A file with the same name is overwritten.
        WaveFileWriter.CreateWaveFile16(path, new SignalGenerator(16000, 1) { Frequency = 440, Gain = 0.3 }.Take(TimeSpan.FromSeconds(seconds)));
        return path;
    }

    /// <summary>Places the tiny model at the path Startup computes.</summary>
    public static void PlaceTinyModel()
    {
        var tiny = Path.Combine(Root, "tiny-model.bin");
        // Generated once per Root and reused, since Reset deletes only the copy at ModelPath.
        if (!File.Exists(tiny))
            WriteTinyModel(tiny);
        Directory.CreateDirectory(CacheFolder);
        File.Copy(tiny, ModelPath, true);
    }

    /// <summary>
    /// A random Whisper model in the ggml layout (shared/PLAN.md): state size 16, four layers, the
    /// full vocabulary size, gaussian values, f16 weight matrices. Whisper.net loads and runs it.
    /// </summary>
    private static void WriteTinyModel(string path)
    {
        // S feeds both the header and every tensor shape below, so changing it keeps them in step;
        // the fixed seed makes each run's model identical.
        const int S = 16;
        var random = new Random(7);
        using var writer = new BinaryWriter(File.Create(path));
        // A magic number, then eleven header integers, two of which are S.
        writer.Write(0x67676d6c);
        foreach (var value in new[] { 51865, 1500, S, 2, 4, 448, S, 2, 4, 80, 1 })
            writer.Write(value);
        writer.Write(80);
        writer.Write(201);
        for (var i = 0; i < 80 * 201; i++)
            writer.Write((float)random.NextDouble() * 0.01f);
        writer.Write(1);
        writer.Write(1);
        writer.Write((byte)' ');

        void Tensor(string name, params int[] dims)
        {
            var bytes = Encoding.UTF8.GetBytes(name);
            // Only .weight tensors with two or more dimensions are stored as f16; one-dimensional
            // layer-norm weights and all biases stay f32.
            var half = dims.Length >= 2 && name.EndsWith(".weight");
            // Each tensor header is the dimension count, the name length and a type flag (1 for
            // f16, 0 for f32), then the dimensions and the name bytes, followed by the values.
            writer.Write(dims.Length);
            writer.Write(bytes.Length);
            writer.Write(half ? 1 : 0);
            foreach (var dim in dims)
                writer.Write(dim);
            writer.Write(bytes);
            // The element count is the product of the dimensions as a long; the 16 by 51865 token
            // embedding writes 829840 values.
            for (var i = dims.Aggregate(1L, (a, b) => a * b); i > 0; i--)
            {
                // A Box–Muller transform scaled by 0.5. Because 1 - NextDouble lies in (0, 1], the
                // logarithm never sees zero.
                var value = (float)(Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble()) * 0.5);
                if (half)
                    writer.Write((Half)value);
                else
                    writer.Write(value);
            }
        }

        void Block(string prefix, bool cross)
        {
            foreach (var part in cross ? new[] { "attn", "cross_attn" } : ["attn"])
            {
                Tensor($"{prefix}{part}_ln.weight", S);
                Tensor($"{prefix}{part}_ln.bias", S);
                foreach (var weight in new[] { "query", "key", "value", "out" })
                    Tensor($"{prefix}{part}.{weight}.weight", S, S);
                // The key projection gets no bias.
                foreach (var bias in new[] { "query", "value", "out" })
                    Tensor($"{prefix}{part}.{bias}.bias", S);
            }

            Tensor(prefix + "mlp_ln.weight", S);
            Tensor(prefix + "mlp_ln.bias", S);
            // The MLP widens from S to 4 * S and back, here 16 to 64 to 16.
            Tensor(prefix + "mlp.0.weight", S, 4 * S);
            Tensor(prefix + "mlp.0.bias", 4 * S);
            Tensor(prefix + "mlp.2.weight", 4 * S, S);
            Tensor(prefix + "mlp.2.bias", S);
        }

        Tensor("encoder.positional_embedding", S, 1500);
        Tensor("encoder.conv1.weight", 3, 80, S);
        Tensor("encoder.conv1.bias", 1, S);
        Tensor("encoder.conv2.weight", 3, S, S);
        Tensor("encoder.conv2.bias", 1, S);
        Tensor("encoder.ln_post.weight", S);
        Tensor("encoder.ln_post.bias", S);
        for (var i = 0; i < 4; i++)
            Block($"encoder.blocks.{i}.", cross: false);
        for (var i = 0; i < 4; i++)
            Block($"decoder.blocks.{i}.", cross: true);
        Tensor("decoder.positional_embedding", S, 448);
        Tensor("decoder.token_embedding.weight", S, 51865);
        Tensor("decoder.ln.weight", S);
        Tensor("decoder.ln.bias", S);
    }
}
