/*
 * The file that Export writes and Import reads: both fill orders with a format version. Read
 * accepts only a version 1 backup that holds both profiles; I/O, access, XML and serializer errors
 * pass through to ImportProfiles, which reports them.
 */
using System.IO;
using System.Xml.Serialization;

public sealed class FillBackup
{
    private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(FillBackup));

    public int Version { get; set; }
    public FillProfile Identity { get; set; }
    public FillProfile Passport { get; set; }

    internal void Write(string path)
    {
        using (FileStream stream = File.Create(path))
        {
            Serializer.Serialize(stream, this);
        }
    }

    internal static FillBackup Read(string path)
    {
        FillBackup backup;
        using (FileStream stream = File.OpenRead(path))
        {
            backup = (FillBackup)Serializer.Deserialize(stream);
        }
        if (backup == null || backup.Version != 1 || backup.Identity == null || backup.Passport == null)
            throw new InvalidDataException("The file is not a version 1 backup of both fill orders.");
        return backup;
    }
}
