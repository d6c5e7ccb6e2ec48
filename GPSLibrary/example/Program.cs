using System;
using System.Runtime.InteropServices;
using System.Threading;
using GPSLibrary;

namespace GPSExample
{
    /// <summary>
    /// Plays the COM client of GPSLibrary: picks a source, registers a native callback, starts, and
    /// prints each bundle it is told about for a few seconds.
    /// </summary>
    class Program
    {
        delegate void Bundle_Callback();

        static GPSDevice _device = new GPSDevice();
        // Kept in a field so the function pointer handed to the library stays valid.
        static Bundle_Callback _callback = Print_Bundle;

        static void Main(string[] args)
        {
            if (args.Length < 1 || (args[0] != "virtual" && args.Length < 3)) {
                Console.WriteLine("Syntax: GPSExample file <NMEA file> <interval ms> | serial <port> <baud> [command] | virtual");
                return;
            }
            int virtual_port = 0;
            if (args[0] == "file")
                _device.FromTextFile(args[1], int.Parse(args[2]));
            else if (args[0] == "serial")
                _device.FromSerialDevice(args[1], int.Parse(args[2]));
            else {
                virtual_port = _device.OpenVirtualPort();
                Console.WriteLine("Virtual port COM" + virtual_port);
                _device.FromVirtualPort();
            }
            _device.RegisterSentenceCallback(Marshal.GetFunctionPointerForDelegate(_callback));

            IResponse response = _device.Start();
            if (!response.IsResponseOk()) {
                Console.WriteLine(response.GetResponseMessage());
                return;
            }
            if (args[0] == "serial" && args.Length > 3)
                Console.WriteLine("Command: " + _device.SendCommand(args[3]).GetResponseMessage());
            if (args[0] == "virtual") {
                // The program on the other side of the virtual port writes the lines of standard input.
                SerialNET.VPort port = SerialNET.VPort.Find(virtual_port);
                port.Open();
                string line;
                while ((line = Console.ReadLine()) != null)
                    port.Write(line + "\r\n");
            }
            Thread.Sleep(5000);
            _device.Stop();
        }

        static void Print_Bundle()
        {
            ISentenceBundle bundle = _device.GetSentenceBundle();
            string types = "";
            for (int i = 0; i < bundle.GetNumberOfSentences(); i++)
                types += " " + bundle.GetSentence(i).GetSentenceType();
            Console.WriteLine("Bundle " + DateTimeOffset.FromUnixTimeSeconds(bundle.GetBundleUTCTime()).ToString("HH:mm:ss") +
                              ": " + bundle.GetNumberOfSentences() + " sentences" + types);
        }
    }
}
