/*
 * Checks for the XML and output paths, runs Parser, and prints "Error!" when it reports no
 * stormwater network.
 */
using System;

namespace ADACto12da
{
    class Program
    {
        static void Main(string[] args)
        {
            // The XML and the 12da file write numbers with a decimal point, whatever the machine's
            // culture.
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            // With fewer than two arguments or a missing input file, it only prints a message and
            // returns normally.
            if (args.Length < 2) {
                Console.WriteLine("Syntax: ADACto12da <XML file> <output file>");
                return;
            }
            string xml_file = args[0];
            string output_file = args[1];
            if (!System.IO.File.Exists(xml_file)) {
                Console.WriteLine("No such input file found!");
                return;
            }
            Parser parser = new Parser(xml_file, output_file);
            bool result = parser.Run();
            if (!result)
                Console.Error.WriteLine("Error!");
        }
    }
}
