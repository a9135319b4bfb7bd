/*
 * Keeps one shared serial link to a device and exchanges text commands with it. The constructor
 * loads the port name from Parameter.txt and opens the port at 9600 baud, 8 data bits, no parity
 * and one stop bit. GetDeviceStatus and SetDeviceStatus each reopen the port if it is closed,
 * reset the shared getStatus field to int.MinValue, write a command, and then poll until the
 * DataReceived handler stores a reply code. If Parameter.txt cannot be read, a default file is
 * written.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.IO;

namespace dllforcomv8_cshare
{
    public class Comm
    {
        SerialPort serialPort1;
        /// <summary>
        /// Station and AwaitTime come from the second and third lines of Parameter.txt.
        /// </summary>
        int Station = -1;
        string COM = "COM1";
        int AwaitTime = 3000;
        /// <summary>
        /// int.MinValue means no reply has arrived yet. The DataReceived handler writes this field
        /// on the port's event thread, while the sending methods poll it.
        /// </summary>
        int getStatus = int.MinValue;
        /// <summary>
        /// Single shared instance; the constructor is private.
        /// </summary>
        public static readonly Comm one = new Comm();
        private Comm()
        {
            // Read runs first so that COM holds the configured port name before the port opens.
            Read();
            serialPort1 = new SerialPort();
            try
            {
                if (serialPort1.IsOpen)
                {
                    serialPort1.Close();
                }

                serialPort1.Encoding = Encoding.GetEncoding("UTF-8");
                serialPort1.BaudRate = 9600;
                serialPort1.Parity = Parity.None;
                serialPort1.DataBits = 8;
                serialPort1.StopBits = StopBits.One;
                // The handler is attached before Open, so a reply that arrives right after opening
                // is still caught.
                serialPort1.DataReceived += new SerialDataReceivedEventHandler(SerialPort1_DataReceived);

                serialPort1.PortName = COM;
                // A failed open is swallowed here; each later call tries to open the port again.
                serialPort1.Open();
            }
            catch { }
        }

        /// <summary>
        /// Returns false only when the port cannot be opened. A timeout or an exception still
        /// returns true, with pnDeviceStatus set to -1.
        /// </summary>
        public bool GetDeviceStatus(ref int pnDeviceStatus)
        {
            if (!serialPort1.IsOpen)
            {
                Read();
                try
                {
                    serialPort1.PortName = COM;
                    serialPort1.Open();
                }
                catch { return false; }
                if (!serialPort1.IsOpen) { return false; }
            }
            try
            {
                // Resetting before the write keeps a reply left over from an earlier exchange from
                // being taken as this one.
                getStatus = int.MinValue;
                serialPort1.Write("获取状态");
                int myT = Environment.TickCount;
                // Subtracting TickCount values still measures elapsed time correctly when the
                // counter wraps. The loop checks the field every 10 ms for up to 3000 ms.
                while ((Environment.TickCount - myT < 3000) && getStatus == int.MinValue)//等3秒
                {
                    Thread.Sleep(10);
                }
                if (getStatus == int.MinValue)
                {
                    pnDeviceStatus = -1;
                    return true;
                }
                else
                {
                    pnDeviceStatus = getStatus;
                    return true;
                }
            }
            catch
            {
                pnDeviceStatus = -1;
                return true;
            }
        }

        /// <summary>
        /// Returns true only when the device echoes the same status code that was sent. ChN must
        /// not exceed TestResult.Length, and pDeviceParam is not read.
        /// </summary>
        public bool SetDeviceStatus(int status,int ChN,int[] TestResult, DeviceStruct[] pDeviceParam)
        {
            if (!serialPort1.IsOpen)
            {
                Read();
                try
                {
                    serialPort1.PortName = COM;
                    serialPort1.Open();
                }
                catch { return false; }
                if (!serialPort1.IsOpen) { return false; }
            }

            StreamWriter sw = null;
            try
            {
                // One log file per day of the year, opened in append mode; for example, day 45
                // gives 45_log.txt.
                sw = new StreamWriter(new FileStream(DateTime.Now.DayOfYear.ToString() + "_log.txt", FileMode.Append));
                getStatus = int.MinValue;
                string result = "设置状态:" + status.ToString();
                if (status == 0)//返回测试结果
                {
                    // For example, status 0, ChN 2 and TestResult {1,0} give "0;" followed by
                    // "1,0,", which keeps a trailing comma.
                    result = "设置结果:" + status.ToString() + ";";
                    for (int i = 0; i < ChN; i++)
                    {
                        result += TestResult[i].ToString();
                        result += ",";
                    }
                }
                else
                {
                    result = "设置状态:" + status.ToString();
                }
                serialPort1.Write(result);
                sw.Write(DateTime.Now.ToShortTimeString() + "-Send>" + result + "\r\n");
                int myT = Environment.TickCount;
                bool resent = false;
                // With no reply, the command is resent once after 60 s. After another 60 s the
                // loop breaks while getStatus is still int.MinValue, so the comparison below
                // returns false.
                while (getStatus == int.MinValue)
                {
                    Thread.Sleep(10);
                    if (Environment.TickCount - myT > 60000)
                    {
                        if (resent) break;//重发后仍无回复
                        serialPort1.Write(result);
                        myT = Environment.TickCount;
                        resent = true;
                    }
                }
                sw.Write(DateTime.Now.ToShortTimeString() + "-Send>" + result + " = " + (status == getStatus).ToString() + "\r\n");
                return (status == getStatus);
            }
            catch (Exception ex)
            {
                if (sw != null)
                    sw.Write(DateTime.Now.ToShortTimeString() + "-Send>设置状态:" + status.ToString() + " = " + ex.Message + "\r\n");
                return false;
            }
            finally
            {
                if (sw != null)
                {
                    sw.Flush();
                    sw.Close();
                }
            }


        }

        void SerialPort1_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort sp = sender as SerialPort;
            if (sp == null)
            {
                return;
            }
            // The 50 ms pause lets more of the reply reach the buffer before ReadExisting takes
            // it.
            Thread.Sleep(50);

            try
            {
                /**//*这句很重要：在4。0 FRAMEWORK中，由于C#性能（说的不一定准确）， RECEIVED EVENT不能得到你确切的当前接受到的BYTARRAY长度。
                            *需要通过sp.ReadExisting 函数完成接收*/
                string line = sp.ReadExisting();
                // The reply must begin with the prefix. Any other text, or a number that fails to
                // parse, sets -1, which also ends both waiting loops.
                if (line.IndexOf("设备状态:") == 0)
                {
                    getStatus = int.Parse(line.Substring("设备状态:".Length));
                }
                else
                {
                    getStatus = -1;
                }
            }
            /**//* 必须的 try catch， SerialPort COM的异常就是这样抛出，
                 * 主要包括：超时的Exception，端口关闭的Exception，*/
            catch
            {
                getStatus = -1;
            }
        }

        public class DeviceStruct
        {
            private int angle;
            private int lenpitch;
            private int spaceAngle;
            public DeviceStruct() { }
        }

        /// <summary>
        /// Lines are split on '\r', and each value is the text after the first colon; for example,
        /// "COM:COM1" gives COM1. On any failure the defaults are written, and fields assigned
        /// before the failure keep their new values.
        /// </summary>
        private void Read()
        {
            try
            {
                string[] str;
                using (StreamReader reader = new StreamReader("Parameter.txt", Encoding.Default))
                {
                    str = reader.ReadToEnd().Split(new char[] { '\r' });
                }
                COM = str[0].Split(new char[] { ':' })[1];
                Station = int.Parse(str[1].Split(new char[] { ':' })[1]);
                AwaitTime = int.Parse(str[2].Split(new char[] { ':' })[1]);
            }
            catch (Exception)
            {
                Write();
            }
        }

        private void Write()
        {
            try
            {
                FileStream fs = new FileStream("Parameter.txt", FileMode.Create);
                // The default content follows the three-line key:value layout that Read parses.
                byte[] bytes = Encoding.Default.GetBytes("COM:COM1\rStation:1\rAwaitTime:500");
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(); fs.Close();
            }
            catch { }
        }
    }
}
