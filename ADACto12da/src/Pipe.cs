/*
 * Wraps one pipe element of the XML export. Its properties read names, levels, size and class from
 * child elements on each access, and Write outputs them as a "pipe" block. Parser links pipes
 * through Upstream_Manhole_Name and Downstream_Manhole_Name, which hold the object_name attributes
 * of the two end structures, and groups them by String_Name. Missing numbers come back as
 * Parser.NULL_VALUE and missing text as an empty string.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;

namespace ADACto12da
{
    class Pipe
    {
        public string String_Name {
            // Empty when the attribute is absent, so Parser treats all such pipes as one string.
            get { return element.GetAttribute("string_name"); }
        }
        public string Name {
            // For a pipe from pit "P1" to pit "P2" this gives "P1 to P2".
            get { return Upstream_Manhole_Name + " to " + Downstream_Manhole_Name; }
        }
        public double Diameter {
            get {
                XmlNamespaceManager nsm = new XmlNamespaceManager(element.OwnerDocument.NameTable);
                nsm.AddNamespace("p", "http://www.adac.com.au");
                // Only the first matching node is read, and its text is returned without any unit
                // conversion.
                XmlNodeList nodes = element.SelectNodes("p:PipeStructure/p:Size_mm", nsm);
                if (nodes.Count <= 0)
                    return Parser.NULL_VALUE;
                XmlElement child = nodes[0] as XmlElement;
                if (child == null)
                    return Parser.NULL_VALUE;

                // double.Parse uses the current culture, which Main sets to the invariant one.
                return double.Parse(child.InnerText);
            }
        }
        public string Type {
            get {
                XmlNamespaceManager nsm = new XmlNamespaceManager(element.OwnerDocument.NameTable);
                nsm.AddNamespace("p", "http://www.adac.com.au");
                XmlNodeList nodes = element.SelectNodes("p:PipeStructure/p:Class", nsm);
                if (nodes.Count <= 0)
                    return "";
                XmlElement child = nodes[0] as XmlElement;
                if (child == null)
                    return "";

                return child.InnerText;
            }
        }
        public string Upstream_Manhole_Name {
            get {
                XmlNamespaceManager nsm = new XmlNamespaceManager(element.OwnerDocument.NameTable);
                nsm.AddNamespace("p", "http://www.adac.com.au");
                // Returning "" keeps Parser's string comparisons working, but pipes lacking this
                // node all match each other on the empty name.
                XmlNodeList nodes = element.SelectNodes("p:UpstreamStructure", nsm);
                if (nodes.Count <= 0)
                    return "";
                XmlElement child = nodes[0] as XmlElement;
                if (child == null)
                    return "";

                return child.GetAttribute("object_name");
            }
        }
        public string Downstream_Manhole_Name {
            get {
                XmlNamespaceManager nsm = new XmlNamespaceManager(element.OwnerDocument.NameTable);
                nsm.AddNamespace("p", "http://www.adac.com.au");
                // XPath names are case-sensitive, so this query matches only the capital-S
                // spelling shown, unlike UpstreamStructure.
                XmlNodeList nodes = element.SelectNodes("p:DownStreamStructure", nsm);
                if (nodes.Count <= 0)
                    return "";
                XmlElement child = nodes[0] as XmlElement;
                if (child == null)
                    return "";

                return child.GetAttribute("object_name");
            }
        }
        public double Upstream_Level {
            get {
                XmlNamespaceManager nsm = new XmlNamespaceManager(element.OwnerDocument.NameTable);
                nsm.AddNamespace("p", "http://www.adac.com.au");
                // Levels come from InvertLevel_m inside the pipe's own end-structure elements, not
                // from the pit records.
                XmlNodeList nodes = element.SelectNodes("p:UpstreamStructure/p:InvertLevel_m", nsm);
                if (nodes.Count <= 0)
                    return Parser.NULL_VALUE;
                XmlElement child = nodes[0] as XmlElement;
                if (child == null)
                    return Parser.NULL_VALUE;

                return double.Parse(child.InnerText);
            }
        }
        public double Downstream_Level {
            get {
                XmlNamespaceManager nsm = new XmlNamespaceManager(element.OwnerDocument.NameTable);
                nsm.AddNamespace("p", "http://www.adac.com.au");
                XmlNodeList nodes = element.SelectNodes("p:DownStreamStructure/p:InvertLevel_m", nsm);
                if (nodes.Count <= 0)
                    return Parser.NULL_VALUE;
                XmlElement child = nodes[0] as XmlElement;
                if (child == null)
                    return Parser.NULL_VALUE;

                return double.Parse(child.InnerText);
            }
        }

        XmlElement element = null;

        public Pipe(XmlElement element)
        {
            this.element = element; 
        }
        /// <summary>
        /// The hydraulic fields are written as fixed zeros. The additionals are appended in the
        /// Hashtable's unspecified order, and Parser passes an empty table.
        /// </summary>
        public void Write(StreamWriter writer, Hashtable additionals)
        {
            writer.WriteLine("   pipe {");
            writer.WriteLine("      name   \"" + Name + "\"");
            writer.WriteLine("      us_level   " + Upstream_Level.ToString());
            writer.WriteLine("      ds_level   " + Downstream_Level.ToString());
            writer.WriteLine("      us_hgl        0");
            writer.WriteLine("      ds_hgl        0");
            writer.WriteLine("      flow_velocity 0");
            writer.WriteLine("      flow_volume   0");
            writer.WriteLine("      diameter   " + Diameter.ToString());
            writer.WriteLine("      type   \"" + Type + "\"");
            foreach (string key in additionals.Keys)
                writer.WriteLine("      " + key + "   " + additionals[key].ToString());
            writer.WriteLine("   }");
        }
    }
}
