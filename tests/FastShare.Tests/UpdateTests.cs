using System.Reflection;
using System.Reflection.Emit;

namespace FastShare.Tests;

/// <summary>Updates from a FastShare that serves its release folder: through the update host and through the website.</summary>
public class UpdateTests
{
    [Fact]
    public async Task ANewerBuildIsFoundAndItsPackageDownloadsWhole()
    {
        string release = Directory.CreateTempSubdirectory("release-").FullName;
        // An empty assembly named FastShare, stamped with file version 999.0.0 and saved as the
        // main exe, so the release folder offers a build newer than this one.
        var exe = new PersistedAssemblyBuilder(new AssemblyName("FastShare"), typeof(object).Assembly);
        exe.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor([typeof(string)])!, ["999.0.0"]));
        exe.DefineDynamicModule("FastShare");
        exe.Save(Path.Combine(release, Updater.MainExe));
        File.WriteAllText(Path.Combine(release, "GUIDE.md"), "guide");
        // What marks this PC as one that offers updates.
        using var serving = new Mutex(false, Updater.ServingMutexName);
        await using var host = await Loopback.StartAsync();
        // Restarted so the release path set below takes effect.
        await host.Server.StopAsync();
        host.Config.ReleasePath = release;
        await host.Server.StartAsync(host.Config);
        int port = host.Config.Port;
        string fingerprint = host.Server.Info!.Fingerprint;
        // The package built from the release folder is the byte-for-byte reference for both
        // downloads.
        byte[] package = File.ReadAllBytes(Updater.BuildPackage(release));

        Assert.Null(await Updater.CheckAsync("127.0.0.1", port, ""));   // no fingerprint trusts no certificate
        var offered = await Updater.CheckAsync("127.0.0.1", port, fingerprint);
        Assert.True(Updater.IsNewer(offered!.Version));
        string zip = await Updater.DownloadAsync("127.0.0.1", port, fingerprint, (_, _) => { }, CancellationToken.None);
        Assert.Equal(package, File.ReadAllBytes(zip));

        // With no base address, no update is found.
        WebUpdate.BaseAddress = "";
        Assert.Null(await WebUpdate.CheckAsync());
        WebUpdate.BaseAddress = $"127.0.0.1:{port}";
        var web = await WebUpdate.CheckAsync();
        // Used records the https address that answered.
        Assert.Equal((offered.Version, offered.Bytes, $"https://127.0.0.1:{port}/"), (web!.Version, web.Bytes, WebUpdate.Used));
        zip = await WebUpdate.DownloadAsync(web, (_, _) => { }, CancellationToken.None);
        Assert.Equal(package, File.ReadAllBytes(zip));
    }
}
