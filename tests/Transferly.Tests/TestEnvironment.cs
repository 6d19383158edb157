using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Transferly.Tests;

/// <summary>
/// Points HOME and the app's LocalApplicationData at a temporary folder before any store is used,
/// so no test touches the real user's folders.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "transferly-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The relay and feed stand-in that every test shares.
    /// </summary>
    public static string StubUrl { get; private set; } = "";

    [ModuleInitializer]
    internal static void Initialize()
    {
        // GetFolderPath answers "" for a folder that does not exist yet.
        var data = Directory.CreateDirectory(Path.Combine(Home, ".local", "share")).FullName;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Home, true); } catch { } };
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Environment.SetEnvironmentVariable("TRANSFERLY_DISCOVERY_ADDRESS", "127.0.0.1");
        StubUrl = StartStubAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("TRANSFERLY_RELAY_URL", StubUrl + "/transferly/");
    }

    /// <summary>
    /// Starts the relay and feed stand-in on 127.0.0.1 and answers its address.
    /// </summary>
    public static async Task<string> StartStubAsync(params string[] args)
    {
        var app = Transferly.Stubs.RelayStub.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", .. args]);
        await app.StartAsync();
        return app.Urls.First();
    }

    /// <summary>
    /// A file of random bytes under the given name, in a folder of its own.
    /// </summary>
    public static string NewFile(string name, int size)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Home, "outbox", Guid.NewGuid().ToString("N"))).FullName;
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(size));
        return path;
    }

    public static string Downloads => Path.Combine(Home, "Downloads", "Transferly");

    /// <summary>
    /// A second device's identity, made as DeviceIdentityStore makes one, but never stored.
    /// </summary>
    public static DeviceIdentity OtherIdentity()
    {
        using var rsa = RSA.Create(2048);
        var publicKey = rsa.ExportSubjectPublicKeyInfo();
        return new DeviceIdentity(Guid.NewGuid().ToString(), Convert.ToBase64String(publicKey),
            Convert.ToBase64String(rsa.ExportPkcs8PrivateKey()), DeviceIdentityStore.Fingerprint(publicKey));
    }
}
