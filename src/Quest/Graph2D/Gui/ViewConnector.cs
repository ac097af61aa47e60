using System;
using System.Collections.Generic;
using System.Collections;
using Quest.Graph2D;
using SvgNet.SvgGdi;
using System.Linq;
using PointF = System.Drawing.PointF;

namespace Quest.Graph2D.Gui
{
	/// <summary>
	/// Contains changed notification.
	/// </summary>
	/// <seealso cref="ViewConnectorOwnership"/>
	public class ViewConnectorChangedEventArgs : EventArgs
	{
		/// <summary>
		/// Source of <see cref="ViewConnector.Changed"/> notification.
		/// </summary>
		public ViewConnectorOwnership Source;

		/// <summary>
		/// Changed nodes.
		/// </summary>
		public IEnumerable<Node> Nodes;

		/// <summary>
		/// Changed edges.
		/// </summary>
		public IEnumerable<Edge> Edges;

		/// <summary>
		/// Changed mode.
		/// </summary>
		public ResponseMode? Mode;

		/// <summary>
		/// Additional changes.
		/// </summary>
		public IEnumerable<Action> PositionUpdater;

		/// <summary>
		/// Changed selection mode.
		/// </summary>
		public ResponseMode? SelectionMode;

		/// <summary>
		/// Checks whether or not a viewConnectorComponent has been changed.
		/// </summary>
		/// <param name="component">
		/// A component to check as to whether it has been changed.
		/// </param>
		/// <returns></returns>
		public bool Changed(ViewConnectorOwnership component)
		{
			return (Source & component) != 0;
		}
	}

	/// <summary>
	/// Maintains view related state. Attributes of a Graph2D graph visualization
	/// with eligible components for connecting a view model with 
	/// other view models.
	/// </summary>
	/// <example>
	/// A ViewConnector forms a hierarchy with other view connectors.
	/// <programlisting>
	/// Connector<replaceable>n</replaceable> = new ViewConnector(Connector<replaceable>n-1</replaceable>[, <replaceable>RequiredOwnership</replaceable>[, <replaceable>RequiredNotOwnership</replaceable>]]);
	/// </programlisting>
	/// <para>
	/// New(1) connector has no parent connector.
	/// </para>
	/// <para>
	/// Connectors are added to hierarchy where ViewConnector is a parameter for the constructor.
	/// </para>
	/// </example>
	/// <seealso cref="Gui.ViewConnectorOwnership"/>
	public class ViewConnector: IDisposable
	{
		/// <summary>
		/// Indicates whether this connector has components it owns.
		/// </summary>
		private ViewConnectorOwnership _ownership;

		/// <summary>
		/// Graph being visualized.
		/// </summary>
		private Graph _graph;

		/// <summary>
		/// Selected nodes.
		/// </summary>
		private INodeList _selectedNodes;

        private int _referenceCounter;

		/// <summary>
		/// Center of view.
		/// </summary>
		private System.Drawing.Point _graphCenter;

        public void AddRef()
        {
            _referenceCounter++;
        }
        public void Release()
        {
            _referenceCounter--;
            // The connector disposes itself once the last reference is released; a count that
            // never went above zero also disposes on the first Release.
            if (_referenceCounter <= 0)
            {
                this.Dispose();
            }
        }

		public void Invalidate(ResponseMode selectionMode)
		{
			Invalidate(Ownership, ViewConnectorOwnership.Selection, null, null, null, null, selectionMode);
		}

		public void Invalidate(IEnumerable<Node> nodes)
		{
			Invalidate(Ownership, ViewConnectorOwnership.Nodes, nodes, null, null, null, null);
		}

		public void Invalidate(IEnumerable<Edge> edges)
		{
			Invalidate(Ownership, ViewConnectorOwnership.Edges, null, edges, null, null, null);
		}

		public void Invalidate(ViewConnectorOwnership source)
		{
			Invalidate(Ownership, source, null, null, null, null, null);
		}

		public void Invalidate(ResponseMode mode, Action positionUpdater)
		{
			if (positionUpdater == null) Invalidate(Ownership, ViewConnectorOwnership.Mode, null, null, mode, null, null);
			else Invalidate(Ownership, ViewConnectorOwnership.Mode, null, null, mode, new[] { positionUpdater }, null);
		}

		/// <summary>
		/// Notifies about changes in a connector.
		/// </summary>
		/// <param name="ownershipFilter">
		/// Components that listener owns. Changed on changed component.
		/// </param>
		/// <param name="source">
		/// Changed component.
		/// </param>
		/// <param name="changedNodes"></param>
		/// <param name="changedEdges"></param>
		/// <param name="changedMode"></param>
		/// <param name="positionUpdater"></param>
		/// <param name="selectionMode"></param>
		private void Invalidate(ViewConnectorOwnership ownershipFilter,
			ViewConnectorOwnership source, IEnumerable<Node> changedNodes,
			IEnumerable<Edge> changedEdges,
			ResponseMode? changedMode, IEnumerable<Action> positionUpdater, ResponseMode? selectionMode)
		{
			ViewConnectorOwnership upperSource = ViewConnectorOwnership.None;
			IList<Node>  upperChangedNodes = null;
			IList<Edge> upperChangedEdges = null;
			IList<Action> upperPositionUpdater = null;
			ResponseMode? upperMode = null;
			ResponseMode? upperSelectionMode = null;

			// Components this connector does not own are passed down to the lower connector; owned
			// ones are gathered here for its own Changed event.
			upperSource = source & ~ownershipFilter;
			_changedSource |= source & ownershipFilter;
			if (changedNodes != null)
			{
				if (Owns(ownershipFilter, ViewConnectorOwnership.Nodes))
				{
					if (_changedNodes == null)
					{
						_changedNodes = changedNodes.ToList();
					}
					else
					{
						foreach (Node node in changedNodes)
						{
							_changedNodes.Add(node);
						}
					}
				}
				else
				{
					upperChangedNodes = changedNodes.ToList();
				}
			}
			if (changedEdges != null)
			{
				if (Owns(ownershipFilter, ViewConnectorOwnership.Edges))
				{
					if (_changedEdges == null)
					{
						_changedEdges = changedEdges.ToList();
					}
					else
					{
						foreach (Edge edge in changedEdges)
						{
							_changedEdges.Add(edge);
						}
					}
				}
				else
				{
					upperChangedEdges = changedEdges.ToList();
				}
			}
			if (changedMode != null)
			{
				if (Owns(ownershipFilter, ViewConnectorOwnership.Mode))
				{
					_changedMode = changedMode.Value;
					if (positionUpdater != null)
					{
						if (_changedPositionUpdater == null)
						{
							_changedPositionUpdater = positionUpdater.ToList();
						}
						else
						{
							foreach (System.Action action in positionUpdater)
							{
								_changedPositionUpdater.Add(action);
							}
						}
					}
				}
				else
				{
					upperMode = changedMode;
					if (positionUpdater != null) upperPositionUpdater = positionUpdater.ToList();
				}
			}
			if (selectionMode != null)
			{
				if (Owns(ownershipFilter, ViewConnectorOwnership.Selection))
				{
					_changedSelectionMode = selectionMode;
				}
				else
				{
					upperSelectionMode = selectionMode;
				}
			}
			
			// While BeginUpdate calls are outstanding, changes only accumulate; EndUpdate fires
			// them together when the counter returns to zero.
			if (_updateCounter == 0)
			{
				FireChanged();
			}
			
			// Unowned changes are forwarded even during an update, so the lower connector may
			// notify before this one does; with no lower connector nobody owns them and they
			// are dropped.
			if (upperSource != ViewConnectorOwnership.None && Connector != null)
			{
				// The lower connector's own ownership is the filter, so each level keeps what it
				// owns and forwards the rest further down.
				Connector.Invalidate(Connector.Ownership,
					upperSource, upperChangedNodes, upperChangedEdges, upperMode, upperPositionUpdater, upperSelectionMode);
			}
		}

		public EventHandler<ViewConnectorChangedEventArgs> Changed;

		/// <summary>
		/// Indicates whether there are changes that are periodically informed.
		/// </summary>
		private ViewConnectorOwnership _changedSource = ViewConnectorOwnership.None;
		private IList<Node> _changedNodes;
		private IList<Edge> _changedEdges;
		private IList<System.Action> _changedPositionUpdater;
		private ResponseMode? _changedMode;
		private ResponseMode? _changedSelectionMode;

		/// <summary>
		/// Activates <see cref="ViewConnector.Changed"/> notification.
		/// </summary>
		private void FireChanged()
		{
			ViewConnectorChangedEventArgs fireArgs = null;
			if (Changed != null && _changedSource != ViewConnectorOwnership.None)
			{
				fireArgs = new ViewConnectorChangedEventArgs();
				fireArgs.Source = _changedSource;
				fireArgs.Nodes = _changedNodes;
				fireArgs.Edges = _changedEdges;
				fireArgs.Mode = _changedMode;
				fireArgs.SelectionMode = _changedSelectionMode;
				fireArgs.PositionUpdater = _changedPositionUpdater;
				// Nodes or Edges bits without a list are cleared, so a listener seeing those bits
				// can rely on a non-null collection.
				if (fireArgs.Nodes == null) fireArgs.Source &= ~ViewConnectorOwnership.Nodes;
				if (fireArgs.Edges == null) fireArgs.Source &= ~ViewConnectorOwnership.Edges;
			}
			// Pending state is reset before the handlers run, so an Invalidate made from a handler
			// starts a new batch instead of being lost.
			_changedSource = ViewConnectorOwnership.None;
			_changedNodes = null;
			_changedEdges = null;
			_changedMode = null;
			_changedSelectionMode = null;
			_changedPositionUpdater = null;
			if (fireArgs != null)
			{
				Changed(this, fireArgs);
			}
		}

		/// <summary>
		/// Tells whether or not notfications of state change are postponed
		/// until all changes are recorded.
		/// </summary>
		private int _updateCounter;

		/// <summary>
		/// Prevents notification of state change until all changes are recorded.
		/// </summary>
		public void BeginUpdate()
		{
			_updateCounter++;
		}
		/// <summary>
		/// Writes notification state and notifies changed listeners.
		/// </summary>
		public void EndUpdate()
		{
			_updateCounter--;
			if (_updateCounter == 0)
			{
				FireChanged();
			}
		}

		/// <summary>
		/// Lower <see cref="ViewConnector"/> change.
		/// </summary>
		private ViewConnector _connector;

		private const float MinZoom = 0.02f;
		private float _zoom = 1F;
		/// <summary>
		/// Initializes a new instance of the <see cref="ViewConnector"/> class.
		/// </summary>
		/// <param name="connector">
		/// Required super type of view connector.
		/// </param>
		/// <param name="ownership">
		/// Specifies components that this view change owns.
		/// </param>
		/// <param name="excludedOwnership"></param>
		public ViewConnector(ViewConnector connector, ViewConnectorOwnership ownership = ViewConnectorOwnership.All, ViewConnectorOwnership excludedOwnership = ViewConnectorOwnership.None)
		{
			Ownership = ownership & ~excludedOwnership;
			Connector = connector;
			Initialize();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ViewConnector"/> class without a lower connector.
		/// </summary>
		/// <seealso cref="Gui.ViewConnectorOwnership"/>
		/// <param name="ownership">
		/// Specifies components that this view change owns.
		/// </param>
		/// <param name="excludedOwnership"></param>
		public ViewConnector(ViewConnectorOwnership ownership = ViewConnectorOwnership.All, ViewConnectorOwnership excludedOwnership = ViewConnectorOwnership.None)
		{
			Ownership = ownership & ~excludedOwnership;
			Initialize();
		}

        private void Initialize()
        {
            _referenceCounter = 0;
        }

		/// <summary>
		/// Owns nothing and has no lower connector, so reads return defaults and setting Graph,
		/// GraphCenter or Zoom throws.
		/// </summary>
		public static ViewConnector Empty = new ViewConnector(ViewConnectorOwnership.None, ViewConnectorOwnership.None);

		#region ViewConnector Interface
		public ViewConnector Connector
		{
			get
			{
				return _connector;
			}
			set
			{
				// Switching lower connectors moves both the Changed subscription and the reference
				// count, so the old one can dispose itself when no longer used.
				if (_connector != value)
				{
					if (_connector != null)
					{
						_connector.Changed -=
							this.ConnectorChanged;
						_connector.Release();
					}
					_connector = value;
					if (_connector != null)
					{
						_connector.Changed +=
							this.ConnectorChanged;
						_connector.AddRef();
					}
				}
			}
		}

		private void ConnectorChanged(object sender,
			ViewConnectorChangedEventArgs e)
		{
			// Changes that arrive from the lower connector are all treated as owned here, so they
			// are never forwarded back down.
			Invalidate(ViewConnectorOwnership.All, e.Source,
				e.Nodes, e.Edges, e.Mode, e.PositionUpdater, e.SelectionMode);
		}

		public ViewConnectorOwnership Ownership
		{
			get
			{
				return _ownership;
			}
			set
			{
				_ownership = value;
			}
		}

		public Graph Graph
		{
			get
			{
				// Unowned values are read from the lower connector chain; setting an unowned value
				// with no lower connector throws InvalidOperationException.
				if (Owns(ViewConnectorOwnership.Graph))
				{
					return _graph;
				}
				else if (_connector != null)
				{
					return _connector.Graph;
				}
				else
				{
					return null;
				}
			}
			set
			{
				if (Owns(ViewConnectorOwnership.Graph))
				{
					bool changed = _graph != value;
					_graph = value;
					if (changed)
					{
						Invalidate(ViewConnectorOwnership.Graph);
					}
				}
				else
				{
					if (_connector != null)
					{
						_connector.Graph = value;
					}
					else
					{
						throw new InvalidOperationException();
					}
				}
			}
		}
		public INodeList SelectedNodes
		{
			get
			{
				return _selectedNodes;
			}
			set
			{
				_selectedNodes = value;
			}
		}

		public System.Drawing.Point GraphCenter
		{
			get
			{
				if (Owns(ViewConnectorOwnership.GraphCenter))
				{
					return _graphCenter;
				}
				else if (_connector != null)
				{
					return _connector.GraphCenter;
				}
				else
				{
					return System.Drawing.Point.Empty;
				}
			}
			set
			{
				if (Owns(ViewConnectorOwnership.GraphCenter))
				{
					bool changed = _graphCenter != value;
					_graphCenter = value;
					if (changed)
					{
						Invalidate(ViewConnectorOwnership.GraphCenter);
					}
				}
				else
				{
					if (_connector != null)
					{
						_connector.GraphCenter =
							value;
					}
					else
					{
						throw new InvalidOperationException();
					}
				}
			}
		}

		/// <summary>
		/// Zoom = 1/scale
		/// </summary>
		public float Zoom
		{
			get
			{
				if (Owns(ViewConnectorOwnership.Zoom))
				{
					return _zoom;
				}
				else if (_connector != null)
				{
					return _connector.Zoom;
				}
				else
				{
					return 1F;
				}
			}
			set
			{
				// Zoom is clamped to at least 0.02 before it is stored or forwarded, so zero and
				// negative values never reach a view.
				if (value < MinZoom) value = MinZoom;
				if (Owns(ViewConnectorOwnership.Zoom))
				{
					bool changed = _zoom != value;
					_zoom = value;
					if (changed)
					{
						Invalidate(ViewConnectorOwnership.Zoom);
					}
				}
				else
				{
					if (_connector != null)
					{
						_connector.Zoom = value;
					}
					else
					{
						throw new InvalidOperationException();
					}
				}
			}
		}
		#endregion
	
		protected bool Owns(ViewConnectorOwnership component)
		{
			// Every bit of the component must be owned; a partial overlap counts as not owned.
			return (_ownership & component) == component;
		}

		protected bool Owns(ViewConnectorOwnership ownership, ViewConnectorOwnership component)
		{
			return (ownership & component) == component;
		}

		#region IDisposable Members
		public void Dispose()
		{
			// Dropping ownership first makes later reads fall through, and clearing Connector
			// releases the reference held on the lower connector.
			Ownership = ViewConnectorOwnership.None;
			Connector = null;
		}
		#endregion
	}
}
