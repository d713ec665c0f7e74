using System;
using System.IO;
using System.Linq;
using Xunit;

public class FillSettingsTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "calnerio-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    private static FillProfile Profile(string format, params FillStep[] steps)
    {
        FillProfile profile = new FillProfile { DateFormat = format };
        profile.Steps.AddRange(steps);
        return profile;
    }

    private static string Describe(FillProfile profile)
    {
        return profile.DateFormat + ":" + string.Join("|", profile.Steps.Select(step => step.Action + "," + step.Field + "," + step.Format + "," + step.Text));
    }

    private static readonly FillProfile Identity = Profile("yyyy-MM-dd",
        new FillStep { Action = FillAction.Field, Field = FillField.Name },
        new FillStep { Action = FillAction.Field, Field = FillField.BirthDate, Format = "yyyy" },
        new FillStep { Action = FillAction.Text, Text = "سوري" },
        new FillStep { Action = FillAction.BackTab });
    private static readonly FillProfile Passport = Profile("dd.MM.yyyy",
        new FillStep { Action = FillAction.Field, Field = FillField.ExpiryDate },
        new FillStep { Action = FillAction.Delay });

    [Fact]
    public void SettingsAreSavedIntoANewFolderAndLoadedBack()
    {
        string path = Path.Combine(folder, "CalneRio", "fill-settings.xml");
        new FillSettings
        {
            Enabled = true, RegularBarcodes = true, Port = "COM7", Baud = 115200, UsbDevice = "VID_0525&PID_A4A7",
            Identity = Identity, Passport = Passport
        }.Save(path);
        string status;
        FillSettings loaded = FillSettings.Load(path, out status);
        Assert.Null(status);
        Assert.Equal(new object[] { true, true, "COM7", 115200, "VID_0525&PID_A4A7" },
            new object[] { loaded.Enabled, loaded.RegularBarcodes, loaded.Port, loaded.Baud, loaded.UsbDevice });
        Assert.Equal(Describe(Identity), Describe(loaded.Identity));
        Assert.Equal(Describe(Passport), Describe(loaded.Passport));
    }

    [Fact]
    public void MissingOrUnreadableSettingsGiveTheDefaults()
    {
        string status;
        FillSettings missing = FillSettings.Load(Path.Combine(folder, "none.xml"), out status);
        Assert.Null(status);
        Assert.Equal(9600, missing.Baud);

        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "fill-settings.xml");
        File.WriteAllText(path, "<FillSettings><Enabled>yes");
        FillSettings broken = FillSettings.Load(path, out status);
        Assert.NotNull(status);
        Assert.False(broken.Enabled);
        Assert.Empty(broken.Identity.Steps);
        Assert.NotNull(broken.Passport);
    }

    [Fact]
    public void BackupKeepsBothProfiles()
    {
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "profiles.xml");
        new FillBackup { Version = 1, Identity = Identity, Passport = Passport }.Write(path);
        FillBackup read = FillBackup.Read(path);
        Assert.Equal(Describe(Identity), Describe(read.Identity));
        Assert.Equal(Describe(Passport), Describe(read.Passport));
    }

    [Fact]
    public void OtherBackupsAreRefused()
    {
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "profiles.xml");
        new FillBackup { Version = 2, Identity = Identity, Passport = Passport }.Write(path);
        Assert.Throws<InvalidDataException>(() => FillBackup.Read(path));
        new FillBackup { Version = 1, Identity = Identity }.Write(path);
        Assert.Throws<InvalidDataException>(() => FillBackup.Read(path));
        new FillSettings().Save(path);
        Assert.Throws<InvalidOperationException>(() => FillBackup.Read(path));
    }
}
