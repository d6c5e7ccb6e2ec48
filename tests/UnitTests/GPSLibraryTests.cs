/*
 * Drives the GPS device class through a text file, a virtual COM port and a serial device, and
 * checks how NMEA lines are grouped into bundles of one UTC time. A source is chosen with
 * FromTextFile, FromVirtualPort or FromSerialDevice. Start then opens it and reports success or
 * the reason for failure in its response. A client checks HasSentenceBundle, takes bundles with
 * GetSentenceBundle, and can also register a native callback. Stop ends delivery and Restart
 * resumes it. The serial case runs the example program across a socat pseudo-terminal pair.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using GPSLibrary;
using SerialNET;
using Xunit;

// Virtual COM port numbers are chosen per library and live in one process-wide table of the
// SerialNET stand-in, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UnitTests
{
    public class GPSLibraryTests
    {
        /// <summary>
        /// Sentences pair up by time: GGA_1 and RMC_1 at 09:27:50, GGA_2 and RMC_2 one second
        /// later, and GGA_3 a second after that. GSA has no time field.
        /// </summary>
        const string GGA_1 = "$GPGGA,092750.00,5321.5802,N,00630.3372,W,1,8,1.03,61.7,M,55.2,M,,*45";
        const string RMC_1 = "$GPRMC,092750.00,A,5321.5802,N,00630.3372,W,0.02,31.66,280511,,,A*70";
        const string GGA_2 = "$GPGGA,092751.00,5321.5803,N,00630.3375,W,1,8,1.03,61.7,M,55.2,M,,*42";
        const string RMC_2 = "$GPRMC,092751.00,A,5321.5803,N,00630.3375,W,0.02,31.66,280511,,,A*77";
        const string GGA_3 = "$GPGGA,092752.00,5321.5805,N,00630.3379,W,1,8,1.03,61.7,M,55.2,M,,*4B";
        const string GSA = "$GPGSA,A,3,04,05,,09,12,,,24,,,,,2.5,1.3,2.1*39";
        /// <summary>
        /// The first test expects this line to be dropped before bundling.
        /// </summary>
        const string BAD_CHECKSUM = "$GPRMC,092751.00,V,0000.0000,N,00000.0000,W,0.02,31.66,280511,,,A*77";

        delegate void Bundle_Callback();

        /// <summary>
        /// Incremented with Interlocked so the count stays exact if the callback runs on another
        /// thread.
        /// </summary>
        static int _callbacks = 0;
        // Static, so the native callback stays valid while a tick that began before Stop ends.
        static Bundle_Callback _callback = () => Interlocked.Increment(ref _callbacks);

        static string Write_File(params string[] lines)
        {
            string file = Path.GetTempFileName();
            // With no lines the file is left empty, which the start-failure test relies on.
            File.WriteAllLines(file, lines);
            return file;
        }

        /// <summary>
        /// Polls as a COM client does until it has seen the wanted number of non-empty bundles, or
        /// for five seconds.
        /// </summary>
        static List<ISentenceBundle> Poll(GPSDevice device, int wanted)
        {
            List<ISentenceBundle> bundles = new List<ISentenceBundle>();
            Stopwatch watch = Stopwatch.StartNew();
            while (bundles.Count < wanted && watch.ElapsedMilliseconds < 5000) {
                if (device.HasSentenceBundle()) {
                    ISentenceBundle bundle = device.GetSentenceBundle();
                    // Empty bundles are skipped, so the count covers only bundles that hold
                    // sentences.
                    if (bundle.GetNumberOfSentences() > 0)
                        bundles.Add(bundle);
                }
                Thread.Sleep(10);
            }
            // May hold fewer than wanted after five seconds, so callers assert the count.
            return bundles;
        }

        [Fact]
        public void TextFileIsPlayedAsBundlesOfOneTime()
        {
            GPSDevice device = new GPSDevice();
            // Six bundles are awaited from a file holding three times, so the file is expected to
            // be played more than once.
            device.FromTextFile(Write_File(GGA_1, RMC_1, BAD_CHECKSUM, GGA_2, RMC_2, GGA_3), 100);
            device.RegisterSentenceCallback(Marshal.GetFunctionPointerForDelegate(_callback));

            Assert.True(device.Start().IsResponseOk());
            List<ISentenceBundle> bundles = Poll(device, 6);
            device.Stop();

            Assert.Equal(6, bundles.Count);
            // At least one callback per collected bundle. More can arrive before Stop.
            Assert.True(_callbacks >= bundles.Count);
            Assert.True(device.IsConnectionOk());
            // If a bundle is reported, taking it must not return null.
            Assert.False(device.HasSentenceBundle() && device.GetSentenceBundle() == null);
            ISentenceBundle first = bundles.First(b => b.GetSentence(0).GetSentence() == GGA_1);
            Assert.Equal(2, first.GetNumberOfSentences());
            ISentence rmc = first.GetSentence(1);
            Assert.Equal(RMC_1, rmc.GetSentence());
            Assert.Equal("RMC", rmc.GetSentenceType());
            Assert.Equal("GP", rmc.GetSentenceSource());
            // Words are the comma-separated fields, with $GPRMC as word 0. That gives thirteen
            // words, with the checksum left on the last one and the latitude at 3. Index 13 is
            // past the end and gives an empty string.
            Assert.Equal(13, rmc.GetNumberOfWords());
            Assert.Equal("5321.5802", rmc.GetWord(3));
            Assert.Equal("", rmc.GetWord(13));
            // The expected value is 09:27:50 on the current UTC date in Unix seconds, i.e. that
            // midnight plus 9*3600 + 27*60 + 50 = 34070 seconds. The sentence's time is therefore
            // joined to today's date.
            long seconds = (long)(DateTime.UtcNow.Date.AddHours(9).AddMinutes(27).AddSeconds(50) - new DateTime(1970, 1, 1)).TotalSeconds;
            Assert.Equal(seconds, rmc.GetUTCTime());
            Assert.Equal(seconds, first.GetBundleUTCTime());
            // The line with the bad checksum never reaches a bundle: the second time holds two sentences.
            ISentenceBundle second = bundles.First(b => b.GetSentence(0).GetSentence() == GGA_2);
            Assert.Equal(new[] { GGA_2, RMC_2 }, Enumerable.Range(0, 2).Select(i => second.GetSentence(i).GetSentence()));
            Assert.Equal(2, second.GetNumberOfSentences());

            Assert.True(device.Restart().IsResponseOk());
            Assert.Single(Poll(device, 1));
            device.Stop();
        }

        [Fact]
        public void StartFailsWithoutSourceOrSentences()
        {
            GPSDevice device = new GPSDevice();
            // The checks run in order on one object. Each new source replaces the previous one,
            // and each Start names the reason it failed.
            Assert.Equal("No NMEA reader set!", device.Start().GetResponseMessage());

            device.FromTextFile("/no/such/file.nmea", 100);
            IResponse response = device.Start();
            Assert.False(response.IsResponseOk());
            Assert.Equal("NMEA file /no/such/file.nmea does not exist!", response.GetResponseMessage());

            string empty = Write_File();
            device.FromTextFile(empty, 100);
            // A file that exists but holds no lines is refused at Start, not at FromTextFile.
            Assert.Equal("There are no sentences in file " + empty, device.Start().GetResponseMessage());

            device.FromVirtualPort();
            Assert.Equal("You must open the virtual port first!", device.Start().GetResponseMessage());
        }

        [Fact]
        public void VirtualPortDeliversWhatTheOtherSideWrites()
        {
            GPSDevice device = new GPSDevice();
            int port = device.OpenVirtualPort();
            Assert.True(port >= 3);
            device.FromVirtualPort();
            Assert.True(device.Start().IsResponseOk());

            // Find returns the other end of the port, and writing there plays the GPS.
            VPort other_side = VPort.Find(port);
            other_side.Open();
            // One line split over two writes, and two lines in one write.
            other_side.Write(GGA_1.Substring(0, 20));
            other_side.Write(GGA_1.Substring(20) + "\r\n" + RMC_1 + "\r\n");
            other_side.Write(GGA_2 + "\r\n");

            // There is no wait here. The first bundle is complete once GGA_2 brings a new time,
            // while GGA_2's own bundle stays open, so nothing else is ready after it is taken.
            Assert.True(device.HasSentenceBundle());
            ISentenceBundle bundle = device.GetSentenceBundle();
            Assert.Equal(new[] { GGA_1, RMC_1 }, new[] { bundle.GetSentence(0).GetSentence(), bundle.GetSentence(1).GetSentence() });
            Assert.False(device.HasSentenceBundle());

            // Line noise is dropped; each sentence with no time makes a bundle of its own.
            other_side.Write("*47\r\n" + GSA + "\r\n");
            // The GSA, having no time, closes GGA_2's open bundle, which comes out next.
            Assert.Equal(GGA_2, device.GetSentenceBundle().GetSentence(0).GetSentence());
            other_side.Write(GSA + "\r\n");
            // Ready again at once, so the first GSA became a bundle of its own.
            Assert.True(device.HasSentenceBundle());

            device.Stop();
            // Stop also removes the virtual port from the table.
            Assert.Null(VPort.Find(port));
        }

        [Fact]
        public void SerialDeviceDeliversBundlesAndTakesCommands()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string gps_end = Path.Combine(folder, "gps"), device_end = Path.Combine(folder, "device");
            using Process socat = Process.Start("socat", "pty,raw,echo=0,link=" + gps_end + " pty,raw,echo=0,link=" + device_end);
            try {
                // Polled every 50 ms with no cap until socat has created the link.
                while (!File.Exists(device_end))
                    Thread.Sleep(50);
                using FileStream device = new FileStream(device_end, FileMode.Open, FileAccess.ReadWrite);

                // The example is the COM client; only it gets the preload, as it opens the port.
                ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
                info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GPSExample.dll"));
                // The arguments are source kind, port path, baud rate, and a command that the
                // device end expects to receive.
                foreach (string arg in new[] { "serial", gps_end, "4800", "$PMTK220,1000*1F" })
                    info.ArgumentList.Add(arg);
                info.Environment["LD_PRELOAD"] = Path.Combine(AppContext.BaseDirectory, "libptymodem.so");
                using Process example = Process.Start(info);

                byte[] command = new byte[64];
                // One Read gets the command, which arrives ending in a single newline.
                int read = device.Read(command, 0, command.Length);
                Assert.Equal("$PMTK220,1000*1F\n", System.Text.Encoding.ASCII.GetString(command, 0, read));
                byte[] lines = System.Text.Encoding.ASCII.GetBytes(GGA_1 + "\r\n" + RMC_1 + "\r\n" + GGA_2 + "\r\n");
                // GGA_2's new time closes the bundle of GGA_1 and RMC_1, which the example prints
                // as two sentences at 09:27:50.
                device.Write(lines, 0, lines.Length);
                device.Flush();

                string output = example.StandardOutput.ReadToEnd();
                example.WaitForExit();
                Assert.Contains("Command: Ok", output);
                Assert.Contains("Bundle 09:27:50: 2 sentences GGA RMC", output);
            }
            finally {
                // Runs even when an assertion fails, so socat does not outlive the test.
                socat.Kill();
            }
        }

        [Fact]
        public void MissingSerialPortIsNotOk()
        {
            GPSDevice device = new GPSDevice();
            device.FromSerialDevice("/dev/no-such-port", 4800);
            IResponse response = device.Start();
            Assert.False(response.IsResponseOk());
            // Only the prefix is fixed. The system's error text follows it and varies.
            Assert.StartsWith("Unable to open connection to serial reader! Error :- ", response.GetResponseMessage());
        }
    }
}
