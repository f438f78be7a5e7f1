using System.IO.Compression;

namespace FastShare.Tests;

/// <summary>Runs alone: the settings file is the one every started host saves into.</summary>
[CollectionDefinition(nameof(StartTests), DisableParallelization = true)]
public class StartTestsCollection;

/// <summary>What starting the program rests on: the saved settings read back, and the restart after an update.</summary>
[Collection(nameof(StartTests))]
public class StartTests
{
    [Fact]
    public void SavedSettingsComeBackWithTheSameIdentity()
    {
        // This is the real settings file, which is why the collection runs alone.
        var saved = AppConfig.Load();
        saved.LifetimeDownloadedBytes = 1234;
        saved.Save();

        var read = AppConfig.Load();
        Assert.Equal((saved.PeerId, saved.IdentityKey, 1234L), (read.PeerId, read.IdentityKey, read.LifetimeDownloadedBytes));
        // Each Load counts one run, so the second read is one higher.
        Assert.Equal(saved.LifetimeRuns + 1, read.LifetimeRuns);
        // The saved identity key must load back as a usable key.
        using var key = PeerIdentity.LoadKey(read.IdentityKey);
    }

    [Fact]
    public void RestartAfterAnUpdateRemovesTheReplacedFiles()
    {
        string install = Directory.CreateTempSubdirectory("install-").FullName;
        File.WriteAllText(Path.Combine(install, Updater.MainExe), "old");
        string work = Directory.CreateTempSubdirectory("update-").FullName;
        string payload = Directory.CreateDirectory(Path.Combine(work, "payload")).FullName;
        File.WriteAllText(Path.Combine(payload, Updater.MainExe), "new");
        string zip = Path.Combine(work, "update.zip");
        ZipFile.CreateFromDirectory(payload, zip);

        Updater.Swap(zip, install);
        // Swap sets the replaced exe aside under an .fsold name instead of deleting it: one file
        // replaced, one set aside.
        Assert.Single(Directory.GetFiles(install, "*.fsold*"));
        // This is the clean-up done at restart.
        Updater.CleanStaleFiles(install);

        Assert.Equal("new", File.ReadAllText(Path.Combine(install, Updater.MainExe)));
        Assert.Empty(Directory.GetFiles(install, "*.fsold*"));
    }
}
