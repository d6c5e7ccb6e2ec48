/*
 * Wraps one pit element from the XML export and writes it as a "pit" block of the output file.
 * Each property reads the element again through a namespace-bound XPath query on every access, so
 * nothing is cached and each read repeats the parse. A missing number comes back as
 * Parser.NULL_VALUE. A missing or malformed location comes back as a Point2d still holding that
 * value. Parser keys its pit table by Name and calls Write with per-line vertex data in
 * additionals.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;

namespace ADACto12da
{
    class Manhole
    {
        XmlElement element = null;
        public Manhole(XmlElement element)
        {
            this.element = element;
        }
        /// <summary>
        /// Fixed fields are written first, then each additionals entry as "key   value" in the
        /// Hashtable's enumeration order, which is unspecified, so ip and chainage may come out
        /// either way round.
        /// </summary>
        public void Write(StreamWriter writer, Hashtable additionals)
        {
            writer.WriteLine("   pit {");
            writer.WriteLine("      name   \"" + Name + "\"");
            writer.WriteLine("      type   \"" + Type + "\"");
            writer.WriteLine("      road_name   \"\"");
            writer.WriteLine("      road_chainage   -999");
            writer.WriteLine("      diameter   " + Diameter.ToString());
            writer.WriteLine("      floating yes");
            writer.WriteLine("      hgl -999");
            writer.WriteLine("      ratio 0");

            writer.WriteLine("      x   " + Location.X.ToString());
            writer.WriteLine("      y   " + Location.Y.ToString());
            writer.WriteLine("      z   " + Z.ToString());
            foreach (string key in additionals.Keys)
                writer.WriteLine("      " + key + "   " + additionals[key].ToString());
            writer.WriteLine("   }");
        }

        public Point2d Location {
            get {
                Point2d pt = new Point2d();
                // The prefix must be bound because XPath matches namespaced elements only through
                // a prefix; Diameter and Z repeat the same binding.
                XmlNamespaceManager nsm = new XmlNamespaceManager(element.OwnerDocument.NameTable);
                nsm.AddNamespace("mh", "http://www.adac.com.au");
                XmlNodeList nodes = element.SelectNodes("mh:Location", nsm);
                if (nodes.Count <= 0)
                    return pt;
                XmlElement child = nodes[0] as XmlElement;
                if (child == null)
                    return pt;

                // The text must split on single spaces into exactly two parts: "100.5 200.25"
                // gives X 100.5 and Y 200.25. A doubled space or a third value gives more parts
                // and leaves both coordinates at NULL_VALUE, while non-numeric parts make
                // double.Parse throw.
                string[] items = child.InnerText.Split(new char[] { ' ' });
                if (items.Length != 2)
                    return pt;

                pt.X = double.Parse(items[0]);
                pt.Y = double.Parse(items[1]);

                return pt;
            }
        }
        public string Name {
            get {
                // GetAttribute returns an empty string when the attribute is absent, so several
                // unnamed pits all share the key "" in Parser and trigger its duplicate check.
                return element.GetAttribute("object_name");
            }
        }
        public string Type {
            get { return "CONC COVER"; }
        }
        public double Diameter {
            get {
                XmlNamespaceManager nsm = new XmlNamespaceManager(element.OwnerDocument.NameTable);
                nsm.AddNamespace("mh", "http://www.adac.com.au");
                XmlNodeList nodes = element.SelectNodes("mh:ChamberSize/mh:Circular/mh:Diameter", nsm);
                if (nodes.Count <= 0)
                    return Parser.NULL_VALUE;
                XmlElement child = nodes[0] as XmlElement;
                if (child == null)
                    return Parser.NULL_VALUE;

                return double.Parse(child.InnerText);
            }
        }
        public double Z {
            get {
                XmlNamespaceManager nsm = new XmlNamespaceManager(element.OwnerDocument.NameTable);
                nsm.AddNamespace("mh", "http://www.adac.com.au");
                XmlNodeList nodes = element.SelectNodes("mh:InletStructure/mh:SurfaceLevel_m", nsm);
                if (nodes.Count <= 0)
                    return Parser.NULL_VALUE;
                XmlElement child = nodes[0] as XmlElement;
                if (child == null)
                    return Parser.NULL_VALUE;

                return double.Parse(child.InnerText);
            }
        }
    }
}
