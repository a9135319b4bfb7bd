// Stand-in for the test station: answers Comm's messages on the other end of the serial line.
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

SerialPort sp = new SerialPort(args[0], 9600, Parity.None, 8, StopBits.One);
sp.Encoding = Encoding.GetEncoding("UTF-8");
sp.Open();
sp.DiscardInBuffer();
Console.WriteLine("Station on " + args[0]);
int status = 0;
while (true)
{
    Thread.Sleep(50);
    string line = sp.ReadExisting();
    if (line == "")
    {
        continue;
    }
    if (line.IndexOf("设置状态:") == 0)
    {
        status = int.Parse(line.Substring("设置状态:".Length));
    }
    else if (line.IndexOf("设置结果:") == 0)
    {
        status = int.Parse(line.Substring("设置结果:".Length, line.IndexOf(';') - "设置结果:".Length));
    }
    string answer = "设备状态:" + status.ToString();
    Console.WriteLine(line + " -> " + answer);
    sp.Write(answer);
}
