/*
 * Everything the fill editor remembers between runs: whether filling is on, whether plain barcodes
 * are typed, the last reader connection and the two fill orders. It is kept as one XML file that
 * XmlSerializer reads and writes; Load falls back to the defaults when the file is missing or
 * unreadable, and Save lets its file errors reach FillEditor.Save.
 */
using System;
using System.IO;
using System.Xml.Serialization;

public sealed class FillSettings
{
    private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(FillSettings));

    public bool Enabled { get; set; }
    public bool RegularBarcodes { get; set; }
    public string Port { get; set; }
    public int Baud { get; set; }
    public string UsbDevice { get; set; }
    public FillProfile Identity { get; set; }
    public FillProfile Passport { get; set; }

    public FillSettings()
    {
        Baud = 9600;
        Identity = new FillProfile();
        Passport = new FillProfile();
    }

    /// <summary>
    /// A missing file gives the defaults and a null status; a file that cannot be read or parsed
    /// gives the defaults and its error text in status.
    /// </summary>
    internal static FillSettings Load(string path, out string status)
    {
        status = null;
        if (!File.Exists(path)) return new FillSettings();
        try
        {
            FillSettings loaded;
            using (FileStream stream = File.OpenRead(path))
            {
                // XmlSerializer reports malformed XML as InvalidOperationException.
                loaded = (FillSettings)Serializer.Deserialize(stream) ?? new FillSettings();
            }
            // An explicit nil element would leave a profile null; the editor needs both.
            if (loaded.Identity == null) loaded.Identity = new FillProfile();
            if (loaded.Passport == null) loaded.Passport = new FillProfile();
            return loaded;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException)
        {
            status = ex.Message;
            return new FillSettings();
        }
    }

    /// <summary>
    /// Creates the folder when needed. Failures come out as IOException,
    /// UnauthorizedAccessException or InvalidOperationException.
    /// </summary>
    internal void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        using (FileStream stream = File.Create(path))
        {
            Serializer.Serialize(stream, this);
        }
    }
}
