/*
 * Reads the XML export, rebuilds the stormwater network as chains of pipes and writes each chain
 * as a drainage string to the output file. Run finds the root element and its first Stormwater
 * descendant. parse_stormwater fills the pit table (keyed by name) and the pipe list held in
 * fields, then generate_drainage_lines splits the pipes into chains and print_network writes them.
 * Chains are built by repeatedly taking pipes with no same-string continuation downstream and
 * walking upstream from each for the longest unused path. Because the fields persist, a second Run
 * on the same instance would meet its earlier pits again and stop on the duplicate check.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Collections;

namespace ADACto12da
{
    class Parser
    {
        public const string SPACING = "   ";

        public Parser(string xml_file, string output_file)
        {
            this.xml_file = xml_file;
            this.output_file = output_file;
        }

        string xml_file = "";
        string output_file = "";
        Hashtable manholes = new Hashtable();
        ArrayList pipes = new ArrayList();

        public bool Run()
        {
            FileStream fs = File.Open(output_file, FileMode.Create);
            StreamWriter writer = new StreamWriter(fs);
            
            XmlDocument doc = new XmlDocument();
            doc.Load(xml_file);

            XmlElement element = null;
            // The first element child is the root; the declaration is skipped, and other
            // non-element nodes such as comments fail the cast and are passed over.
            foreach (XmlNode node in doc.ChildNodes) {
                if (node.GetType() == typeof(XmlDeclaration))
                    continue;
                element = node as XmlElement;
                if (element != null)
                    break;
            }
            if (element == null)
                throw new Exception("Could not find top level Adac_Council node");

            // GetElementsByTagName searches all descendants by tag name, so the Stormwater node
            // need not be a direct child, and only the first match is used.
            XmlNodeList nodes = element.GetElementsByTagName("Stormwater");
            writer.WriteLine("null -999");
            writer.WriteLine("model sewer");
            bool success = false;
            if (nodes.Count > 0)
                success = parse_stormwater(nodes[0] as XmlElement, writer);
            writer.Close();

            // False when the export holds no stormwater network, so Main reports "Error!".
            return success;
        }
        bool parse_stormwater(XmlElement element, StreamWriter writer)
        {
            Console.WriteLine("Parsing stormwater network...");
            if (element == null)
                return false;
            
            Console.Write("Reading pits...");
            XmlNodeList man_nodes = element.GetElementsByTagName("ManholePit");
            foreach (XmlNode node in man_nodes) {
                XmlElement ele = node as XmlElement;
                if (ele != null) {
                    Manhole man = new Manhole(ele);
                    // A repeated pit name ends the whole process at once with exit code 1.
                    if (manholes.Contains(man.Name)) {
                        Console.Error.WriteLine("Error! Already have manhole of name " + man.Name);
                        System.Environment.Exit(1);
                    }
                    manholes[man.Name] = man;
                }
            }
            Console.WriteLine(" " + manholes.Count + " pits read");

            Console.Write("Reading pipes...");
            XmlNodeList pipe_nodes = element.GetElementsByTagName("Pipe");
            foreach (XmlNode node in pipe_nodes) {
                XmlElement ele = node as XmlElement;
                pipes.Add(new Pipe(ele));
            }
            Console.WriteLine(" " + pipes.Count + " pipes read");
            
            ArrayList lines = generate_drainage_lines();
            print_network(lines, writer);
            return true;
        }
        void print_network(ArrayList network_lines, StreamWriter writer)
        {
            Console.WriteLine("Printing 12da of network...");
            // Lines are numbered from 1, and the number becomes the name unless the line's first,
            // most downstream pipe carries a non-empty string_name.
            int line_num = 1;
            foreach (ArrayList line in network_lines) {
                string name = line_num.ToString();
                ++line_num;
                Pipe first_pipe = line[0] as Pipe;
                if (first_pipe != null) {
                    if (first_pipe.String_Name != "")
                        name = first_pipe.String_Name;
                }
                writer.WriteLine("string drainage {");
                writer.WriteLine("   name \"" + name + "\"");
                writer.WriteLine("   chainage 0");
                writer.WriteLine("   breakline line");
                writer.WriteLine("   colour green");
                writer.WriteLine("   style \"1\"");
                string timestamp = DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss");
                writer.WriteLine("   time_created \"" + timestamp + "\"");
                writer.WriteLine("   time_updated \"" + timestamp + "\"");
                writer.WriteLine("   outfall -999");
                writer.WriteLine("   flow_direction 0");

                // printed_manholes is kept per line, so a pit shared by two lines is written in
                // both, but only once within a line.
                ArrayList printed_manholes = new ArrayList();
                int ip = 0;
                double chainage = 0.0;
                foreach (Pipe pipe in line) {
                    // Lines run from their most downstream pipe upstream, so each pipe's
                    // downstream pit (manhole1) is written before its upstream pit (manhole2).
                    // Consecutive pipes share a pit, which is printed once.
                    string down_name = pipe.Upstream_Manhole_Name;
                    string up_name = pipe.Downstream_Manhole_Name;
                    Hashtable extra_params = new Hashtable();
                    Manhole manhole1 = manholes[up_name] as Manhole;
                    if (manhole1 != null) {
                        if (!printed_manholes.Contains(manhole1)) {
                            // Normally only the first pit of a line reaches here, with ip 0 and
                            // chainage 0.
                            extra_params["ip"] = ip++;
                            extra_params["chainage"] = chainage;
                            manhole1.Write(writer, extra_params);
                            printed_manholes.Add(manhole1);
                        }
                    }
                    Manhole manhole2 = manholes[down_name] as Manhole;
                    // Chainage is the running plan distance between pits: pits at (0,0) and (3,4)
                    // add 5, so the upstream pit is written with chainage 5 and ip 1. A pit
                    // missing from the table adds nothing.
                    if (manhole1 != null && manhole2 != null)
                        chainage += Math.Sqrt(Math.Pow(manhole1.Location.X - manhole2.Location.X, 2.0) + Math.Pow(manhole1.Location.Y - manhole2.Location.Y, 2.0));
                    // ip advances once per pipe even when the upstream pit was already printed or
                    // is unknown, so vertex numbers can skip.
                    extra_params["ip"] = ip++;
                    extra_params["chainage"] = chainage;
                    if (manhole2 != null) {
                        if (!printed_manholes.Contains(manhole2)) {
                            manhole2.Write(writer, extra_params);
                            printed_manholes.Add(manhole2);
                        }
                    }
                }
                // Pipe blocks follow all pit blocks of the line, in the same
                // downstream-to-upstream order.
                foreach (Pipe pipe in line)
                    pipe.Write(writer, new Hashtable());
                writer.WriteLine();
                writer.WriteLine("   data {");
                // Each data row holds X, Y and Z of a written pit followed by two zero columns, in
                // the order the pits were first printed.
                foreach (Manhole manhole in printed_manholes) {
                    writer.WriteLine("      " + manhole.Location.X + " " + manhole.Location.Y + " " + manhole.Z + " 0 0");
                }
                writer.WriteLine();
                writer.WriteLine("   }");
                writer.WriteLine("}");
            }
        }

        ArrayList generate_drainage_lines()
        {
            Console.WriteLine("Generating drainage lines...");
            // search_pipes shrinks as pipes are placed in lines, while used_pipes keeps placed
            // pipes out of later path searches.
            ArrayList search_pipes = new ArrayList(pipes);
            ArrayList network_lines = new ArrayList();
            ArrayList used_pipes = new ArrayList();

            int pass_num = 1;
            while (search_pipes.Count > 0) {
                Console.WriteLine("Running pass " + pass_num + ", " + search_pipes.Count + " pipes left to parse!");
                ++pass_num;
                ArrayList end_pipes = find_eol_pipes(search_pipes);
                // Pipes that form a closed loop have no end pipe; the loop is opened at its first pipe.
                if (end_pipes.Count == 0)
                    end_pipes.Add(search_pipes[0]);
                // Every pass places each end pipe it found, and it always has at least one, so at
                // least one pipe leaves search_pipes per pass and the loop ends.
                foreach (Pipe pipe in end_pipes) {
                    // The start pipe is seeded into visited so the search cannot come back to it.
                    ArrayList result = find_longest_path(pipe, used_pipes, new ArrayList { pipe });
                    foreach (Pipe pipe2 in result) {
                        used_pipes.Add(pipe2);
                        search_pipes.Remove(pipe2);
                    }
                    network_lines.Add(result);
                }
            }
            return network_lines;
        }
        ArrayList find_longest_path(Pipe start_pipe, ArrayList used_pipes, ArrayList visited)
        {
            ArrayList longest_path = new ArrayList();
            longest_path.Add(start_pipe);
            ArrayList next_longest_path = null;
            int longest_length = 0;
            // A continuation is any pipe from the full list whose downstream pit is this pipe's
            // upstream pit, with the same string_name, not yet visited in this search and not
            // placed in an earlier line.
            string search_manhole_name = start_pipe.Upstream_Manhole_Name;
            foreach (Pipe pipe in pipes) {
                if (pipe.Downstream_Manhole_Name != search_manhole_name)
                    continue;
                if (pipe.String_Name != start_pipe.String_Name)
                    continue;
                if (visited.Contains(pipe))
                    continue;
                if (used_pipes.Contains(pipe))
                    continue;
                
                // visited is shared by every branch and never cleared, so a pipe reached along one
                // branch is not tried again from another.
                visited.Add(pipe);
                ArrayList result = find_longest_path(pipe, used_pipes, visited);
                // The strict comparison keeps the first longest branch on ties. For pipe A (M2 to
                // M1) with upstream pipes B (M3 to M2) and C (M4 to M2), and D (M5 to M3) above B,
                // the branches are [B, D] and [C]. The result is [A, B, D], and C is left for a
                // later pass.
                if (longest_length < result.Count) {
                    longest_length = result.Count;
                    next_longest_path = result;
                }
            }
            if (next_longest_path != null)        
                longest_path.AddRange(next_longest_path);
            return longest_path;
        }
        ArrayList find_eol_pipes(ArrayList search_pipes)
        {
            ArrayList end_pipes = new ArrayList();
            foreach (Pipe pipe in search_pipes) {
                // A pipe is an end pipe when no other remaining pipe with the same string_name
                // starts at its downstream pit: of A (M1 to M2) and B (M2 to M3), only B
                // qualifies. Empty names compare equal like any other.
                string downstream_name = pipe.Downstream_Manhole_Name;
                bool found = false;
                foreach (Pipe pipe2 in search_pipes) {
                    if (pipe2 == pipe)
                        continue;
                    if ((pipe2.Upstream_Manhole_Name == downstream_name) && (pipe2.String_Name == pipe.String_Name)) {
                        found = true;
                        break;
                    }
                }
                if (!found)
                    end_pipes.Add(pipe);
            }
            return end_pipes;
        }
        /// <summary>
        /// Marks missing numeric values and is written into the output unchanged wherever a field
        /// could not be read.
        /// </summary>
        public const double NULL_VALUE = -9.9e+29;
    }
}
