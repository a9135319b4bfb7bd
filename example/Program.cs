/*
 * Reads the station's status, sets it to 2, reads it again, then sets status 0 with the three
 * results 1,0,1.
 */
using System;
using dllforcomv8_cshare;

int status = -1;
Console.WriteLine("GetDeviceStatus: " + Comm.one.GetDeviceStatus(ref status) + ", status " + status);
Console.WriteLine("SetDeviceStatus(2): " + Comm.one.SetDeviceStatus(2, 0, null, null));
Console.WriteLine("GetDeviceStatus: " + Comm.one.GetDeviceStatus(ref status) + ", status " + status);
Console.WriteLine("SetDeviceStatus(0, results 1,0,1): " + Comm.one.SetDeviceStatus(0, 3, new int[] { 1, 0, 1 }, null));
