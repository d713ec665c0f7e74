using System.IO;
using Xunit;

public class LicenseTests
{
    [Fact]
    public void WithoutTheVerificationKeyReadingStaysLocked()
    {
        Assert.False(ScannerLicense.IsConfigured);
        Assert.Null(ScannerLicense.Prepare("evnevio-laptop-v1.dev.00112233445566778899aabbccddeeff." + new string('A', 86)));
        string path = Path.GetTempFileName();
        try { Assert.Null(ScannerLicense.Load(path)); }
        finally { File.Delete(path); }
    }
}
