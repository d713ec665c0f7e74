/*
 * Tests the start-with-Windows setting against the current user's registry. Each test instance
 * saves the Run entry and the stored preference when it is built, and Dispose puts both back, so
 * the machine keeps its prior state after every test.
 */
using System;
using Microsoft.Win32;
using Xunit;

public class StartupTests : IDisposable
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string SettingsKey = @"Software\Valbelio\Scanox";
    private readonly object runEntry = Read(RunKey, "CalneRio");
    private readonly object preference = Read(SettingsKey, "StartWithWindows");

    private static object Read(string key, string name)
    {
        // A missing key reads as null, the same as a missing value, so Restore later deletes the
        // value instead of writing one.
        using (RegistryKey opened = Registry.CurrentUser.OpenSubKey(key)) { return opened == null ? null : opened.GetValue(name); }
    }

    private static void Restore(string key, string name, object value)
    {
        using (RegistryKey opened = Registry.CurrentUser.CreateSubKey(key))
        {
            // Null means the value was absent; passing false keeps DeleteValue from throwing when
            // it is already gone.
            if (value == null) opened.DeleteValue(name, false); else opened.SetValue(name, value);
        }
    }

    public void Dispose()
    {
        Restore(RunKey, "CalneRio", runEntry);
        Restore(SettingsKey, "StartWithWindows", preference);
    }

    [Fact]
    public void StartWithWindowsWritesAndRemovesTheRunEntry()
    {
        EvnevioStartup.SetEnabled(false);
        Assert.Null(Read(RunKey, "CalneRio"));
        Assert.False(EvnevioStartup.Configure());
        Assert.Null(Read(RunKey, "CalneRio"));

        EvnevioStartup.SetEnabled(true);
        // The command is kept so the re-created entry can be compared with it exactly at the end.
        string command = (string)Read(RunKey, "CalneRio");
        Assert.StartsWith("\"", command);
        Assert.EndsWith("CalneRio.exe\" --startup", command);

        // Without a stored choice the entry is put back.
        Restore(RunKey, "CalneRio", null);
        Restore(SettingsKey, "StartWithWindows", null);
        Assert.True(EvnevioStartup.Configure());
        Assert.Equal(command, Read(RunKey, "CalneRio"));
    }

    [Fact]
    public void NoReaderMeansNoPort()
    {
        Assert.Null(EvnevioStartup.FindPort("COM3", "VID_0525&PID_A4A7"));
        Assert.Null(EvnevioStartup.FindPort(null, null));
        Assert.Null(EvnevioStartup.FindDevice("COM3"));
    }
}
