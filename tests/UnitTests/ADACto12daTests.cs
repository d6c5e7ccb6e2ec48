/*
 * Runs the converter as a child process on small generated XML exports and checks the drainage
 * text it writes. Export wraps pit and pipe fragments, built from the two format templates, in the
 * document root and returns a temp path. Run hands that path and an output path to the converter
 * and collects its exit code, stdout and stderr. Pit cuts one pit block out of the result so that
 * block's fields can be checked on their own.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace UnitTests
{
    public class ADACto12daTests
    {
        /// <summary>
        /// Placeholders are pit name, location as "x y", and surface level. A pit becomes an x, y,
        /// level data row, so A at "0 0" with level 10 gives "0 0 10 0 0".
        /// </summary>
        const string PIT = "<ManholePit object_name=\"{0}\"><Location>{1}</Location><InletStructure><SurfaceLevel_m>{2}</SurfaceLevel_m></InletStructure></ManholePit>";
        /// <summary>
        /// Placeholders are string name, upstream pit and downstream pit. Invert levels are fixed
        /// at 1 upstream and 0.5 downstream, which is why the expected pipe block has us_level 1
        /// and ds_level 0.5.
        /// </summary>
        const string PIPE = "<Pipe string_name=\"{0}\"><PipeStructure><Size_mm>300</Size_mm><Class>RCP</Class></PipeStructure><UpstreamStructure object_name=\"{1}\"><InvertLevel_m>1</InvertLevel_m></UpstreamStructure><DownStreamStructure object_name=\"{2}\"><InvertLevel_m>0.5</InvertLevel_m></DownStreamStructure></Pipe>";

        static string Export(string body)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<?xml version=\"1.0\"?><Adac_Council xmlns=\"http://www.adac.com.au\"><Stormwater>" + body + "</Stormwater></Adac_Council>");
            return file;
        }

        static (int exit_code, string output, string error) Run(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ADACto12da.dll"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            // A culture whose decimal separator is a comma, as on many users' machines.
            info.Environment["LANG"] = "de_DE.UTF-8";
            using Process process = Process.Start(info);
            // A converter that never ends is stopped, so its test fails on the exit code.
            if (!process.WaitForExit(10000))
                process.Kill();
            // The streams are read after the timed wait, and the second WaitForExit lets a killed
            // process finish ending before ExitCode is read.
            string output = process.StandardOutput.ReadToEnd();
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, error);
        }

        static string Pit(string text, string name)
        {
            // A pit block is matched by its header and name line at these exact indents. The slice
            // runs up to the next three-space closing brace, which is left out.
            int start = text.IndexOf("   pit {\n      name   \"" + name + "\"\n");
            Assert.True(start >= 0, "no pit " + name);
            return text.Substring(start, text.IndexOf("   }\n", start) - start);
        }

        [Fact]
        public void ConvertsPitsAndPipesIntoDrainageStrings()
        {
            string input = Export(
                string.Format(PIT, "A", "0 0", "10") + string.Format(PIT, "B", "30 40", "11") + string.Format(PIT, "C", "30 100", "12") +
                string.Format(PIT, "D", "0 -20", "9") +
                string.Format(PIPE, "Trunk", "B", "A") + string.Format(PIPE, "Trunk", "C", "B") + string.Format(PIPE, "", "D", "A"));
            string output = Path.GetTempFileName();

            var result = Run(input, output);

            Assert.Equal(0, result.exit_code);
            Assert.Contains("Reading pipes... 3 pipes read", result.output);
            string text = File.ReadAllText(output).Replace("\r\n", "\n");
            // The first string takes the pipe name Trunk. The pipe with an empty name still gets a
            // string of its own, named 2.
            Assert.StartsWith("null -999\nmodel sewer\nstring drainage {\n   name \"Trunk\"\n", text);
            Assert.Contains("string drainage {\n   name \"2\"\n", text);
            // ip and chainage close each pit block, in hashtable order.
            Assert.Contains("      ip   1\n", Pit(text, "B"));
            // Chainage accumulates from A. B at (30,40) is sqrt(30²+40²) = 50 away, C at (30,100)
            // adds 60 more for 110, and D at (0,-20) is 20 from A.
            Assert.Contains("      chainage   50\n", Pit(text, "B"));
            Assert.Contains("      ip   2\n", Pit(text, "C"));
            Assert.Contains("      chainage   110\n", Pit(text, "C"));
            Assert.Contains("      chainage   20\n", Pit(text, "D"));
            Assert.Contains("   pipe {\n      name   \"C to B\"\n      us_level   1\n      ds_level   0.5\n", text);
            // Trunk's rows run A, B, C, starting at the downstream end, although each pipe was
            // given upstream pit first.
            Assert.Contains("   data {\n      0 0 10 0 0\n      30 40 11 0 0\n      30 100 12 0 0\n\n   }\n", text);
        }

        [Fact]
        public void ClosedLoopOfPipesBecomesOneString()
        {
            string input = Export(
                string.Format(PIT, "A", "0 0", "10") + string.Format(PIT, "B", "30 40", "11") + string.Format(PIT, "C", "30 100", "12") +
                string.Format(PIPE, "Ring", "A", "B") + string.Format(PIPE, "Ring", "B", "C") + string.Format(PIPE, "Ring", "C", "A"));
            string output = Path.GetTempFileName();

            Assert.Equal(0, Run(input, output).exit_code);
            string text = File.ReadAllText(output);
            // Splitting on a marker yields one more piece than the marker occurs. A loop with no
            // open end still gives exactly one string of three pipes.
            Assert.Equal(1, text.Split("string drainage {").Length - 1);
            Assert.Equal(3, text.Split("   pipe {").Length - 1);
            foreach (string name in new[] { "A to B", "B to C", "C to A" })
                Assert.Contains("name   \"" + name + "\"", text);
        }

        [Fact]
        public void MissingArgumentsAndMissingInputAreReported()
        {
            Assert.Equal("Syntax: ADACto12da <XML file> <output file>", Run("only-one").output.Trim());

            // A fresh GUID name is used because GetTempFileName creates the file, and this check
            // needs the file absent.
            string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".12da");
            Assert.Equal("No such input file found!", Run("no-such-file.xml", output).output.Trim());
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void DuplicatePitNameEndsWithExitCodeOne()
        {
            string input = Export(string.Format(PIT, "A", "0 0", "10") + string.Format(PIT, "A", "5 5", "11"));

            var result = Run(input, Path.GetTempFileName());

            Assert.Equal(1, result.exit_code);
            // This error goes to stderr, while the argument and input errors above go to stdout.
            Assert.Contains("Error! Already have manhole of name A", result.error);
        }
    }
}
