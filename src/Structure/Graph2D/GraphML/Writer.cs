/*
 * Serializes a graph to GraphML with yWorks graphics extensions through a single XmlWriter. The
 * constructor opens the graphml root and declares the y prefix. DoOpen then writes the key
 * declarations, tags each metadata descriptor of the graph with its key id, opens the graph
 * element and writes graph-level data. Each DoWrite emits a node or edge as a complete element
 * whose data children look up those tags, and DoClose ends the open elements and closes the writer
 * and stream. The calls must come in that order, since element data depends on the ids assigned in
 * DoOpen and elements nest inside the still-open graph element.
 */
using System;
using Structure.Graph2D;
using System.Xml;
using Structure.Graph2D.IO;
using System.IO;
using System.Drawing;
using Structure.Graph2D.yWorks;

namespace Structure.Graph2D.GraphML
{
    public class Writer : WriterBase
    {
        /// <summary>
        /// Padding in pixels on each side of a measured node label, so a node grows by 4 px in
        /// width and height; for HTML labels VerticalSpace is also added once per line.
        /// </summary>
        private const int HorizontalSpace = 2;
        private const int VerticalSpace = 2;
        private XmlWriter _writer;
        /// <summary>
        /// Running edge number for the generated ids e0, e1, ...; it only increases and DoOpen does
        /// not reset it.
        /// </summary>
        private int _edgeId;
        /// <summary>
        /// Creates or truncates the file and passes the stream on; because CloseOutput is set
        /// below, DoClose also closes this FileStream.
        /// </summary>
        public Writer(string fileName) : this(new FileStream(fileName, FileMode.Create, FileAccess.Write))
        {
        }
        public Writer(Stream stream)
        {
            var settings = new XmlWriterSettings();
            // Closing the XmlWriter also closes the given stream, so the writer owns the stream
            // from here on.
            settings.CloseOutput = true;
            // With character checking off, characters that XML does not allow are written through
            // instead of raising an error.
            settings.CheckCharacters = false;
            settings.Encoding = System.Text.Encoding.UTF8;
            settings.ConformanceLevel = ConformanceLevel.Document;
            _writer = XmlWriter.Create(stream, settings);
            // Root element in the GraphML namespace, left open until DoClose; the xmlns:y
            // declaration lets prefixed names such as y:ShapeNode resolve to the yWorks namespace.
            _writer.WriteStartElement("graphml", "http://graphml.graphdrawing.org/xmlns/graphml");
            _writer.WriteAttributeString("xmlns", "y", null, "http://www.yworks.com/xml/graphml");
        }
        private void WriteStartElement(string node)
        {
            WriteStartElement(node, null);
        }
        /// <summary>
        /// A name with a colon is split into prefix and local name, e.g. "y:Path" becomes prefix y
        /// and local name Path with no namespace given, so XmlWriter resolves y from the
        /// declaration on the root. Attributes come as a flat name, value, name, value array, which
        /// must have an even length.
        /// </summary>
        private void WriteStartElement(string node, string[] attributes)
        {
            int p = node.IndexOf(":");
            if (p >= 0)
            {
                _writer.WriteStartElement(node.Substring(0, p), node.Substring(p + 1), null);
            }
            else
            {
                _writer.WriteStartElement(node);
            }
            if (attributes != null)
            {
                for (int i = 0; i < attributes.Length; i += 2)
                {
                    _writer.WriteAttributeString(attributes[i], attributes[i + 1]);
                }
            }
        }
        private void WriteEndElement()
        {
            _writer.WriteEndElement();
        }
        /// <summary>
        /// Writes an element with its attributes and closes it at once, leaving it empty.
        /// </summary>
        private void WriteElement(string node, string[] attributes)
        {
            WriteStartElement(node, attributes);
            WriteEndElement();
        }
        /// <summary>
        /// Edge and node ids are the model numbers with a letter prefix, e.g. 3 becomes e3 or n3.
        /// </summary>
        private string EdgeId(int no)
        {
            return "e" + no.ToString();
        }
        private string NodeId(int no)
        {
            return "n" + no.ToString();
        }
        /// <summary>
        /// Returns the text unchanged; XmlWriter.WriteString already escapes markup characters such
        /// as &lt; and &amp;.
        /// </summary>
        private static string Encode(string plainText)
        {
            return plainText;
        }

        /// <summary>
        /// Makes sure a descriptor exists for the owner and key, creating it with TValueType if
        /// missing, and tags it with a fixed key id so that its items are written under that id.
        /// </summary>
        private void ForceDescriptorId<TValueType>(MetadataDescriptors metadataDescriptors, MetadataOwner owner, string key, string descriptorId)
        {
            MetadataItemDescriptor itemDescriptor = metadataDescriptors.Find(owner, key);
            if (itemDescriptor == null)
            {
                itemDescriptor = metadataDescriptors.Add(owner, key, typeof(TValueType));
            }
            SetDescriptorId(itemDescriptor, descriptorId);
        }

        /// <summary>
        /// Object stored in a descriptor's WriterTag to carry the GraphML key id assigned during
        /// DoOpen.
        /// </summary>
        private class MetadataTag
        {
            public string Id;
        }

        /// <summary>
        /// The id lives on the descriptor, which belongs to the graph, until the next DoOpen clears
        /// it. Tagging the same descriptor a second time in one DoOpen throws.
        /// </summary>
        private void SetDescriptorId(MetadataItemDescriptor descriptor, string descriptorId)
        {
            if (descriptor == null)
            {
                return;
            }
            if (descriptor.WriterTag != null)
            {
                throw new Exception("Not supported");
            }
            descriptor.WriterTag = new MetadataTag() { Id = descriptorId };
        }

        /// <summary>
        /// Reads the id stored by SetDescriptorId, so every descriptor passed in must have been
        /// tagged during DoOpen.
        /// </summary>
        private string GetDescriptorId(MetadataItemDescriptor descriptor)
        {
            return ((MetadataTag)descriptor.WriterTag).Id;
        }

        /// <summary>
        /// Emits one data element per item, keyed by the item's descriptor id, with the value's
        /// string form as the element text.
        /// </summary>
        private void WriteMetadata(MetadataItems metadata)
        {
            foreach (IMetadataItem item in metadata)
            {
                WriteStartElement( "data", new[] { "key", GetDescriptorId(item.Descriptor) });
                _writer.WriteString( Encode( item.AsString()));
                WriteEndElement();
            }
        }

        protected override void DoOpen(GraphHeader header)
        {
            base.DoOpen(header);

            var metadataDescriptors = header.Metadata.MetadataDescriptors;
            // Ids left by an earlier export of the same graph are dropped, so it can be written again.
            foreach (MetadataItemDescriptor d in metadataDescriptors)
            {
                d.WriterTag = null;
            }

            // Fixed keys: d0 and d2 carry the yWorks node and edge graphics and have no
            // descriptor; d1 and d3 to d7 are bound to the description, url and class descriptors
            // of nodes and edges, so those items land under the fixed ids.
            WriteElement("key", new[] { "for", "node", "id", "d0", "yfiles.type", "nodegraphics" });

            WriteElement("key", new[] { "for", "node", "id", "d1", "attr.name", "description", "attr.type", "string" });
            ForceDescriptorId<string>(metadataDescriptors, MetadataOwner.Node, SpecialMetadataKey.Description, "d1");

            WriteElement("key", new[] { "for", "edge", "id", "d2", "yfiles.type", "edgegraphics" });

            WriteElement("key", new[] { "for", "edge", "id", "d3", "attr.name", "description", "attr.type", "string" });
            ForceDescriptorId<string>(metadataDescriptors, MetadataOwner.Edge, SpecialMetadataKey.Description, "d3");

            WriteElement("key", new[] { "for", "edge", "id", "d4", "attr.name", "url", "attr.type", "string" });
            ForceDescriptorId<string>(metadataDescriptors, MetadataOwner.Edge, SpecialMetadataKey.Url, "d4");

            WriteElement("key", new[] { "for", "node", "id", "d5", "attr.name", "url", "attr.type", "string" });
            ForceDescriptorId<string>(metadataDescriptors, MetadataOwner.Node, SpecialMetadataKey.Url, "d5");

            WriteElement("key", new[] { "for", "node", "id", "d6", "attr.name", "Node Class", "attr.type", "string" });
            ForceDescriptorId<string>(metadataDescriptors, MetadataOwner.Node, SpecialMetadataKey.Class, "d6");

            WriteElement("key", new[] { "for", "edge", "id", "d7", "attr.name", "Edge Class", "attr.type", "string" });
            ForceDescriptorId<string>(metadataDescriptors, MetadataOwner.Edge, SpecialMetadataKey.Class, "d7");

            // Every descriptor still untagged gets a generated id m0, m1, ... in the registry's
            // order, which is sorted by key; for keys "Owner" and "Price" the ids are m0 and m1.
            // Only node, edge and graph owners and string value types can be declared; anything
            // else throws after the id has been set.
            int metadataCount = 0;
            foreach (MetadataItemDescriptor d in metadataDescriptors)
            {
                if (d.WriterTag == null)
                {
                    string descriptorId = "m" + metadataCount;
                    metadataCount++;

                    SetDescriptorId(d, descriptorId);

                    string owner;
                    switch (d.Owner)
                    {
                        case MetadataOwner.Node:
                            owner = "node";
                            break;
                        case MetadataOwner.Edge:
                            owner = "edge";
                            break;
                        case MetadataOwner.Graph:
                            owner = "graph";
                            break;
                        default: throw new Exception("Not implemented");
                    }

                    string type;
                    if (d.ValueType.Equals(typeof(string)))
                    {
                        type = "string";
                    }
                    else
                    {
                        throw new Exception("Not supported");
                    }

                    WriteElement("key", new[] { "for", owner, "id", descriptorId, "attr.name", d.Key, "attr.type", type });
                }
            }
            
            // Opens the graph element, which stays open across every DoWrite until DoClose; the
            // graph's own metadata goes first inside it.
            WriteStartElement("graph", new[] { "edgedefault", "directed" });

            WriteMetadata(header.Metadata);
        }

        protected override void DoWrite(Edge edge)
        {
            // The edge id comes from the running counter, while source and target reuse the node
            // naming, so an edge from node 3 to node 7 refers to n3 and n7.
            WriteStartElement("edge", new[] { "id", EdgeId(_edgeId++), "source", NodeId(edge.SourceId), "target", NodeId(edge.TargetId) });

            WriteMetadata(edge.Metadata);

            WriteStartElement("data", new[] { "key", "d2" });
            WriteStartElement("y:PolyLineEdge");
            // Bend points go into a y:Path only when there is at least one; the source and target
            // offsets are all zero.
            if (edge.Connectors != null && edge.Connectors.Length > 0)
            {
                WriteStartElement("y:Path", new[] { "sx", "0.0", "sy", "0.0", "tx", "0.0", "ty", "0.0" });
                for (int p = 0; p < edge.Connectors.Length; p++)
                {
                    WriteElement("y:Point", new[]
                    { "x", edge.Connectors[p].X.ToString(),
                      "y", edge.Connectors[p].Y.ToString()
                    });
                }
                WriteEndElement();
            }
            if (string.IsNullOrEmpty(edge.Text) == false)
            {
                double ratio;
                // The label position maps to a ratio along the edge: source end 0, center 0.5,
                // target end 1. Any other position throws before any part of the label is written.
                switch (edge.TextPosition)
                {
                    case LabelPosition.SourceEnd: ratio = 0; break;
                    case LabelPosition.TargetEnd: ratio = 1; break;
                    case LabelPosition.Center: ratio = 0.5; break;
                    default: throw new Exception("Not implemented");
                }
                WriteStartElement("y:EdgeLabel", new[]
                { "alignment", "center",
                  "backgroundColor", yWorks.Constants.Encode(edge.BackgroundColor),
                  "hasBackgroundColor", yWorks.Constants.Encode(edge.BackgroundColor != System.Drawing.Color.Empty),
                  "fontFamily", edge.Font.Name,
                  "fontSize", yWorks.Constants.EncodeFontSize(edge.Font).ToString(System.Globalization.NumberFormatInfo.InvariantInfo),
                  "fontStyle", "plain",
                  "hasLineColor", "false",
                  "modelName", "center_slider",
                  "preferredPlacement", "anywhere",
                  "ratio", ratio.ToString(System.Globalization.NumberFormatInfo.InvariantInfo),
                  "textColor", yWorks.Constants.Encode( edge.TextColor),
                  "bottomInset", "0",
                  "topInset", "0",
                  "leftInset", "0",
                  "rightInset", "0",
                  "visible", yWorks.Constants.Encode(edge.TextVisible)
                });
                _writer.WriteString( Encode( edge.Text));
                WriteEndElement();
            }
            // Widths of 0 or less write no y:LineStyle, and widths above 5 throw, so only widths 1
            // to 5 reach the output.
            if (edge.Width > 0)
            {
                if (edge.Width > 5)
                {
                    throw new ArgumentOutOfRangeException();
                }
                WriteElement("y:LineStyle", new[]
                {
                    "color", yWorks.Constants.Encode(edge.Color),
                    "type", yWorks.Constants.Encode(edge.Style),
                    "width", edge.Width.ToString()
                });
            }
            WriteElement("y:Arrows", new[]
            { "source", "none",
              "target", yWorks.Constants.Encode(edge.TargetArrow)
            });
            if (edge.SmoothBends)
            {
                WriteElement("y:BendStyle", new[] { "smoothed", "true" });
            }
            // Closes y:PolyLineEdge, the d2 data element and the edge element, in that order.
            WriteEndElement();
            WriteEndElement();
            WriteEndElement();
        }

        protected override void DoWrite(Node node)
        {
            // Node ids reuse the model's Id, so edges written before or after refer to the same
            // n-prefixed name.
            WriteStartElement("node", new[] { "id", NodeId(node.Id) });

            WriteMetadata(node.Metadata);

            WriteStartElement("data", new[] { "key", "d0" });
            WriteStartElement("y:ShapeNode");
            Size s;
            // A label sizes the node: the measured text is padded by 2 px on each side, so 100 x
            // 20 becomes 104 x 24.
            if (string.IsNullOrEmpty(node.Text) == false)
            {
                s = Canvas.MeasureString(node.Text, node.Font).ToSize();
                s.Width += 2 * HorizontalSpace;
                s.Height += 2 * VerticalSpace;

                var textIsHTML = !string.IsNullOrEmpty(node.EncodedText);

                // HTML text adds VerticalSpace per line, counting one line plus one per newline in
                // Text; with two newlines that is 3 x 2 = 6 px, so a height of 24 becomes 30.
                if (textIsHTML)
                {
                    int lineCount = 1;
                    int index = 0;
                    while ((index = node.Text.IndexOf('\n', index)) >= 0)
                    {
                        lineCount++;
                        index++;
                    }
                    s.Height += lineCount * VerticalSpace;
                }

                // The geometry is centred on Anchor using integer halves: a node 104 px wide at X
                // 50 starts at x = 50 - 52 = -2.
                WriteElement("y:Geometry", new[]
                {
                    "x", (node.Anchor.X - (s.Width/2)).ToString(),
                    "y", (node.Anchor.Y - (s.Height/2)).ToString(),
                    "width", s.Width.ToString(),
                    "height", s.Height.ToString()
                });

                // autoSizePolicy follows the node width for HTML text and the content otherwise.
                WriteStartElement("y:NodeLabel", new[]
                {
                    "alignment", "center",
                    "autoSizePolicy", textIsHTML?"node_width":"content",
                    "fontFamily", node.Font.Name,
                    "fontSize", yWorks.Constants.EncodeFontSize(node.Font).ToString(System.Globalization.NumberFormatInfo.InvariantInfo),
                    "fontStyle", "plain",
                    "hasBackgroundColor", "false",
                    "hasLineColor", "false",
                    "modelName", "internal",
                    "modelPosition", "c",
                    "textColor", yWorks.Constants.Encode(node.TextColor)
                });
                // This condition is the same as textIsHTML, so the plain Text branch runs only
                // when EncodedText is empty; WriteString escapes the markup in either case.
                if (!string.IsNullOrEmpty(node.EncodedText))
                {
                    string nodeText = node.EncodedText;
                    if (textIsHTML)
                    {
                        // The division is integer division. For
                        // example, a width of 250 gives a margin of 2 + 2 = 4 px. Only literal
                        // "<html>" and "</html>" tags are rewritten.
                        int divMarginWidth = HorizontalSpace + s.Width / 100;
                        nodeText = nodeText.Replace("<html>", string.Format("<html><div style=\"margin-left:{0}px\">", divMarginWidth)).Replace("</html>", "</div></html>");
                    }
                    _writer.WriteString(nodeText);
                }
                else
                {
                    _writer.WriteString(Encode(node.Text));
                }
                WriteEndElement();
            }
            else
            {
                // Without text, the node is a fixed 10 x 10 shape centred on Anchor, with no
                // label.
                s = new Size(10, 10);
                WriteElement("y:Geometry", new[]
                {
                    "x", (node.Anchor.X - (s.Width/2)).ToString(),
                    "y", (node.Anchor.Y - (s.Height/2)).ToString(),
                    "width", s.Width.ToString(),
                    "height", s.Height.ToString()
                });
            }
            WriteElement("y:Shape", new[]
            { "type", yWorks.Constants.Encode(node.Shape)
            });
            // An empty background writes hasColor false instead of a color; the border follows the
            // same rule.
            if (node.BackgroundColor.IsEmpty)
            {
                WriteElement("y:Fill", new[] {
                "hasColor", "false"
                });
            }
            else
            {
                WriteElement("y:Fill", new[] {
                "color", yWorks.Constants.Encode(node.BackgroundColor)
                });
            }
            if (node.BorderColor.IsEmpty)
            {
                WriteElement("y:BorderStyle", new[]
                {
                    "hasColor", "false"
                });
            }
            else
            {
                WriteElement("y:BorderStyle", new[]
                {
                    "color", yWorks.Constants.Encode(node.BorderColor),
                    "type", yWorks.Constants.Encode(node.BorderStyle)
                });
            }
            // A drop shadow needs both a positive size and a colour, and the size serves as both
            // offsets. Nodes start with an empty shadow colour, so none is written by default.
            if (node.ShadowSize > 0 && !node.ShadowColor.IsEmpty)
            {
                WriteElement("y:DropShadow", new[]
                {
                    "color", yWorks.Constants.Encode(node.ShadowColor),
                    "offsetX", node.ShadowSize.ToString(),
                    "offsetY", node.ShadowSize.ToString()
                });
            }
            // Closes y:ShapeNode, the d0 data element and the node element.
            WriteEndElement();
            WriteEndElement();
            WriteEndElement();
        }

        protected override void DoClose()
        {
            if (_writer != null)
            {
                // When the writer is open, the graph and graphml elements left open by DoOpen and
                // the constructor are ended before the writer, and with it the stream, is closed.
                // Setting _writer to null makes a second DoClose skip this block.
                if (openState == OpenState.Opened)
                {
                    WriteEndElement();
                    WriteEndElement();
                }
                _writer.Close();
                _writer = null;
            }
            base.DoClose();
        }
    }
}
