/*
 * Calls SystemCheck.Authorize against the real disk the tests run from. A 100000 GB requirement
 * must be refused with code 10 and the free space in whole GB, and the parameterless call must
 * return 0 and no message.
 */
using System;
using System.IO;
using System.Linq;
using SystemCheckDLL;
using Xunit;

public class SystemCheckTests
{
    [Fact]
    public void SizeNoDriveHasIsRefusedWithFreeSpace()
    {
        string dir = AppContext.BaseDirectory;
        // This picks the drive whose root is the longest prefix of the base directory, as WMI
        // does. Integer division truncates, for example 12.9 GB to 12.
        DriveInfo drive = DriveInfo.GetDrives().Where(d => dir.StartsWith(d.Name)).OrderBy(d => d.Name.Length).Last();

        authStruct auth = new SystemCheck().Authorize(0, 100000);

        Assert.Equal(10, auth.result);
        Assert.Equal("Espacio insuficiente en Disco: " + drive.AvailableFreeSpace / 1024 / 1024 / 1024 + "Gb de espacio libre.", auth.message);
    }

    [Fact]
    public void DefaultsAreAuthorized()
    {
        authStruct auth = new SystemCheck().Authorize();

        Assert.Equal(0, auth.result);
        Assert.Null(auth.message);
    }
}
