/*
 * Defines the in-memory graph model: nodes and edges that carry drawing attributes, plus a
 * metadata system shared per graph. A Graph owns one MetadataDescriptors registry that maps an
 * owner kind and key to a descriptor with a value type. Each element's MetadataItems holds values
 * bound to those descriptors and creates descriptors on first use. Class, Description and Url are
 * ordinary metadata under reserved keys. Elements built for the same Graph therefore share its
 * registry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Structure.Graph2D.IO
{
    public abstract class GraphElementBase
    {
        public MetadataItems Metadata;

        /// <summary>
        /// Class, Description and Url read and write metadata under the SpecialMetadataKey keys;
        /// reading an absent value gives null, and assigning null removes the item.
        /// </summary>
        public string Class
        {
            get
            {
                return Metadata.Get<string>(SpecialMetadataKey.Class); 
            }
            set
            {
                Metadata.Add(SpecialMetadataKey.Class, value); 
            }
        }

        public string Description
        {
            get
            {
                return Metadata.Get<string>(SpecialMetadataKey.Description);
            }
            set
            {
                Metadata.Add(SpecialMetadataKey.Description, value);
            }
        }

        public string Url
        {
            get
            {
                return Metadata.Get<string>(SpecialMetadataKey.Url);
            }
            set
            {
                Metadata.Add(SpecialMetadataKey.Url, value);
            }
        }
    }

    public class Edge : GraphElementBase
    {
        public int SourceId;
        public int TargetId;
        public bool   SmoothBends;
        public int    Width = 1;
        public EdgeStyle Style;
        public Color Color;
        public ArrowStyle TargetArrow;
        public bool   TextVisible = true;
        public string Text;
        public Color BackgroundColor;
        public Color TextColor;
        public Font Font;
        public LabelPosition TextPosition;
        public Point[] Connectors;
        /// <summary>
        /// Binds the edge's metadata to the graph's registry with owner Edge; the label defaults to
        /// the target end and has no background colour.
        /// </summary>
        public Edge(Graph graph)
        {
            Color = Color.Black;
            TargetArrow = ArrowStyle.Normal;
            BackgroundColor = Color.Empty;
            TextColor = Color.Black;
            TextPosition = LabelPosition.TargetEnd;
            Metadata = new MetadataItems(graph.MetadataDescriptors, MetadataOwner.Edge);
        }

        /// <summary>
        /// The copy belongs to the same graph and gets its own connector array, but its metadata
        /// list holds the same item objects as this edge.
        /// </summary>
        public Edge Clone()
        {
            var result = new Edge(Metadata.MetadataDescriptors.Graph)
            {
                SourceId = SourceId,
                TargetId = TargetId,
                SmoothBends = SmoothBends,
                Style = Style,
                Width = Width,
                Color = Color,
                TargetArrow = TargetArrow,
                Text = Text,
                BackgroundColor = BackgroundColor,
                TextColor = TextColor,
                Font = Font,
                TextVisible = TextVisible,
                TextPosition = TextPosition
            };
            result.AddConnectors(Connectors);
            result.Metadata = Metadata.Clone();
            return result;
        }
        public void AddConnectors(Point[] connectors)
        {
            if (connectors != null)
            {
                foreach (Point point in connectors)
                {
                    AddConnector(point);
                }
            }
        }
        /// <summary>
        /// Grows the array by one element per call, copying the existing points each time; a null
        /// array starts with a single slot.
        /// </summary>
        public void AddConnector(Point connector)
        {
            if (Connectors == null) 
            {
                Connectors = new Point[1];
            }
            else 
            {
                Array.Resize(ref Connectors, Connectors.Length + 1);
            }
            Connectors[Connectors.Length - 1] = connector;
        }
    }

    public class Graph
    {
        public MetadataDescriptors MetadataDescriptors;

        public Graph()
        {
            MetadataDescriptors = new MetadataDescriptors(this);
        }
    }

    public class GraphHeader
    {
        public MetadataItems Metadata;

        public GraphHeader(Graph graph)
        {
            Metadata = new MetadataItems(graph.MetadataDescriptors, MetadataOwner.Graph);
        }
    }

    public class SpecialMetadataKey
    {
        public const string Url = "/Url";
        public const string Description = "/Description";
        public const string Class = "/Class";
    }

    public class MetadataItemDescriptor
    {
        public MetadataOwner Owner;
        public string Key;
        public Type ValueType;
        public object WriterTag;

        /// <summary>
        /// Descriptors match on owner and a case-insensitive key, so /url and /Url of a node are
        /// equal; the value type is not compared.
        /// </summary>
        public bool Equals(MetadataItemDescriptor other)
        {
            return Owner == other.Owner && string.Compare(Key, other.Key, StringComparison.CurrentCultureIgnoreCase) == 0;
        }
    }

    public class MetadataDescriptors : IEnumerable<MetadataItemDescriptor>
    {
        private Dictionary<string, MetadataItemDescriptor> _hash;
        private Graph _graph;

        public Graph Graph
        {
            get { return _graph; }
        }

        public MetadataDescriptors(Graph graph)
        {
            _graph = graph;
            // Keys are looked up ignoring case, in line with how descriptors compare.
            _hash = new Dictionary<string, MetadataItemDescriptor>(StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// The lookup key joins the owner's enum name and the key, e.g. Node and /Url give
        /// Node./Url, so the same key under different owners stays separate.
        /// </summary>
        private string GetHashKey(MetadataOwner owner, string key)
        {
            return owner + "." + key;
        }

        /// <summary>
        /// Returns the registered descriptor when one exists, keeping its original value type even
        /// if a different type is passed.
        /// </summary>
        public MetadataItemDescriptor Add(MetadataOwner owner, string key, Type valueType)
        {
            string hashkey = GetHashKey(owner, key);

            MetadataItemDescriptor descriptor;
            if (_hash.TryGetValue(hashkey, out descriptor))
            {
                return descriptor;
            }

            descriptor = new MetadataItemDescriptor();
            descriptor.Owner = owner;
            descriptor.Key = key;
            descriptor.ValueType = valueType;
            _hash.Add(hashkey, descriptor);
            return descriptor;
        }

        public MetadataItemDescriptor Find(MetadataOwner owner, string key)
        {
            MetadataItemDescriptor descriptor;
            if (_hash.TryGetValue(GetHashKey(owner, key), out descriptor))
            {
                return descriptor;
            }

            return null;
        }

        /// <summary>
        /// Enumeration is sorted by key, ignoring case; the owner plays no part in the order.
        /// </summary>
        private IEnumerator<MetadataItemDescriptor> GetSortedEnumerator()
        {
            return _hash.Values.OrderBy(d => d.Key, StringComparer.InvariantCultureIgnoreCase).GetEnumerator();
        }

        public IEnumerator<MetadataItemDescriptor> GetEnumerator()
        {
            return GetSortedEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetSortedEnumerator();
        }
    }

    public class MetadataItem<TValue> : IMetadataItem
    {
        public MetadataItemDescriptor Descriptor { get; internal set; }
        public TValue Value;

        public object AsObject()
        {
            return Value;
        }

        /// <summary>
        /// Items created through MetadataItems.Add always hold a non-null value, since Add refuses
        /// null.
        /// </summary>
        public string AsString()
        {
            return Value.ToString();
        }
    }

    public class MetadataItems : IEnumerable<IMetadataItem>
    {
        private List<IMetadataItem> _items;

        private MetadataDescriptors _metadataDescriptors;
        public MetadataDescriptors MetadataDescriptors
        {
            get { return _metadataDescriptors; }
        }

        MetadataOwner _owner;

        public MetadataItems(MetadataDescriptors metadataDescriptors, MetadataOwner owner)
        {
            _items = new List<IMetadataItem>();
            _metadataDescriptors = metadataDescriptors;
            _owner = owner;
        }

        /// <summary>
        /// Replaces any item with an equal descriptor. A null value only removes and returns null.
        /// Otherwise the runtime type must fit the descriptor's type, so an int under a string
        /// descriptor throws after the old item is already gone.
        /// </summary>
        public IMetadataItem Add<TValue>(MetadataItemDescriptor descriptor, TValue value)
        {
            int index = _items.FindIndex(i => i.Descriptor.Equals(descriptor));
            if (index >= 0)
            {
                _items.RemoveAt(index);
            }
            if (value == null)
            {
                return null;
            }

            if (descriptor.ValueType.IsAssignableFrom(value.GetType()) == false)
            {
                throw new Exception("Not supported");
            }

            MetadataItem<TValue> item = new MetadataItem<TValue>();
            item.Descriptor = descriptor;
            item.Value = value;
            _items.Add(item);
            return item;
        }

        /// <summary>
        /// An unknown key registers a new descriptor in the shared registry with typeof(TValue), so
        /// the first value stored under a key fixes its type for every element of that owner kind
        /// in the graph.
        /// </summary>
        public IMetadataItem Add<TValue>(string key, TValue value)
        {
            MetadataItemDescriptor descriptor = _metadataDescriptors.Find(_owner, key); 
            if (descriptor == null)
            {
                descriptor = _metadataDescriptors.Add(_owner, key, typeof(TValue));
            }
            return Add(descriptor, value);
        }

        /// <summary>
        /// Returns default when the descriptor or the item is missing. TValue must be able to hold
        /// the descriptor's type: Get&lt;object&gt; on a string descriptor works, while
        /// Get&lt;int&gt; throws.
        /// </summary>
        public TValue Get<TValue>(MetadataItemDescriptor descriptor)
        {
            if (descriptor == null)
            {
                return default(TValue);
            }
            IMetadataItem item = _items.Find(i => i.Descriptor.Equals(descriptor));
            if (item == null)
            {
                return default(TValue);
            }
            if (typeof(TValue).IsAssignableFrom(descriptor.ValueType) == false)
            {
                throw new Exception("Not supported");
            }
            return (TValue)item.AsObject();
        }

        public TValue Get<TValue>(string key)
        {
            return Get<TValue>(_metadataDescriptors.Find(_owner, key));
        }

        /// <summary>
        /// The new list is independent, but its items are the same objects, so changing an item's
        /// Value shows in both.
        /// </summary>
        public MetadataItems Clone()
        {
            MetadataItems result = new MetadataItems(_metadataDescriptors, _owner);
            foreach (var item in _items)
            {
                result._items.Add(item);
            }
            return result;
        }

        public IEnumerator<IMetadataItem> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }

    public class Node : GraphElementBase
    {
        /// <summary>
        /// Id 0 marks an unassigned id, which Container replaces with its running count on write.
        /// </summary>
        public int Id;
        public string Text;
        public string EncodedText;
        public Font Font;
        public NodeShape Shape;
        public Color ShadowColor;
        public Color BorderColor;
        public Color BackgroundColor;
        public Color TextColor;
        public EdgeStyle BorderStyle;
        /// <summary>
        /// ShadowSize starts at 1, but because the constructor sets an empty ShadowColor, Writer
        /// emits no shadow until a colour is given.
        /// </summary>
        public int ShadowSize = 1;
        public Point Anchor;
        public Node(Graph graph)
        {
            Anchor = new Point(0, 0);
            ShadowColor = Color.Empty;
            BorderColor = Color.Black;
            BackgroundColor = Color.White;
            TextColor = Color.Black;
            BorderStyle = EdgeStyle.Normal;
            Metadata = new MetadataItems(graph.MetadataDescriptors, MetadataOwner.Node);
        }
    }
}
