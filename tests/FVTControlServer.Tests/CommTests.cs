using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using dllforcomv8_cshare;
using Xunit;

namespace FVTControlServer.Tests
{
    // The serial line: a socat pair of pseudo-terminals, up for all the tests; Comm.one opens one end.
    public class Line : IDisposable
    {
        Process socat = Process.Start("socat", "pty,raw,echo=0,link=/tmp/ttyFVTtest0 pty,raw,echo=0,link=/tmp/ttyFVTtest1");

        public Line()
        {
            // socat creates the links asynchronously, so the constructor polls until both links
            // exist before anything can open them.
            while (!File.Exists("/tmp/ttyFVTtest0") || !File.Exists("/tmp/ttyFVTtest1"))
            {
                Thread.Sleep(10);
            }
            // Fields are separated by carriage returns, and the COM entry names the end Comm.one
            // uses, which leaves /tmp/ttyFVTtest1 for the station.
            File.WriteAllText("Parameter.txt", "COM:/tmp/ttyFVTtest0\rStation:1\rAwaitTime:500");
        }

        public void Dispose()
        {
            socat.Kill();
            socat.WaitForExit();
        }
    }

    public class CommTests : IClassFixture<Line>, IDisposable
    {
        Process station;

        // Starts the station stand-in on the other end and waits until it has the port open.
        void StartStation()
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet", "Device.dll /tmp/ttyFVTtest1");
            info.RedirectStandardOutput = true;
            station = Process.Start(info);
            station.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            if (station != null)
            {
                station.Kill();
                station.WaitForExit();
            }
        }

        [Fact]
        public void GetDeviceStatusReadsTheStationsStatus()
        {
            StartStation();
            int status = -1;
            Assert.True(Comm.one.GetDeviceStatus(ref status));
            Assert.Equal(0, status);
        }

        [Fact]
        public void SetDeviceStatusSetsTheStatusAndLogsIt()
        {
            StartStation();
            int status = -1;
            Assert.True(Comm.one.SetDeviceStatus(2, 0, null, null));
            Assert.True(Comm.one.GetDeviceStatus(ref status));
            Assert.Equal(2, status);
            Assert.Contains("-Send>设置状态:2 = True", File.ReadAllText(DateTime.Now.DayOfYear + "_log.txt"));
        }

        [Fact]
        public void SetDeviceStatusReportsTheFirstChNResults()
        {
            StartStation();
            // With chN 3 and four results, only the first three results, each followed by a comma,
            // should reach the wire, as the station's echoed line shows.
            Assert.True(Comm.one.SetDeviceStatus(0, 3, new int[] { 1, 0, 1, 1 }, null));
            Assert.Equal("设置结果:0;1,0,1, -> 设备状态:0", station.StandardOutput.ReadLine());
            Assert.Contains("-Send>设置结果:0;1,0,1, = True", File.ReadAllText(DateTime.Now.DayOfYear + "_log.txt"));
        }

        [Fact]
        public void SetDeviceStatusResendsOnceAndFailsWhenTheStationDoesNotAnswer()
        {
            SerialPort silent = new SerialPort("/tmp/ttyFVTtest1");
            silent.Encoding = Encoding.UTF8;
            silent.Open();
            silent.DiscardInBuffer();
            Task<bool> set = Task.Run(() => Comm.one.SetDeviceStatus(2, 0, null, null));
            // The call must still be running after 119 s and must finish within 6 s more, which
            // bounds the total wait for two unanswered sends.
            Assert.False(set.Wait(119000));
            Assert.True(set.Wait(6000));
            Assert.False(set.Result);
            Assert.Equal("设置状态:2设置状态:2", silent.ReadExisting());
            silent.Close();
        }

        [Fact]
        public void GetDeviceStatusGivesMinusOneWhenTheStationDoesNotAnswer()
        {
            int status = 0;
            Assert.True(Comm.one.GetDeviceStatus(ref status));
            Assert.Equal(-1, status);
        }
    }
}
