/*
 * A plan point whose coordinates stay at Parser.NULL_VALUE until read from the XML.
 */
namespace ADACto12da
{
    class Point2d
    {
        public double X = Parser.NULL_VALUE;
        public double Y = Parser.NULL_VALUE;

        public Point2d()
        {

        }
        public bool IsEmpty()
        {
            return ((X == Parser.NULL_VALUE) && (X == Y)); 
        }
    }
}
