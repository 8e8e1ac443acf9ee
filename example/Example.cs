/*
 * Prints each device that FindDevices reports, then asks the port database which COM ports are in
 * use and closes it again. Devices are read from a DeviceList of FoundDevice entries, with a null
 * list and an empty list handled as separate cases. The port query uses a handle from ComDBOpen
 * that is passed to ComDBGetCurrentPortUsage and then to ComDBClose.
 */
using System;


namespace allaTor
{
  /// <summary>
  /// Lists the devices that FindDevices finds and the COM ports that the port database holds in use.
  /// </summary>
  public class Example
  {
    public static void Main()
    {
      // Passing false asks for every device, not only those with serenum among their upper
      // filters.
      ComDB.DeviceList  devices  = ComDB.FindDevices(false);

      if (devices == null)     Console.WriteLine("The device enumeration key could not be opened.");
      else
      if (devices.Count == 0)  Console.WriteLine("No device was found.");
      else
      foreach (ComDB.FoundDevice device in devices)
      {
        // PortName is an empty string rather than null for a device without a port, so comparing
        // with "" decides whether the ", on COMn" part is printed.
        Console.WriteLine("{0}: {1}, service {2}{3}, {4}{5}",
                          device.Path, device.FriendlyName, device.Service,
                          device.PortName == "" ? "" : ", on " + device.PortName,
                          device.IsSerEnum ? "arbitrated by serenum" : "not arbitrated by serenum",
                          device.IseDAQDevice ? ", instrument type " + device.ralviVoWhat : "");
      }

      IntPtr  hComDB;
      Int32   maxPorts;
      int     error  = ComDB.ComDBOpen(out hComDB);
      if (error != ComDB.ERROR_SUCCESS) { Console.WriteLine("ComDBOpen failed: error {0}", error); return; }

      byte[]  usage  = new byte[256];
      // In byte mode each array byte stands for one port, and index i means COM(i+1), so a 1 in
      // usage[0] prints COM1.
      error = ComDB.ComDBGetCurrentPortUsage(hComDB, usage, usage.Length, ComDB.CDB_REPORT_BYTES, out maxPorts);
      if (error != ComDB.ERROR_SUCCESS) Console.WriteLine("ComDBGetCurrentPortUsage failed: error {0}", error);
      else
      {
        Console.Write("COM ports in use:");
        for (int i = 0; i < maxPorts; i++) if (usage[i] == 1) Console.Write(" COM{0}", i+1);
        Console.WriteLine();
      }

      // Close still runs after a failed usage query, but not after a failed open, which returns
      // early.
      error = ComDB.ComDBClose(hComDB);
      if (error != ComDB.ERROR_SUCCESS) Console.WriteLine("ComDBClose failed: error {0}", error);
    }
  }
}
