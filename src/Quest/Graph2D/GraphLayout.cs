/*
 * Records the position and pin state of graph nodes in a serializable form. Add copies a node's
 * ID, Position and Pin flag into a NodeLayout value and appends it to the untyped Nodes list.
 * NodeLayout handles its own serialization: GetObjectData always writes ID and Position, and
 * writes Flags only when it is nonzero. The deserialization constructor reads the entries by name,
 * keeps defaults for any entry that is absent, and normalizes the ID on the way in.
 */
using System;
using System.Collections;

using System.Drawing;
using System.Runtime.Serialization;

namespace Quest.Graph2D
{
    /// <summary>
    /// Stores a snapshot of a spatial (node position) arrangement of a whole 
    /// graph which can be saved to an XML file.
    /// </summary>
    [Serializable]
    public class GraphLayout
    {
        public ArrayList Nodes = new ArrayList();

        [Serializable]
        internal struct NodeLayout : ISerializable
        {
            private const string SID_ID = "ID";
            private const string SID_Position = "Position";
            private const string SID_Flags = "Flags";

            /// <summary>
            /// Bit mask within Flags; Add sets it when the node is pinned.
            /// </summary>
            public const int Flag_Pin = 0x01;

            public string ID;
            public Point Position;
            public int Flags;

            /// <summary>
            /// All fields are set to defaults first because a struct constructor must assign every
            /// field, and an entry may be missing, such as Flags when it was saved as zero.
            /// </summary>
            public NodeLayout(SerializationInfo info, StreamingContext context)
            {
                ID = "";
                Position = new Point();
                Flags = 0;
                foreach (SerializationEntry entry in info)
                {
                    switch (entry.Name)
                    {
                        case SID_ID:
                            // Example: 'A(b)' becomes 'A/b'. An ID that contains '(' but does not
                            // end in ')' throws NotSupportedException.
                            ID = GraphTools.NormalizedNodeID((string)entry.Value);
                            break;
                        case SID_Position:
                            Position = (Point)entry.Value;
                            break;
                        case SID_Flags:
                            Flags = (int)entry.Value;
                            break;
                    }
                }
            }

            public void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                info.AddValue(SID_ID, ID);
                info.AddValue(SID_Position, Position);
                if (Flags != 0)
                    info.AddValue(SID_Flags, Flags);
            }
        }

        public void Add(Node node)
        {
            var nodeLayout = new NodeLayout {Position = node.Position, ID = node.ID};
            if (node.Pin) nodeLayout.Flags |= NodeLayout.Flag_Pin;
            Nodes.Add(nodeLayout);
        }
    }
}
