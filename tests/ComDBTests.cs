/*
 * Tests FindDevices and the port database functions against a throwaway registry and a throwaway
 * text file. The static constructor redirects Mono's machine registry before any test touches it.
 * Each device test deletes the Enum subtree and rebuilds it with AddDevice, so earlier runs leave
 * nothing behind. The port test points COMDB_FILE at a file that lists the ports in use, one per
 * line. It then checks the byte and bit reports, releases a port, and confirms that the release
 * persists after the database is reopened.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;


namespace allaTor
{
  public class ComDBTests
  {
    /// <summary>
    /// Relative to Registry.LocalMachine; devices are added as subkeys below it.
    /// </summary>
    const string  enumPath  = @"SYSTEM\CurrentControlSet\Enum";

    /// <summary>
    /// Points Mono's machine registry at a fresh temporary folder before the first registry access.
    /// </summary>
    static ComDBTests()
    {
      // A random folder name gives every run an empty registry.
      string  dir  = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
      Directory.CreateDirectory(dir);
      Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", dir);
    }

    /// <summary>
    /// A null upperFilters leaves out the UpperFilters value, and a null portName leaves out the
    /// Device Parameters subkey, so a device can be built without a port.
    /// </summary>
    static void AddDevice(string path, string[] upperFilters, string portName)
    {
      using (RegistryKey key = Registry.LocalMachine.CreateSubKey(enumPath + @"\" + path))
      {
        if (upperFilters != null) key.SetValue("UpperFilters", upperFilters, RegistryValueKind.MultiString);
        key.SetValue("FriendlyName", "Name of " + path);
        key.SetValue("Service",      "serial");
        if (portName != null) using (RegistryKey devp = key.CreateSubKey("Device Parameters")) devp.SetValue("PortName", portName);
      }
    }

    [Fact]
    public void FindDevicesListsSerenumDevicesAndTheOthersOnRequest()
    {
      // With false, DeleteSubKeyTree does not throw when the key is already absent.
      Registry.LocalMachine.DeleteSubKeyTree(enumPath, false);
      AddDevice(@"ftdibus\vid_0403+pid_6001+ralvivo-au_\0000", new[] { "serenum" },            "COM3");
      AddDevice(@"ftdibus\vid_067b+pid_2303\0001",             new[] { "serenum" },            null);
      AddDevice(@"acpi\pnp0501\1",                             new[] { "kbdclass", "serenum" }, "COM1");
      AddDevice(@"bthenum\dev_0011\2",                         null,                           null);

      // The expected paths show that the acpi device, whose UpperFilters list serenum after
      // kbdclass, is not counted, while the two devices with serenum as their only filter are.
      ComDB.DeviceList  serial  = ComDB.FindDevices(true);
      Assert.Equal(new[] { @"ftdibus\vid_0403+pid_6001+ralvivo-au_\0000", @"ftdibus\vid_067b+pid_2303\0001" },
                   serial.Select(d => d.Path).OrderBy(p => p));
      // ID1 and ID2 match the second and third path segments, as the asserted values show.
      ComDB.FoundDevice  first  = serial.Single(d => d.ID2 == "0000");
      Assert.True (first.IsSerEnum);
      Assert.Equal("vid_0403+pid_6001+ralvivo-au_",                      first.ID1);
      Assert.Equal(@"Name of ftdibus\vid_0403+pid_6001+ralvivo-au_\0000", first.FriendlyName);
      Assert.Equal("serial",                                             first.Service);
      Assert.Equal("COM3",                                               first.PortName);
      ComDB.FoundDevice  second  = serial.Single(d => d.ID2 == "0001");
      Assert.True (second.IsSerEnum);
      // A device without Device Parameters reports an empty PortName, not null.
      Assert.Equal("",                                                   second.PortName);

      ComDB.DeviceList  all  = ComDB.FindDevices(false);
      // With false, all four devices come back whatever their filters are.
      Assert.Equal(4, all.Count);
      foreach (ComDB.FoundDevice other in all.Where(d => d.ID2 == "1" || d.ID2 == "2"))
      {
        Assert.False(other.IsSerEnum);
        Assert.Equal("", other.PortName);
        Assert.Equal("serial", other.Service);
      }
    }

    [Fact]
    public void FindDevicesGivesNullWithoutEnumKeyAndEmptyWithoutDevices()
    {
      Registry.LocalMachine.DeleteSubKeyTree(enumPath, false);
      Assert.Null(ComDB.FindDevices(false));

      // An Enum key that exists but is empty gives an empty list rather than null.
      Registry.LocalMachine.CreateSubKey(enumPath).Close();
      Assert.Empty(ComDB.FindDevices(false));
    }

    /// <summary>
    /// Only the first row is recognised; the third row differs from it only in the case of one
    /// letter, so the tag is matched case-sensitively. For the first row, ralviVoWhat gives "AU".
    /// </summary>
    [Theory]
    [InlineData(@"VID_0403+PID_6001+ralviVo-AU_", true,  "AU")]
    [InlineData(@"VID_0403+PID_6001",             false, null)]
    [InlineData(@"VID_0403+PID_6001+ralvivo-AU_", false, null)]
    public void VendorRecognitionMatchesTheTagCaseSensitively(string id1, bool isVendor, string what)
    {
      ComDB.FoundDevice  device  = new ComDB.FoundDevice { ID1 = id1 };
      Assert.Equal(isVendor, device.IseDAQDevice);
      if (isVendor) Assert.Equal(what, device.ralviVoWhat);
    }

    [Fact]
    public void PortDatabaseReportsAndReleasesPortsInUse()
    {
      string  file  = Path.GetTempFileName();
      File.WriteAllText(file, "1\n3\n12\n");
      Environment.SetEnvironmentVariable("COMDB_FILE", file);

      IntPtr  db;
      Int32   max;
      Assert.Equal(ComDB.ERROR_SUCCESS, ComDB.ComDBOpen(out db));
      // A null buffer of size 0 still reports the maximum of 256 ports.
      Assert.Equal(ComDB.ERROR_SUCCESS, ComDB.ComDBGetCurrentPortUsage(db, null, 0, ComDB.CDB_REPORT_BYTES, out max));
      Assert.Equal(256, max);

      byte[]  bits  = new byte[32];
      // Bit mode packs eight ports per byte, lowest bit first. Port 1 sets bit 0 and port 3 sets
      // bit 2 of byte 0, giving 0x05. Port 12 sets bit 3 of byte 1, giving 0x08. The 32 bytes
      // cover all 256 ports.
      Assert.Equal(ComDB.ERROR_SUCCESS, ComDB.ComDBGetCurrentPortUsage(db, bits, bits.Length, ComDB.CDB_REPORT_BITS, out max));
      Assert.Equal(256, max);
      Assert.Equal(new byte[] { 0x05, 0x08, 0 }, bits.Take(3));

      Assert.Equal(new[] { 1, 3, 12 }, PortsInUse(db));
      Assert.Equal(ComDB.ERROR_SUCCESS, ComDB.ComDBReleasePort(db, 3));
      Assert.Equal(new[] { 1, 12 }, PortsInUse(db));
      Assert.Equal(ComDB.ERROR_SUCCESS, ComDB.ComDBClose(db));

      // Reopening still shows port 3 as free, so the release is written back to the file.
      Assert.Equal(ComDB.ERROR_SUCCESS, ComDB.ComDBOpen(out db));
      Assert.Equal(new[] { 1, 12 }, PortsInUse(db));
      Assert.Equal(ComDB.ERROR_SUCCESS, ComDB.ComDBClose(db));
      File.Delete(file);
    }

    /// <summary>
    /// Turns the byte map into port numbers, where bytes[n-1] == 1 means COMn is in use.
    /// </summary>
    static int[] PortsInUse(IntPtr db)
    {
      byte[]  bytes  = new byte[256];
      Int32   max;
      Assert.Equal(ComDB.ERROR_SUCCESS, ComDB.ComDBGetCurrentPortUsage(db, bytes, bytes.Length, ComDB.CDB_REPORT_BYTES, out max));
      return Enumerable.Range(1, 256).Where(n => bytes[n-1] == 1).ToArray();
    }
  }
}
