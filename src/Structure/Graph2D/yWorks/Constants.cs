/*
 * Static encoders that turn colours, flags, font sizes and edge, arrow and node styles into the
 * attribute values of the yWorks GraphML extension. Each style encoder maps a fixed set of enum
 * members to strings and throws a plain Exception for any other member, so a style the writer
 * meets must have a case here before it can be written.
 */
using System;
using System.Drawing;
using Structure.Graph2D.IO;

namespace Structure.Graph2D.yWorks
{
    /// <summary>
    /// Attribute values of the yWorks extension of GraphML, as the GraphML writer writes them.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// "#RRGGBB"; alpha is dropped, so Color.Empty gives "#000000".
        /// </summary>
        public static string Encode(Color color)
        {
            // X2 pads each channel to two upper-case hex digits, e.g. R 255, G 0, B 10 gives
            // "#FF000A".
            return string.Format("#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
        }

        /// <summary>
        /// Lower-case literals as GraphML expects; bool.ToString would give "True" and "False".
        /// </summary>
        public static string Encode(bool value)
        {
            return value ? "true" : "false";
        }

        /// <summary>
        /// The size in points, which may have a fraction.
        /// </summary>
        public static float EncodeFontSize(Font font)
        {
            return font.SizeInPoints;
        }

        public static string Encode(EdgeStyle style)
        {
            switch (style)
            {
                case EdgeStyle.Normal: return "line";
                case EdgeStyle.Dotted: return "dotted";
                case EdgeStyle.Dashed: return "dashed";
                // Any other value, including numbers cast to the enum, throws instead of falling
                // back to a solid line.
                default: throw new Exception("Not implemented");
            }
        }

        public static string Encode(ArrowStyle style)
        {
            switch (style)
            {
                case ArrowStyle.None: return "none";
                case ArrowStyle.Normal: return "standard";
                case ArrowStyle.Plain: return "plain";
                case ArrowStyle.Short: return "short";
                case ArrowStyle.Generalization: return "white_delta";
                // Only these five members have a yWorks name; every other member throws.
                default: throw new Exception("Not implemented");
            }
        }

        public static string Encode(NodeShape shape)
        {
            switch (shape)
            {
                case NodeShape.Rectangle: return "rectangle";
                case NodeShape.Rectangle3D: return "rectangle3d";
                case NodeShape.RoundRectangle: return "roundrectangle";
                // Other shapes throw, so a new NodeShape member needs a case here before graphs
                // using it can be saved.
                default: throw new Exception("Not implemented");
            }
        }
    }
}
