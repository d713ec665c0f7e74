/*
 * Keeps a per-user Run entry in step with a saved start-with-Windows choice, and finds the serial
 * port of a present USB reader by walking the USB enumeration registry. Configure reads the choice
 * and SetEnabled stores a new one; both pass it to ApplyRegistration, which writes or removes the
 * Run value. FindDevice and FindPort both draw on Devices, which yields only present instances
 * that name a port. FindPort then keeps only ports that SerialPort reports.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

internal static class EvnevioStartup
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string SettingsKey = @"Software\Valbelio\Scanox";
    private const string Entry = "CalneRio";
    private const string StartupPreference = "StartWithWindows";
    private const string UsbRegistry = @"SYSTEM\CurrentControlSet\Enum\USB";
    private static readonly string[] SupportedReaderIds = { "VID_0525&PID_A4A7", "VID_0C2E&PID_1014&MI_00" };
    /// <summary>
    /// The path is quoted so that spaces in it survive. ApplyRegistration compares the stored value
    /// against this exact string.
    /// </summary>
    private static readonly string Command = '"' + Assembly.GetExecutingAssembly().Location + "\" --startup";

    /// <summary>
    /// With flags 0, CM_Locate_DevNodeW finds only devices that are currently present, and it
    /// returns 0 on success.
    /// </summary>
    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Locate_DevNodeW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int LocatePresentDevice(out uint device, string instanceId, uint flags);

    internal static bool Configure()
    {
        bool enabled;
        using (var settings = Registry.CurrentUser.OpenSubKey(SettingsKey))
        {
            // A missing key, or any value other than a boxed int 0, counts as enabled. For
            // example, DWord 0 disables it, while DWord 1 or no value enables it.
            enabled = settings == null || !Equals(settings.GetValue(StartupPreference), 0);
        }
        // CreateSubKey opens the key, or creates it if it is absent, so a fresh profile still gets
        // the entry.
        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
        {
            ApplyRegistration(run, enabled);
        }
        return enabled;
    }

    internal static void SetEnabled(bool enabled)
    {
        using (RegistryKey settings = Registry.CurrentUser.CreateSubKey(SettingsKey))
        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
        {
            // The value is stored as a DWord so that GetValue returns an int, which Configure's
            // comparison with 0 can match.
            settings.SetValue(StartupPreference, enabled ? 1 : 0, RegistryValueKind.DWord);
            ApplyRegistration(run, enabled);
        }
    }

    private static void ApplyRegistration(RegistryKey run, bool enabled)
    {
        if (!enabled)
        {
            // Passing false makes a missing value no error, so disabling twice does nothing
            // harmful.
            run.DeleteValue(Entry, false);
            return;
        }

        // The value is rewritten only when it is absent or differs, for example after the
        // executable has moved.
        if (!string.Equals(run.GetValue(Entry) as string, Command, StringComparison.OrdinalIgnoreCase))
        {
            run.SetValue(Entry, Command, RegistryValueKind.String);
        }
    }

    // Returns the device only when exactly one present USB device is registered on the port.
    internal static UsbReader FindDevice(string port)
    {
        // Several instances can report the same port. If two of them report COM3, the result is
        // null.
        UsbReader[] matches = Devices()
            .Where(device => StringComparer.OrdinalIgnoreCase.Equals(device.Port, port))
            .ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    // Keeps the saved port when no device identity was saved and the port exists; otherwise
    // restores the port of the saved device, or of the single present supported reader.
    internal static string FindPort(string savedPort, string savedDevice)
    {
        string[] available = SerialPort.GetPortNames();
        StringComparer comparison = StringComparer.OrdinalIgnoreCase;
        // This fast path runs when no reader identity was saved and the port still exists.
        if (string.IsNullOrEmpty(savedDevice) && available.Contains(savedPort, comparison))
        {
            return savedPort;
        }

        UsbReader[] supported = Devices()
            .Where(device => available.Contains(device.Port, comparison))
            .ToArray();
        // The saved device is matched against Model, which is the vendor subkey name, so any
        // instance under that subkey counts.
        string[] samePhysicalReader = supported
            .Where(device => comparison.Equals(device.Model, savedDevice))
            .Select(device => device.Port)
            .Distinct(comparison)
            .ToArray();
        // For example, if saved COM4 has matches on COM3 and COM4, the result is COM4. A single
        // match on COM7 gives COM7.
        if (samePhysicalReader.Contains(savedPort, comparison)) return savedPort;
        if (samePhysicalReader.Length == 1) return samePhysicalReader[0];

        // Fall back to a supported reader only when exactly one port matches.
        string[] knownReader = supported
            .Where(device => SupportedReaderIds.Contains(device.Model, comparison))
            .Select(device => device.Port)
            .Distinct(comparison)
            .ToArray();
        // If two supported readers are on different ports, the result is null and nothing is
        // guessed.
        return knownReader.Length == 1 ? knownReader[0] : null;
    }

    internal sealed class UsbReader
    {
        internal readonly string Model;
        internal readonly string Port;
        private readonly string instanceId;

        internal UsbReader(string model, string port, string instanceId)
        {
            Model = model;
            Port = port;
            this.instanceId = instanceId;
        }

        /// <summary>
        /// Presence is checked again here, because a device can be removed after Devices listed it.
        /// </summary>
        internal bool IsPresent()
        {
            uint ignored;
            return LocatePresentDevice(out ignored, instanceId, 0U) == 0;
        }
    }

    // Lists present USB devices whose Device Parameters name a serial port.
    private static IEnumerable<UsbReader> Devices()
    {
        // Devices is an iterator, so these keys stay open until enumeration ends. Callers drain it
        // with ToArray.
        using (RegistryKey root = Registry.LocalMachine.OpenSubKey(UsbRegistry))
        {
            if (root == null) yield break;
            foreach (string vendor in root.GetSubKeyNames())
            {
                using (RegistryKey device = root.OpenSubKey(vendor))
                {
                    if (device == null) continue;
                    foreach (string instance in device.GetSubKeyNames())
                    {
                        using (RegistryKey parameters = device.OpenSubKey(instance + @"\Device Parameters"))
                        {
                            string port = parameters == null
                                ? null
                                : parameters.GetValue("PortName") as string;
                            // The instance id is rebuilt from the key path in the form cfgmgr32
                            // expects.
                            string instanceId = "USB\\" + vendor + "\\" + instance;
                            uint ignoredStatus;
                            // Because the check short-circuits, the native call is skipped when no
                            // port is named.
                            if (!string.IsNullOrEmpty(port)
                                && LocatePresentDevice(
                                    out ignoredStatus, instanceId, 0U) == 0)
                            {
                                yield return new UsbReader(vendor, port, instanceId);
                            }
                        }
                    }
                }
            }
        }
    }
}
