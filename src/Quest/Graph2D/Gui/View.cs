/*
 * Implements a WinForms control that displays a Graph held by a ViewConnector and lets the user
 * pan, zoom, select, drag, clone and delete nodes with mouse and keyboard. Zoom, graph center and
 * graph content live in the connector; the control subscribes to its Changed event, and
 * ConnectorChanged recalibrates, updates the scrollbars and redraws as each notification requires.
 * Coordinates pass through three spaces: graph coordinates, picture coordinates (graph scaled by
 * the zoom matrix) and viewport pixels, offset so that GraphCenter sits in the middle of the
 * visible area. Mouse handlers drive a move-mode state machine whose fields (_pickedNode,
 * _originalPickPosition, _movedDistance) feed the overlay descriptors and the rubber-band
 * selection. An optional frame-rate limit defers scrollbar and canvas updates through dirty bits
 * and a timer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.Generic;

namespace Quest.Graph2D.Gui
{
    public class View : UserControl
    {
        /// <summary>
        /// Multiplier per zoom step: 1.2 in and 1/1.2 out, so zoom 1 becomes 1.2 and then 1.44, and
        /// one step out from 1.44 returns to 1.2, up to float rounding.
        /// </summary>
        private const float ZoomFactor = 1.2f;
        /// <summary>
        /// Work deferred by the frame-rate limit. Bits combine, so Scrollbars | Canvas asks the
        /// timer to do both.
        /// </summary>
        [Flags]
        private enum FrameDirtyBit
        {
            None = 0,
            Scrollbars = 1 << 0,
            Canvas = 1 << 1,
        }
        /// <summary>
        /// Set by SetDirtyBit(..., true) when an update was throttled. Each bit is cleared by the
        /// routine that does that work: UpdateScrollbars or DoPaint.
        /// </summary>
        private FrameDirtyBit _frameDirtyBits = FrameDirtyBit.None;


        private bool GetDirtyBit(FrameDirtyBit index)
        {
            // True only when every bit in index is set. For None this is always true.
            return ((_frameDirtyBits & index) == index);
        }


        /// <summary>
        /// Null means no limit; the setter turns 0 into null as well.
        /// </summary>
        private int? _desiredFrameRate = null;
        /// <summary>
        /// Minimum gap between completed frames in 100-nanosecond ticks, derived from the desired
        /// rate. It only matters while a rate is set.
        /// </summary>
        private long _minimalDrawingTicksDelay = 0;
        /// <summary>
        /// Time the last dirty bit was cleared. Null lets the next frame draw immediately.
        /// </summary>
        private DateTime? _lastDrawingTime = null;

        /// <summary>
        /// Matches the timer period to the frame gap, so a deferred frame fires at about the time
        /// CanUpdateFrame would allow it. Does nothing until SetDirtyBit has created the timer.
        /// </summary>
        private void ConfigureFrameUpdateTimerInterval()
        {
            if (_frameUpdateTimer == null) { return; }

            if (UseFrameRateLimit)
            {
                // Example: a 400000-tick gap (25 frames per second) gives a 40 ms interval.
                _frameUpdateTimer.Interval = Convert.ToInt32(TimeSpan.FromTicks(_minimalDrawingTicksDelay).TotalMilliseconds);
            }
            else
            {
                // Without a limit nothing is deferred, so the timer is stopped rather than
                // retimed.
                _frameUpdateTimer.Enabled = false;
            }
        }


        /// <summary>
        /// Setting a bit records deferred work and starts the timer. Clearing a bit marks that work
        /// as done and restarts the throttle window from now.
        /// </summary>
        private void SetDirtyBit(FrameDirtyBit index, bool value)
        {
            if (index == FrameDirtyBit.None) { return; }

            if (value)
            {
                _frameDirtyBits |= index;

                if (_frameUpdateTimer == null)
                {
                    // The timer is created on the first deferral and kept until the handle is
                    // destroyed. It is a WinForms timer, so Tick runs on the UI thread with the
                    // rest of the control.
                    _frameUpdateTimer = new Timer();
                    ConfigureFrameUpdateTimerInterval();
                    _frameUpdateTimer.Tick += FrameUpdateTimerTick;
                }

                _frameUpdateTimer.Enabled = true;
            }
            else
            {
                _frameDirtyBits &= ~index;
                // CanUpdateFrame measures from this moment, so each completed scrollbar update or
                // paint begins a new minimum gap.
                _lastDrawingTime = DateTime.Now;
            }
        }


        /// <summary>
        /// Runs once per deferral: the timer stops itself and replays whichever updates are still
        /// marked dirty.
        /// </summary>
        private void FrameUpdateTimerTick(object sender, EventArgs e)
        {
            // Stopping first means a later SetDirtyBit restarts a full interval instead of the
            // tick repeating.
            _frameUpdateTimer.Enabled = false;
            if (GetDirtyBit(FrameDirtyBit.Scrollbars))
            {
                UpdateScrollbars();
            }

            if (GetDirtyBit(FrameDirtyBit.Canvas))
            {
                // Redraw only requests a repaint. The Canvas bit is cleared later, inside DoPaint,
                // when the paint actually happens.
                Redraw();
            }
        }


        /// <summary>
        /// Back buffer reused by the offscreen paint path. GetOffscreenBitmap grows it, and it is
        /// disposed with the handle.
        /// </summary>
        private Image _offscreenBitmap = null;
        /// <summary>
        /// Chosen in the constructor: false on .NET Framework, where the built-in double-buffering
        /// styles are applied, and true otherwise.
        /// </summary>
        private bool UseOffscreenBitmap = false;
        private Timer _frameUpdateTimer = null;


        private bool UseFrameRateLimit
        {
            get { return _desiredFrameRate.HasValue; }
        }


        /// <summary>
        /// Frames painted during the last second, as estimated by the FrameCounter that DoPaint
        /// feeds.
        /// </summary>
        public int FrameRate
        {
            get { return _frameCounter.CurrentFrameRate; }
        }


        public int? DesiredFrameRate
        {
            get
            {
                return _desiredFrameRate;
            }
            set
            {
                // Only a real change reconfigures the timer; null and 0 both disable the limit.
                if (value != _desiredFrameRate)
                {
                    _desiredFrameRate = (value != null && value != 0) ? value : null;

                    if (_desiredFrameRate.HasValue)
                    {
                        // Ticks per frame: 1 / 25 * 10000000 gives 400000 ticks (40 ms) at 25
                        // frames per second.
                        _minimalDrawingTicksDelay = Convert.ToInt64((1f / _desiredFrameRate) * TimeSpan.TicksPerSecond);
                    }

                    // Forgetting the last drawing time lets the first frame under the new rate
                    // draw at once.
                    _lastDrawingTime = null;
                    ConfigureFrameUpdateTimerInterval();
                }
            }
        }


        /// <summary>
        /// Decides whether a throttled update may run now. With a 40 ms gap and a last frame 25 ms
        /// ago it returns false, and the caller defers the work through dirty bits.
        /// </summary>
        private bool CanUpdateFrame()
        {
            if (UseFrameRateLimit == false) { return true; }
            if (_lastDrawingTime == null) { return true; }
            return (DateTime.Now.Subtract(_lastDrawingTime.Value).Ticks > _minimalDrawingTicksDelay);
        }


        /// <summary>
        /// Estimates the paint rate from a ring buffer of timestamps taken on each DoPaint. Update
        /// records frames and refreshes a cached estimate; CurrentFrameRate reads it.
        /// </summary>
        private class FrameCounter
        {
            private const int MaxNumberOfSamplesPerSecond = 50;
            private const int MinUpdateDelayInSeconds = 2;

            private const int LookBackWindowInSeconds = 1;
            private const int MaxFrameRateScanningTolleranceInMiliseconds = 500;

            /// <summary>
            /// 50 * 2 = 100 slots, enough for two seconds at 50 frames per second.
            /// </summary>
            private const int MaxNumberOfSamples = MaxNumberOfSamplesPerSecond * MinUpdateDelayInSeconds;

            /// <summary>
            /// Stopwatch tick timestamps of recent frames. Once the buffer is full, new frames
            /// overwrite the oldest slots in order.
            /// </summary>
            private long[] Samples = new long[MaxNumberOfSamples];

            /// <summary>
            /// Next slot to write; it wraps from 100 back to 0.
            /// </summary>
            private int CurrentSample = 0;
            /// <summary>
            /// Number of filled slots, capped at the buffer size. Only these slots are scanned.
            /// </summary>
            private int NumberOfSamples = 0;

            /// <summary>
            /// Elapsed ticks when the cached estimate was last refreshed; 0 means never.
            /// </summary>
            private long LastFpsUpdateTimeStampInTicks = 0;

            public int EstimatedAverageFrameRate = 0;

            /// <summary>
            /// Elapsed.Ticks are TimeSpan ticks, so they are 100 ns units comparable with
            /// TimeSpan.TicksPerSecond.
            /// </summary>
            private System.Diagnostics.Stopwatch _timer = null;

            public FrameCounter()
            {
                _timer = new System.Diagnostics.Stopwatch();
                Reset();
            }

            public int CurrentFrameRate
            {
                get
                {
                    // Returns the cached estimate if it was refreshed less than half a second ago.
                    // Otherwise it counts again from the buffer without storing the result.
                    long currentTicks = _timer.Elapsed.Ticks;

                    if (LastFpsUpdateTimeStampInTicks != 0 &&
                        currentTicks - LastFpsUpdateTimeStampInTicks < TimeSpan.TicksPerSecond / 2)
                    {
                        return EstimatedAverageFrameRate;
                    }

                    return GetEstimatedAverageFrameRate(currentTicks);
                }
            }

            /// <summary>
            /// Clears the samples and the cache and restarts the stopwatch. ConnectorChanged calls
            /// it when a new graph arrives, so that graph's rate starts fresh.
            /// </summary>
            public void Reset()
            {
                CurrentSample = 0;
                NumberOfSamples = 0;

                LastFpsUpdateTimeStampInTicks = 0;
                EstimatedAverageFrameRate = 0;

                _timer.Restart();
            }

            /// <summary>
            /// Counts stored frames whose timestamp falls within the second before ticks; 30 paints
            /// in that second give 30. Dividing by the one-second window keeps the result per
            /// second.
            /// </summary>
            private int GetEstimatedAverageFrameRate(long ticks)
            {
                int estimatedAverageFrameRate = 0;

                long estimatedFrameRateUpdateTimestamp = ticks - TimeSpan.TicksPerSecond;

                // Scans every filled slot, because after wrapping the newest samples may sit
                // anywhere in the array.
                for (int i = NumberOfSamples - 1; i >= 0; i--)
                {
                    if (Samples[i] >= estimatedFrameRateUpdateTimestamp)
                    {
                        estimatedAverageFrameRate++;
                    }
                }

                if (estimatedAverageFrameRate > 0)
                {
                    return Convert.ToInt32(estimatedAverageFrameRate / (float)LookBackWindowInSeconds);
                }
                else
                {
                    return 0;
                }
            }

            /// <summary>
            /// Stores the current frame time, then refreshes the cached estimate on the first
            /// frame, when the buffer wraps, or at least two seconds after the previous refresh.
            /// </summary>
            public void Update()
            {
                long currentTicks = _timer.Elapsed.Ticks;

                {
                    // CurrentSample is at most 99 here, because it is reset to 0 below whenever it
                    // reaches 100.
                    Samples[CurrentSample++] = currentTicks;

                    if (NumberOfSamples < MaxNumberOfSamples)
                    {
                        NumberOfSamples++;
                    }

                    // The wrap test is part of this condition, so the reset to slot 0 below always
                    // happens when the end is reached.
                    if (CurrentSample == MaxNumberOfSamples ||
                        (LastFpsUpdateTimeStampInTicks == 0 || currentTicks - LastFpsUpdateTimeStampInTicks >= TimeSpan.TicksPerSecond * MinUpdateDelayInSeconds))
                    {
                        EstimatedAverageFrameRate = GetEstimatedAverageFrameRate(currentTicks);

                        LastFpsUpdateTimeStampInTicks = currentTicks;

                        // Return to the front of the array when reaching the end of it
                        if (CurrentSample == MaxNumberOfSamples)
                        {
                            CurrentSample = 0;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Selection list that keeps Node.Selected in sync. Adding marks a node selected and brings
        /// it to the front of the graph's node list, removing clears the flag, and any change
        /// notifies the owner view interactively.
        /// </summary>
        private class SelectedNodesCollection : NodeCollectionBase
        {
            private View pOwner;

            public SelectedNodesCollection(View anOwner)
            {
                pOwner = anOwner;
            }

            protected override void Changed()
            {
                base.Changed();
                pOwner.SelectionChanged(ResponseMode.Interactive);
            }

            protected override void Link(Node value, int index)
            {
                base.Link(value, index);
                value.Selected = true;
                pOwner.Graph.Nodes.BringToFront(value, true);
            }

            protected override void Unlink(Node value)
            {
                base.Unlink(value);
                value.Selected = false;
            }

            public override void Add(Node value)
            {
                // Null and duplicates are ignored. So SelectedNode = null just clears the
                // selection, and the same node is never linked twice.
                if (value == null) { return; }

                int index = IndexOf(value);
                if (index < 0)
                {
                    base.Add(value);
                }
            }
        }


        /// <summary>
        /// Created in InitializeComponent, fed by DoPaint and read by FrameRate.
        /// </summary>
        private FrameCounter _frameCounter = null;


        public View()
        {
            // Picks the painting strategy: WinForms double buffering with user painting on .NET
            // Framework, and painting into the reusable offscreen bitmap elsewhere.
            if (EnvironmentHelper.EnvironmentSupports(EnvironmentFeature.MicrosoftNetFramework))
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                UseOffscreenBitmap = false;
            }
            else
            {
                UseOffscreenBitmap = true;
            }

            // Any resize repaints the whole client area, since the content is laid out around the
            // viewport center.
            ResizeRedraw = true;
            // The selection collection keeps a back-reference to this view for its change
            // notifications.
            _selectedNodes = new SelectedNodesCollection(this);
            InitializeComponent();
        }


        /// <summary>
        /// Builds two disabled scrollbars docked right and bottom. They stay visible and are
        /// enabled by UpdateScrollbar only when the graph spans a real range on that axis. TabStop
        /// is off, so keyboard focus stays on the view.
        /// </summary>
        private void InitializeComponent()
        {
            verticalScrollbar = new VScrollBar();
            verticalScrollbar.Dock = DockStyle.Right;
            verticalScrollbar.TabStop = false;
            verticalScrollbar.Enabled = false;
            verticalScrollbar.Visible = true;
            verticalScrollbar.ValueChanged += Scrollbar_ValueChanged;
            Controls.Add(verticalScrollbar);

            horizontalScrollbar = new HScrollBar();
            horizontalScrollbar.Dock = DockStyle.Bottom;
            horizontalScrollbar.TabStop = false;
            horizontalScrollbar.Enabled = false;
            horizontalScrollbar.Visible = true;
            horizontalScrollbar.ValueChanged += Scrollbar_ValueChanged;
            Controls.Add(horizontalScrollbar);

            _frameCounter = new FrameCounter();
        }


        protected override void OnHandleDestroyed(EventArgs e)
        {
            base.OnHandleDestroyed(e);

            // Detaching the connector unsubscribes from Changed and releases the reference taken
            // in the setter. The frame timer and back buffer are disposed along with the handle.
            Connector = null;

            if (_frameUpdateTimer != null)
            {
                _frameUpdateTimer.Dispose();
                _frameUpdateTimer = null;
            }

            if (_offscreenBitmap != null)
            {
                _offscreenBitmap.Dispose();
                _offscreenBitmap = null;
            }
        }


        private ViewConnector _connector = null;

        public ViewConnector Connector
        {
            // Reading never returns null: without a connector it yields ViewConnector.Empty.
            // Setting swaps subscriptions, calling Release on the old connector and AddRef on the
            // new one, so each assigned connector is paired with one release.
            get { return _connector == null ? ViewConnector.Empty : _connector; }
            set
            {
                // Reassigning the same instance is ignored, so its reference count is not raised
                // twice.
                if (Object.ReferenceEquals(_connector, value) == false)
                {
                    if (_connector != null)
                    {
                        _connector.Changed -= ConnectorChanged;
                        _connector.Release();
                    }

                    _connector = value;

                    if (_connector != null)
                    {
                        _connector.Changed += ConnectorChanged;
                        _connector.AddRef();
                    }
                }
            }
        }


        private bool Changed(ViewConnectorOwnership source, ViewConnectorOwnership flag)
        {
            // True when all bits of flag are present in source, so one event can carry several
            // changes.
            return ((source & flag) == flag);
        }


        /// <summary>
        /// Each ownership flag in e.Source is handled independently, in the order below. An event
        /// carrying both Zoom and Graph first rebuilds the transform and then recenters.
        /// </summary>
        private void ConnectorChanged(object sender, ViewConnectorChangedEventArgs e)
        {
            if (Changed(e.Source, ViewConnectorOwnership.Zoom))
            {
                // The zoom is applied as a pure scale matrix. The Transform setter keeps its
                // inverse and refreshes scrollbars and canvas.
                float z = _connector.Zoom;
                Matrix T = new Matrix();
                T.Scale(z, z);
                Transform = T;
            }

            if (Changed(e.Source, ViewConnectorOwnership.GraphCenter))
            {
                UpdateScrollbars();
            }

            if (Changed(e.Source, ViewConnectorOwnership.Graph))
            {
                if (Graph == null)
                {
                    UpdateScrollbars();
                }
                else
                {
                    // A new graph gets fresh frame statistics, is calibrated against this
                    // control's graphics, and is centered on its bounds.
                    _frameCounter.Reset();

                    IGraphics g = CreateGraphics();
                    try { Graph.Calibrate(g); }
                    finally { g.Dispose(); }
                    // Example: bounds (0, 0, 400, 200) center the view on (200, 100).
                    GraphCenter = Center(Graph.Bounds);
                }

                // Clearing Modified snapshots the current position, so only later edits or moves
                // count as modifications.
                Modified = false;
                Redraw();
            }

            if (Changed(e.Source, ViewConnectorOwnership.Nodes))
            {

                IGraphics g = CreateGraphics();
                try
                {
                    // Only the nodes listed in the event are recalibrated before the change is
                    // reported onward.
                    foreach (Node node in e.Nodes)
                    {
                        node.Calibrate(g);
                    }
                }
                finally
                {
                    g.Dispose();
                }

                GraphChanged();
            }

            if (Changed(e.Source, ViewConnectorOwnership.Edges))
            {
                IGraphics g = CreateGraphics();
                try
                {
                    foreach (Edge edge in e.Edges)
                    {
                        // Null entries in the edge list are skipped.
                        if (edge != null)
                        {
                            edge.Calibrate(g);
                        }
                    }
                }
                finally
                {
                    g.Dispose();
                }

                GraphChanged();
            }

            if (Changed(e.Source, ViewConnectorOwnership.Mode))
            {
                try
                {
                    // A mode notification covers general graph changes: the whole graph is
                    // invalidated and recalibrated before the selection is refreshed.
                    Connector.Graph.Invalidate();

                    using (IGraphics g = CreateGraphics())
                    {
                        Connector.Graph.Calibrate(g);
                    }

                    SelectionChanged(e.Mode.Value);

                    // Position updaters run after calibration, so they see the new graph bounds.
                    // Relax uses this to keep the view anchored.
                    if (e.PositionUpdater != null)
                    {
                        foreach (Action action in e.PositionUpdater)
                        {
                            action.Invoke();
                        }
                    }

                    // ImmediateResponse bypasses the frame-rate limit. Otherwise an update that
                    // comes too early is deferred to the frame timer.
                    if (e.Mode == ResponseMode.ImmediateResponse || CanUpdateFrame() == true)
                    {
                        UpdateScrollbars();
                        Redraw();
                    }
                    else
                    {
                        SetDirtyBit(FrameDirtyBit.Scrollbars | FrameDirtyBit.Canvas, true);
                    }
                }
                finally
                {
                    // Runs even if calibration or an updater throws, so the view is still marked
                    // modified.
                    Changed();
                }
            }

            if (Changed(e.Source, ViewConnectorOwnership.Selection))
            {
                // The edge cache depends on the selection, so it is dropped before anything reads
                // SelectedEdges again.
                _cachedSelectedEdges = null;

                if (e.SelectionMode.Value == ResponseMode.ImmediateResponse || CanUpdateFrame() == true)
                {
                    Redraw();

                    // Actions are refreshed only on the immediate path; the deferred path marks
                    // just the scrollbars and canvas as dirty.
                    if (Actions != null)
                    {
                        Actions.Refresh();
                    }
                }
                else
                {
                    SetDirtyBit(FrameDirtyBit.Scrollbars | FrameDirtyBit.Canvas, true);
                }
            }

            if (Changed(e.Source, ViewConnectorOwnership.Layout))
            {
                // Layout is the ownership Redraw sends, and only here is the control itself
                // invalidated to trigger OnPaint.
                Invalidate();
            }
        }


        public ViewPosition Position
        {
            get
            {
                // Snapshot of zoom and center; Modified compares the current position against such
                // a snapshot.
                return new ViewPosition() { Zoom = Zoom, GraphCenter = GraphCenter };
            }
            set
            {
                GraphCenter = value.GraphCenter;
                Zoom = value.Zoom;
            }
        }


        public ViewPosition DefaultPosition
        {
            // Keeps the current zoom and centers on the graph bounds, or on the origin when no
            // graph is shown.
            get
            {
                ViewPosition position = new ViewPosition();
                position.Zoom = Zoom;

                if (Connector.Graph == null)
                {
                    position.GraphCenter = Point.Empty;
                }
                else
                {
                    position.GraphCenter = Center(Connector.Graph.Bounds);
                }

                return position;
            }
        }


        /// <summary>
        /// When set, Relax does nothing, Ctrl-cloning is skipped, and left drags on nodes pan the
        /// graph instead of moving nodes.
        /// </summary>
        public bool ReadOnly { get; set; }


        /// <summary>
        /// Null leaves the graph's own smoothing mode in effect. A value overrides it only while
        /// each paint runs.
        /// </summary>
        private SmoothingMode? _smoothingMode = null;

        public SmoothingMode? SmoothingMode
        {
            get { return _smoothingMode; }

            set
            {
                if (_smoothingMode != value)
                {
                    _smoothingMode = value;
                    Redraw();
                }
            }
        }


        public event EventHandler<PaintControlOverlayEventArgs> PaintControlOverlay;
        public event EventHandler<DuplicateNodesEventArgs> DuplicateNodes;
        public event EventHandler<DeleteNodesEventArgs> DeleteNodes;

        /// <summary>
        /// Optional keyboard action handler. It receives the keys ProcessKey does not consume, on
        /// key release.
        /// </summary>
        public IGenericActionManager Actions = null;

        private VScrollBar verticalScrollbar;
        private HScrollBar horizontalScrollbar;

        protected void Changed()
        {
            // Marks the view as modified whatever its position.
            pModified = true;
        }

        public bool Modified
        {
            get
            {
                // True after Changed() or Modified = true, or when the position differs from the
                // one captured at the last Modified = false. For example, panning after a graph
                // loads makes it true without any edit.
                return pModified ||
                    (pOldPosition != null && !Position.Equals(pOldPosition));
            }
            set
            {
                if (value)
                {
                    pModified = true;
                }
                else
                {
                    // Resetting captures the current position as the new baseline.
                    pOldPosition = Position;
                    pModified = false;
                }
            }
        }


        private bool pModified = false;
        private ViewPosition pOldPosition = null;


        /// <summary>
        /// Graph-to-picture matrix and its inverse, kept in step by the Transform setter.
        /// </summary>
        private Matrix pTransform = new Matrix();
        private Matrix pInvertedTransform = new Matrix();


        /// <summary>
        /// Bit values combined in ControlPolicy and tested by masking.
        /// </summary>
        private enum MouseControlPolicy
        {
            LeftClickAnywhereAlwaysUnselects = 0x0001,
            RightClickAnywhereUnselects = 0x0002,
            LeftDoubleClickAnywhereUnselects = 0x0004,
            RightClickOnNodeSelects = 0x0008,

            LeftClickAnywhereWithOneNodeSelectedUnselects = 0x0020
        }


        protected new IGraphics CreateGraphics()
        {
            // Hides Control.CreateGraphics so callers get an IGraphics wrapper around the
            // control's Graphics. Callers dispose it, as ConnectorChanged does.
            return GraphicsFactory.CreateHandle(base.CreateGraphics(), true);
        }


        public Graph Graph
        {
            get { return Connector.Graph; }
        }


        private SelectedNodesCollection _selectedNodes = null;
        /// <summary>
        /// Edges touching the selection, cached until the next selection notification.
        /// </summary>
        private IEdgeList _cachedSelectedEdges = null;

        /// <summary>
        /// Gets a collection containing all currently selected nodes.
        /// </summary>
        public INodeList SelectedNodes
        {
            get
            {
                return _selectedNodes;
            }

            set
            {
                // Each node goes through Add, so null and duplicate entries in value are dropped.
                _selectedNodes.Clear();

                foreach (Node node in value.ToList())
                {
                    _selectedNodes.Add(node);
                }
            }
        }


        public IEdgeList SelectedEdges
        {
            get
            {
                // Edges with at least one selected endpoint, each listed once. The list is cached
                // until the selection changes.
                if (_cachedSelectedEdges != null)
                {
                    return _cachedSelectedEdges;
                }

                if (SelectedNodes.Count == 0)
                {
                    _cachedSelectedEdges = new EdgeCollectionLight();
                    return _cachedSelectedEdges;
                }

                // With every node selected, all edges qualify, so the graph's own edge collection
                // is returned directly and not cached.
                if (SelectedNodes.Count == Graph.Nodes.Count)
                {
                    return Graph.Edges;
                }

                _cachedSelectedEdges = new EdgeCollectionLight();
                foreach (Edge edge in Graph.Edges)
                {
                    // The else-if keeps an edge with both ends selected from being added twice.
                    if (edge.From != null && edge.From.Selected == true)
                    {
                        _cachedSelectedEdges.Add(edge);
                    }
                    else if (edge.To != null && edge.To.Selected == true)
                    {
                        _cachedSelectedEdges.Add(edge);
                    }
                }

                return _cachedSelectedEdges;
            }
        }


        public void SelectionChanged(ResponseMode mode = ResponseMode.Interactive)
        {
            // Passes the response mode on to the connector; the view does not redraw here itself.
            Connector.Invalidate(mode);
        }


        /// <summary>
        /// Gets the currently selected node or null if none, or more than one,
        /// are selected.
        /// </summary>
        public Node SelectedNode
        {
            get
            {
                // Null when zero or several nodes are selected. Setting clears the selection and
                // adds value, so assigning null deselects everything.
                if (_selectedNodes.Count != 1) { return null; }
                return _selectedNodes[0];
            }
            set
            {
                _selectedNodes.Clear();
                _selectedNodes.Add(value);
            }
        }


        public void FocusNode(Node node, bool select)
        {
            // Centers the view on the node. With select, the node also becomes the only selection.
            GraphCenter = node.Position;
            
            if (select)
            {
                SelectedNode = node;
                // Redraws only if BringToFront reports the node moved in the list; the collection
                // already reports the selection change itself.
                if (Connector.Graph.Nodes.BringToFront(node, true))
                {
                    Redraw();
                }
            }
            else
            {
                Redraw();
            }
        }


        public int Relax(ResponseMode mode = ResponseMode.Interactive)
        {
            int result = 0;
            // Runs Graph.Relax and returns its result. When ReadOnly it does nothing and returns
            // 0.
            if (ReadOnly) { return result; }

            if (SelectedNodes.Count > 0)
            {
                // With a selection, the graph is relaxed without normalizing positions or
                // adjusting the view.
                result = Graph.Relax();
                GraphChanged(mode);
            }
            else
            {
                // Without a selection, the view keeps the same offset from the graph's bounds
                // center across relaxation and normalization.
                Point oldPosition = GraphCenter;
                Point oldReferencePoint = Center(Graph.Bounds);

                result = Graph.Relax();
                NormalizePositionsWithoutUpdate();

                // Example: center (300, 200) and old bounds center (250, 150) give offset (50,
                // 50); if the bounds center becomes (260, 140), the view moves to (310, 190). This
                // is computed inside the updater so it uses the bounds after calibration.
                GraphChanged(mode, () =>
                {
                    Point newReferencePoint = Center(Graph.Bounds);
                    SetGraphCenterWithoutUpdate(new Point(
                        oldPosition.X - oldReferencePoint.X + newReferencePoint.X,
                        oldPosition.Y - oldReferencePoint.Y + newReferencePoint.Y));
                });
            }

            return result;
        }


        protected void GraphChanged(ResponseMode mode, Action positionUpdater)
        {
            // Every graph-change overload ends in the connector; the Node and Edge overloads cause
            // just those items to be recalibrated.
            Connector.Invalidate(mode, positionUpdater);
        }


        public void GraphChanged(ResponseMode mode = ResponseMode.Interactive)
        {
            GraphChanged(mode, null);
        }


        public void GraphChanged(Node newNode)
        {
            GraphChanged(new Node[] { newNode });
        }


        public void GraphChanged(Edge newEdge)
        {
            GraphChanged(new Edge[] { newEdge });
        }


        public void GraphChanged(IEnumerable<Edge> newEdges)
        {
            Connector.Invalidate(newEdges);
        }


        public void GraphChanged(IEnumerable<Node> newNodes)
        {
            Connector.Invalidate(newNodes);
        }


        protected Point Center(Rectangle rect)
        {
            // Integer center: (10, 20, 101, 50) gives (60, 45), with the half width rounded down.
            return new Point(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2);
        }


        protected object HitTest(Point p)
        {
            return HitTest(p.X, p.Y);
        }


        protected object HitTest(int anX, int aY)
        {
            // Returns whatever the graph reports at the point, which callers cast to Node. Returns
            // null when no graph is shown.
            if (Connector.Graph != null)
            {
                return Connector.Graph.HitTest(anX, aY);
            }

            return null;
        }


        /// <summary>
        /// Current mouse gesture; it changes only through SetMoveMode.
        /// </summary>
        private MouseMoveMode _moveMode = MouseMoveMode.None;

        /// <summary>
        /// States of a mouse gesture. Each WithoutCursorSet state is armed on button press and
        /// promoted to its active counterpart on the first mouse move away from the press point, so
        /// a plain click never starts a drag.
        /// </summary>
        public enum MouseMoveMode
        {
            None = 0,

            NodeMoving = 1,
            NodeMovingWithoutCursorSet = 2,

            GraphMoving = 3,
            GraphMovingWithoutCursorSet = 4,

            /// <summary>
            /// Ctrl was held on a node: the clone is made on the first move, and the gesture then
            /// becomes NodeMoving.
            /// </summary>
            WaintingForCloneAndMove = 5,

            NodeSelecting = 6,
            NodeSelectingWithoutCursorSet = 7,
        }

        private MouseMoveMode MoveMode
        {
            get { return _moveMode; }
        }


        private bool SetMoveMode(MouseMoveMode value)
        {
            // Returns true only if the mode actually changed. Returning to None clears the gesture
            // state: picked node, cursor and saved selection.
            if (_moveMode != value)
            {
                bool before = CanGetMovingOrSelectingDescriptor(_moveMode);

                _moveMode = value;

                bool after = CanGetMovingOrSelectingDescriptor(_moveMode);

                if (_moveMode == MouseMoveMode.None)
                {
                    _pickedNode = null;
                    Cursor = null;
                    pCursorSet = false;
                    _originalSelection = null;
                }

                // Overlay painters get descriptors only in some modes, so a repaint is needed when
                // that availability flips.
                if (PaintControlOverlay != null && before != after)
                {
                    Redraw();
                }

                return true;
            }

            return false;
        }


        /// <summary>
        /// Indicates if moving or selecting descriptor can be obtained on given move mode.
        /// </summary>
        /// <param name="moveMode"><c>MouseMoveMode</c> equivalent to be tested.</param>
        /// <returns><c>True</c> if moving or selecting descriptor can be obtained; otherwise <c>False</c>.</returns>
        private bool CanGetMovingOrSelectingDescriptor(MouseMoveMode moveMode)
        {
            // Active drags (NodeMoving, NodeSelecting) and, through default, the clone-pending
            // state yield descriptors; armed and panning states do not.
            switch (moveMode)
            {
                case MouseMoveMode.None:
                    return false;

                case MouseMoveMode.NodeMovingWithoutCursorSet:
                case MouseMoveMode.GraphMoving:
                case MouseMoveMode.GraphMovingWithoutCursorSet:
                case MouseMoveMode.NodeSelectingWithoutCursorSet:
                    return false;

                case MouseMoveMode.NodeMoving:
                case MouseMoveMode.NodeSelecting:
                    return true;

                default:
                    return true;
            }
        }


        /// <summary>
        /// Indicates if moving or selecting descriptor can be obtained on current move mode.
        /// </summary>
        /// <returns><c>True</c> if can be obtained; otherwise <c>False</c>.</returns>
        private bool CanGetMovingOrSelectingDescriptor()
        {
            return this.CanGetMovingOrSelectingDescriptor(MoveMode);
        }


        /// <summary>
        /// Indicates if selecting descriptor can be obtained on give move mode.
        /// </summary>
        /// <returns><c>True</c> if can be obtained; otherwise <c>False</c>.</returns>
        private bool CanGetSelectingDescriptor()
        {
            // Only an active rubber-band drag has a selection rectangle.
            switch (MoveMode)
            {
                case MouseMoveMode.NodeSelecting:
                    return true;

                default:
                    return false;
            }
        }


        private MovingActivityDescriptor GetMovingDescriptor()
        {
            // Describes a node drag for overlay painting: the press point and the total moved
            // distance, each in graph and viewport terms.
            MovingActivityDescriptor movingDescriptor = null;

            switch (MoveMode)
            {
                case MouseMoveMode.NodeMoving:
                    movingDescriptor = new MovingActivityDescriptor();

                    movingDescriptor.GraphZero        = _originalPickPosition;
                    // Graph point to picture to viewport, giving the press point's pixel position.
                    movingDescriptor.ViewportZero     = PictureCoordinateToViewportCoordinate(GraphCoordinateToPictureCoordinate(movingDescriptor.GraphZero));

                    movingDescriptor.GraphDistance    = _movedDistance;
                    // The distance is only scaled, because viewport and picture distances are
                    // identical.
                    movingDescriptor.ViewportDistance = GraphCoordinateToPictureCoordinate(movingDescriptor.GraphDistance);
                    break;

                case MouseMoveMode.None:
                case MouseMoveMode.NodeMovingWithoutCursorSet:
                case MouseMoveMode.GraphMoving:
                case MouseMoveMode.GraphMovingWithoutCursorSet:
                case MouseMoveMode.NodeSelecting:
                case MouseMoveMode.NodeSelectingWithoutCursorSet:
                    break;

                // WaintingForCloneAndMove lands here and gets an empty descriptor.
                default:
                    movingDescriptor = new MovingActivityDescriptor();
                    break;
            }

            return movingDescriptor;
        }


        private SelectingActivityDescriptor GetSelectingDescriptor()
        {
            // Builds the rubber-band rectangle from the press point and the drag distance, both in
            // graph coordinates.
            SelectingActivityDescriptor selectingDescriptor = null;

            switch (MoveMode)
            {
                case MouseMoveMode.NodeSelecting:
                    selectingDescriptor = new SelectingActivityDescriptor();

                    int minimalX = _originalPickPosition.X;
                    int minimalY = _originalPickPosition.Y;

                    int maximalX = minimalX + _movedDistance.X;
                    int maximalY = minimalY + _movedDistance.Y;

                    if (maximalX < minimalX)
                    {
                        // swap
                        int swap = minimalX;
                        minimalX = maximalX;
                        maximalX = swap;

                        // dragging to the left removes from the selection
                        selectingDescriptor.Operation = SelectingOperation.Remove;
                    }
                    else
                    {
                        selectingDescriptor.Operation = SelectingOperation.Add;
                    }

                    if (maximalY < minimalY)
                    {
                        // swap
                        int swap = minimalY;
                        minimalY = maximalY;
                        maximalY = swap;
                    }

                    // Inclusive extent: press (50, 50) dragged by (-20, 10) gives x 30..50 and y
                    // 50..60, so rectangle (30, 50, 21, 11) with Remove.
                    selectingDescriptor.GraphSelector = new Rectangle(
                        minimalX, minimalY,
                        maximalX - minimalX + 1,
                        maximalY - minimalY + 1
                    );
                    // The viewport form is for overlay painting; OnMouseUp uses the graph form.
                    selectingDescriptor.ViewportSelector = GraphRectToViewportRect(selectingDescriptor.GraphSelector);

                    break;
            }

            return selectingDescriptor;
        }


        private void SetMoveMode(MouseMoveMode value, MouseEventArgs args)
        {
            // Records the mouse position only when the mode really changes, so later moves compare
            // against the press point of the current gesture.
            if (SetMoveMode(value))
            {
                _mouseZero = new Point(args.X, args.Y);
            }
        }


        private Node _pickedNode = null;
        /// <summary>
        /// Offset from the press point to the picked node's position at press time, so the node
        /// keeps its grip offset while dragged.
        /// </summary>
        private Point _pickedShift;
        /// <summary>
        /// Selection from before a clone. Escape uses it to restore the selection and as the sign
        /// that duplicates must be deleted.
        /// </summary>
        private INodeList _originalSelection;
        /// <summary>
        /// Graph coordinates of the left-button press.
        /// </summary>
        private Point _originalPickPosition;

        /// <summary>
        /// Total graph distance dragged since the press, used by the descriptors.
        /// </summary>
        private Point _movedDistance;

        /// <summary>
        /// True when this view set the SizeAll cursor for a drag.
        /// </summary>
        private bool pCursorSet = false;

        /// <summary>
        /// Viewport pixel where the gesture started.
        /// </summary>
        private Point _mouseZero = new Point();
        /// <summary>
        /// GraphCenter at gesture start. MoveGraph offsets from it and Escape restores it.
        /// </summary>
        private Point _graphZero = new Point();

        /// <summary>
        /// Default: a left click elsewhere, a left double click on empty space, and the one-node
        /// case all clear the selection, while right clicks leave it alone.
        /// </summary>
        private MouseControlPolicy ControlPolicy = MouseControlPolicy.LeftClickAnywhereAlwaysUnselects | MouseControlPolicy.LeftDoubleClickAnywhereUnselects | MouseControlPolicy.LeftClickAnywhereWithOneNodeSelectedUnselects;
        private Keys ControlKeyMultiSelectMode = Keys.Shift;
        private Keys ControlKeyCopyGroupMode = Keys.Control;
        /// <summary>
        /// Left unassigned, so it stays Keys.None and KeyPressed always reports false for it.
        /// </summary>
        private Keys ControlKeyGroupZoomMode;


        /// <summary>
        /// Moves every selected node by the same delta so the picked node follows the pointer with
        /// its grip offset, then updates _movedDistance.
        /// </summary>
        private void MovePicker(int aX, int anY)
        {
            // Example: a node at (100, 100) picked at (105, 102) gives shift (-5, -2); a pointer
            // at (115, 112) then makes delta (10, 10).
            Point delta = new Point(aX + _pickedShift.X - _pickedNode.Position.X, anY + _pickedShift.Y - _pickedNode.Position.Y);

            if (delta.X != 0 || delta.Y != 0)
            {
                foreach (Node node in SelectedNodes)
                {
                    node.Position = new Point(node.Position.X + delta.X, node.Position.Y + delta.Y);
                }

                // Reported only when something moved.
                GraphChanged();
            }

            // Distance from the press: in the example, (110 - 105 + 5, 110 - 102 + 2) = (10, 10).
            _movedDistance = new Point(_pickedNode.Position.X - _originalPickPosition.X - _pickedShift.X, _pickedNode.Position.Y - _originalPickPosition.Y - _pickedShift.Y);
        }


        private void MakeVisible(int aX, int anY)
        {
            // Scrolls so a viewport pixel stays at least 5 pixels inside the visible area. With a
            // 400-pixel-wide viewport and x = 398, x + 5 passes the right edge by 3, so the view
            // scrolls right by 3 pixels.
            Rectangle rect = ViewportBounds;
            int dx = 0, dy = 0;

            if (aX - 5 < rect.Left) { dx = (aX - 5) - rect.Left; }
            else if (aX + 5 > rect.Right) { dx = (aX + 5) - rect.Right; }

            if (anY - 5 < rect.Top) { dy = (anY - 5) - rect.Top; }
            else if (anY + 5 > rect.Bottom) { dy = (anY + 5) - rect.Bottom; }

            if (dx != 0 || dy != 0)
            {
                Point point = ViewportCenter;
                // The ViewportCenter setter converts the pixel shift to graph units and updates
                // scrollbars and canvas.
                ViewportCenter = new Point(point.X + dx, point.Y + dy);
            }
        }


        private void MoveGraph(Point newMouse)
        {
            // Pans so the graph point under the press stays under the pointer: at zoom 2, dragging
            // 30 pixels right moves the center 15 graph units left.
            Size size = MouseDistanceToGraphDistance(new Size(newMouse.X - _mouseZero.X, newMouse.Y - _mouseZero.Y));

            Point newCenter = new Point(_graphZero.X - size.Width, _graphZero.Y - size.Height);

            if (!newCenter.Equals(GraphCenter))
            {
                GraphCenter = newCenter;
                Redraw();
            }
        }


        protected void Redraw()
        {
            // Every repaint request goes through the connector's Layout notification rather than
            // invalidating directly.
            Connector.Invalidate(ViewConnectorOwnership.Layout);
        }


        protected override void OnDoubleClick(EventArgs e)
        {
            // A double click on empty space clears the selection if the policy says so, then the
            // context menu's default item is tried. The base event fires only if no item ran.
            Point pt = PointToClient(MousePosition);

            Node pickedNode = _pickedNode = (Node)HitTest(MouseCoordinateToGraphCoordinate(pt));
            if (pickedNode == null && (ControlPolicy & MouseControlPolicy.LeftDoubleClickAnywhereUnselects) == MouseControlPolicy.LeftDoubleClickAnywhereUnselects)
            {
                SelectedNode = null;
            }

            if (PopupContextMenu(pt.X, pt.Y, true) == false)
            {
                base.OnDoubleClick(e);
            }
        }


        protected static bool KeyPressed(Keys key)
        {
            // True only when all modifier bits of key are held; Keys.None never counts as pressed.
            if (key == Keys.None) { return false; }
            return ((Control.ModifierKeys & key) == key);
        }


        private bool CanCloneSelection(params Node[] additionalSelectedNodes)
        {
            // Cloning needs a DuplicateNodes subscriber and at least one node among the selection
            // and the extra nodes.
            if (DuplicateNodes == null) { return false; }
            int count = SelectedNodes.Count + (additionalSelectedNodes == null ? 0 : additionalSelectedNodes.Length);
            if (count == 0) { return false; }

            return true;
        }


        private bool CloneSelection(params Node[] additionalSelectedNodes)
        {
            // Asks the DuplicateNodes handler to copy the selection plus any extra nodes. A
            // handler signals success by setting Handled and DuplicatedNodes, after which the
            // copies become the selection.
            if (CanCloneSelection(additionalSelectedNodes) == false) { return false; }

            DuplicateNodesEventArgs dupArgs = new DuplicateNodesEventArgs();
            if (additionalSelectedNodes == null || additionalSelectedNodes.Length == 0)
            {
                dupArgs.Nodes = SelectedNodes;
            }
            else
            {
                // Extras are merged into a copy so SelectedNodes itself is not altered, and extras
                // already present are skipped.
                dupArgs.Nodes = new NodeCollectionLight(SelectedNodes);
                foreach (Node node in additionalSelectedNodes)
                {
                    if (dupArgs.Nodes.Contains(node) == false) dupArgs.Nodes.Add(node);
                }
            }
            // Copies are requested at the same position; the drag that follows moves them.
            dupArgs.PositionShift = new Point(0, 0);
            DuplicateNodes(this, dupArgs);

            if (dupArgs.Handled == false)
            {
                if (dupArgs.DuplicatedNodes != null)
                {
                    // Duplicates reported without Handled are treated as a broken handler
                    // contract.
                    throw new Exception("Assertion failed");
                }
                return false;
            }
            else if (dupArgs.DuplicatedNodes != null)
            {
                // The old selection is saved so Escape can delete the copies and reselect the
                // originals.
                _originalSelection = new NodeCollectionLight(SelectedNodes);
                SelectedNodes = dupArgs.DuplicatedNodes;
                
                return true;
            }

            return false;
        }


        private bool DeleteSelection()
        {
            // Returns true when there is nothing to delete or the DeleteNodes handler set Handled.
            // Returns false when no handler is attached.
            if (SelectedNodes.Count == 0) return true; // nothing to delete
            if (DeleteNodes == null) return false; // cannot delete
            DeleteNodesEventArgs delArgs = new DeleteNodesEventArgs();
            delArgs.Nodes = SelectedNodes;
            DeleteNodes(this, delArgs);
            return delArgs.Handled;
        }


        private void HandleLeftMouseButtonDownWithKnownPickedNode(MouseEventArgs e, bool forceCursorSetMode)
        {
            // A left press on a node without the clone modifier updates the selection per policy
            // and arms a node drag, or a pan for read-only views. Shift-clicking a selected node
            // only removes it and starts no drag.
            if (SelectedNodes.Contains(_pickedNode) && KeyPressed(ControlKeyMultiSelectMode))
            {
                SelectedNodes.Remove(_pickedNode);
                return;
            }

            bool graphMovingMode = false, forceCursorMode = false;

            if (SelectedNodes.Contains(_pickedNode) == false)
            {
                if (KeyPressed(ControlKeyMultiSelectMode) == true)
                {
                    SelectedNodes.Add(_pickedNode);
                    graphMovingMode = true;
                }
                else
                {
                    // A plain click on an unselected node: the outcome depends on how many nodes
                    // were selected and on ControlPolicy.
                    switch (SelectedNodes.Count)
                    {
                        case 0:
                            {
                                SelectedNode = _pickedNode;
                                graphMovingMode = true;
                            }
                            break;

                        case 1:
                            {
                                // With neither one-node policy bit set, the single selection is
                                // kept and no drag starts.
                                if ((ControlPolicy & MouseControlPolicy.LeftClickAnywhereWithOneNodeSelectedUnselects) != MouseControlPolicy.LeftClickAnywhereWithOneNodeSelectedUnselects &&
                                    (ControlPolicy & MouseControlPolicy.LeftClickAnywhereAlwaysUnselects) != MouseControlPolicy.LeftClickAnywhereAlwaysUnselects)
                                {
                                    break;
                                }

                                SelectedNode = _pickedNode;
                                graphMovingMode = true;
                            }
                            break;

                        default:
                            {
                                if ((ControlPolicy & MouseControlPolicy.LeftClickAnywhereAlwaysUnselects) == MouseControlPolicy.LeftClickAnywhereAlwaysUnselects)
                                {
                                    SelectedNode = _pickedNode;
                                    graphMovingMode = true;
                                    break;
                                }
                                
                                // Without the always-unselect bit, the existing multi-selection is
                                // kept and the press becomes a pan instead of a node drag.
                                graphMovingMode = true;
                                forceCursorMode = true;
                                break;
                            }
                    }
                }
            }
            else
            {
                // Pressing on an already selected node drags the whole selection.
                graphMovingMode = true;
            }

            if (graphMovingMode == true)
            {
                // Read-only views and the kept-selection case pan the graph rather than move
                // nodes.
                if (ReadOnly == true || forceCursorMode == true)
                {
                    _graphZero = GraphCenter;
                    SetMoveMode(MouseMoveMode.GraphMovingWithoutCursorSet, e);
                    pCursorSet = false;
                }
                else
                {
                    // forceCursorSetMode is true after cloning, so the drag is active at once
                    // instead of waiting for a move.
                    SetMoveMode(forceCursorSetMode ? MouseMoveMode.NodeMoving : MouseMoveMode.NodeMovingWithoutCursorSet, e);
                }

                // Grip offset measured from the press point. MovePicker uses it to keep the node's
                // position relative to the pointer.
                _pickedShift = new Point(_pickedNode.Position.X - _originalPickPosition.X, _pickedNode.Position.Y - _originalPickPosition.Y);
                _movedDistance = Point.Empty;

                if(Connector.Graph.Nodes.BringToFront(_pickedNode, true))
                {
                    Redraw();
                }
            }
            else
            {
                SetMoveMode(MouseMoveMode.None);
            }
        }


        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Starts gestures: left selects, drags, clones or pans; middle always pans; right
            // adjusts the selection per policy and opens the context menu. Nothing happens without
            // a graph.
            base.OnMouseDown(e);

            if (Connector.Graph == null) { return; }

            if (e.Button == MouseButtons.Left)
            {
                _graphZero = GraphCenter;

                // Press point in graph coordinates, shared by the drag, clone and rubber-band
                // code.
                _originalPickPosition = MouseCoordinateToGraphCoordinate(new Point(e.X, e.Y));
                _pickedNode = (Node)HitTest(_originalPickPosition.X, _originalPickPosition.Y);

                if (_pickedNode != null)
                {
                    // Ctrl on a node in an editable view arms a clone only when cloning is
                    // possible; otherwise the press leaves the move mode unchanged.
                    if (ReadOnly == false && KeyPressed(ControlKeyCopyGroupMode))
                    {
                        bool clonePossible = false;
                        if (SelectedNodes.Count == 0)
                        {
                            // With no selection, the pressed node alone would be cloned. With a
                            // selection, only a press on a selected node clones.
                            clonePossible = CanCloneSelection(new Node[] { _pickedNode });
                        }
                        else
                        {
                            clonePossible = SelectedNodes.Contains(_pickedNode) && CanCloneSelection();
                        }

                        if (clonePossible == true)
                        {
                            SetMoveMode(MouseMoveMode.WaintingForCloneAndMove, e);
                            return; // draging is handled in OnMouseMove
                        }
                    }
                    else
                    {
                        HandleLeftMouseButtonDownWithKnownPickedNode(e, false);
                        return; // draging is handled in OnMouseMove
                    }
                }
                else
                {
                    // Shift on empty space arms a rubber-band selection.
                    if (KeyPressed(ControlKeyMultiSelectMode))
                    {
                        SetMoveMode(MouseMoveMode.NodeSelectingWithoutCursorSet, e);
                        return; // draging is handled in OnMouseMove
                    }

                    // Whether an empty left click clears the selection depends on the policy;
                    // either way the press arms a pan.
                    if ((ControlPolicy & MouseControlPolicy.LeftClickAnywhereAlwaysUnselects) ==
                        MouseControlPolicy.LeftClickAnywhereAlwaysUnselects)
                    {
                        SelectedNodes.Clear();
                    }
                    else if (SelectedNodes.Count == 1 && CanEnterOrStayInMoveGraphMode() == true &&
                        ((ControlPolicy & MouseControlPolicy.LeftClickAnywhereWithOneNodeSelectedUnselects) ==
                        MouseControlPolicy.LeftClickAnywhereWithOneNodeSelectedUnselects))
                    {
                        SelectedNodes.Clear();
                    }

                    // start draging the graph
                    _graphZero = GraphCenter;
                    SetMoveMode(MouseMoveMode.GraphMovingWithoutCursorSet, e);
                    pCursorSet = false;
                    return; // draging is handled in OnMouseMove
                }
            }
            else if (e.Button == MouseButtons.Middle)
            {
                // start draging the graph
                _graphZero = GraphCenter;
                // A middle drag is active at once and sets the SizeAll cursor.
                SetMoveMode(MouseMoveMode.GraphMoving, e);
                Cursor = Cursors.SizeAll;
                pCursorSet = true;
                return; // draging is handled in OnMouseMove
            }
            else if (e.Button == MouseButtons.Right)
            {
                Point pt = MouseCoordinateToGraphCoordinate(new Point(e.X, e.Y));
                Node pickedNode = (Node)HitTest(pt.X, pt.Y);

                if (pickedNode == null)
                {
                    if ((ControlPolicy & MouseControlPolicy.RightClickAnywhereUnselects) ==
                        MouseControlPolicy.RightClickAnywhereUnselects)
                    {
                        SelectedNode = null;
                    }
                }
                else if ((ControlPolicy & MouseControlPolicy.RightClickOnNodeSelects) ==
                         MouseControlPolicy.RightClickOnNodeSelects)
                {
                    // With RightClickOnNodeSelects, a right click on an already selected node
                    // keeps a multi-selection intact for the menu.
                    if (SelectedNodes.Contains(pickedNode) == false)
                    {
                        SelectedNode = pickedNode;
                    }
                }

                PopupContextMenu(e.X, e.Y, false);
            }
        }


        private bool CanEnterOrStayInMoveGraphMode()
        {
            // Panning is allowed only while none of the multi-select, copy or group-zoom modifiers
            // is held.
            return !KeyPressed(ControlKeyMultiSelectMode) && !KeyPressed(ControlKeyCopyGroupMode) && !KeyPressed(ControlKeyGroupZoomMode);
        }


        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Advances the gesture state machine. Armed states return early until the pointer
            // leaves the press pixel.
            base.OnMouseMove(e);

            switch (MoveMode)
            {
                case MouseMoveMode.WaintingForCloneAndMove:
                    if (e.X == _mouseZero.X && e.Y == _mouseZero.Y) { return; }

                    // If Ctrl is released before the first move, the clone is abandoned.
                    if (ReadOnly == false && KeyPressed(ControlKeyCopyGroupMode))
                    {
                        bool cloned = false;
                        if (SelectedNodes.Count == 0)
                        {
                            cloned = CloneSelection(new Node[] { _pickedNode });
                        }
                        else
                        {
                            cloned = CloneSelection();
                        }
                        if (cloned == true)
                        {
                            // After cloning, the node under the press point is looked up again so
                            // the drag grabs whatever is hit there now, and the drag is armed with
                            // the cursor set.
                            _pickedNode = (Node)HitTest(_originalPickPosition.X, _originalPickPosition.Y);
                            HandleLeftMouseButtonDownWithKnownPickedNode(e, true);
                        }

                        SetMoveMode(MouseMoveMode.NodeMoving);
                    }
                    else
                    {
                        SetMoveMode(MouseMoveMode.None);
                        return;
                    }
                    // Falls into NodeMoving, so the first move already drags.
                    goto case MouseMoveMode.NodeMoving;

                case MouseMoveMode.NodeSelectingWithoutCursorSet:
                    if (e.X == _mouseZero.X && e.Y == _mouseZero.Y) { return; }
                    SetMoveMode(MouseMoveMode.NodeSelecting);
                    goto case MouseMoveMode.NodeSelecting;


                case MouseMoveMode.NodeSelecting:
                {
                    // Keeps the pointer visible, then extends the rubber band to the pointer's
                    // graph position; GetSelectingDescriptor builds the rectangle itself.
                    MakeVisible(e.X, e.Y);

                    Point point = MouseCoordinateToGraphCoordinate(new Point(e.X, e.Y));
                    _movedDistance = new Point(point.X - _originalPickPosition.X, point.Y - _originalPickPosition.Y);
                    Redraw();
                    break;
                }

                case MouseMoveMode.NodeMovingWithoutCursorSet:
                    if (e.X == _mouseZero.X && e.Y == _mouseZero.Y) { return; }
                    SetMoveMode(MouseMoveMode.NodeMoving);
                    goto case MouseMoveMode.NodeMoving;


                case MouseMoveMode.NodeMoving:
                {
                    // The first call scrolls before the pointer is mapped, so the graph position
                    // is taken in the adjusted view.
                    MakeVisible(e.X, e.Y);

                    Point point = MouseCoordinateToGraphCoordinate(new Point(e.X, e.Y));
                    MovePicker(point.X, point.Y);

                    // need to make visible after adjusting picker's position
                    MakeVisible(e.X, e.Y);
                    break;
                }

                case MouseMoveMode.GraphMovingWithoutCursorSet:
                    // draging the graph
                    if (e.X == _mouseZero.X && e.Y == _mouseZero.Y) { return; }
                    // Holding a modifier suspends the pan without ending it.
                    if (CanEnterOrStayInMoveGraphMode() == false)
                    {
                        return;
                    }
                    if (pCursorSet == false)
                    {
                        // need to set pCursorSet, as so to set Graph Moving cursor again after activity changes
                        Cursor = Cursors.SizeAll;
                        pCursorSet = true;
                    }
                    SetMoveMode(MouseMoveMode.GraphMoving);
                    goto case MouseMoveMode.GraphMoving;


                case MouseMoveMode.GraphMoving:
                    // Pressing a modifier during an active pan ends the gesture.
                    if (CanEnterOrStayInMoveGraphMode() == false)
                    {
                        SetMoveMode(MouseMoveMode.None);
                        return;
                    }

                    MoveGraph(new Point(e.X, e.Y));
                    break;
            } // switch
        }


        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Finishes a rubber band by applying it to candidate nodes. Every gesture ends with
            // the mode reset to None.
            base.OnMouseUp(e);

            switch (MoveMode)
            {
                case MouseMoveMode.NodeSelecting:
                {
                    SelectingActivityDescriptor selectingDescriptor = GetSelectingDescriptor();
                    Rectangle graphSelector = selectingDescriptor.GraphSelector;

                    // Candidates from the graph are checked again against the rectangle, so only
                    // nodes whose bounds intersect it are affected.
                    foreach (Node node in Graph.SelectNodes(graphSelector, true, true))
                    {
                        if (node.Bounds.IntersectsWith(graphSelector) == true)
                        {
                            switch (selectingDescriptor.Operation)
                            {
                                // Toggle is handled for descriptors that specify it;
                                // GetSelectingDescriptor itself yields only Add or Remove.
                                case SelectingOperation.Toggle:
                                    if (SelectedNodes.Contains(node) == true)
                                    {
                                        SelectedNodes.Remove(node);
                                    }
                                    else
                                    {
                                        SelectedNodes.Add(node);
                                    }
                                    break;

                                case SelectingOperation.Add:
                                    if (SelectedNodes.Contains(node) == false)
                                    {
                                        SelectedNodes.Add(node);
                                    }
                                    break;

                                case SelectingOperation.Remove:
                                    if (SelectedNodes.Contains(node) == true)
                                    {
                                        SelectedNodes.Remove(node);
                                    }
                                    break;
                            }
                        }
                    }

                    break;
                }
            } // switch

            SetMoveMode(MouseMoveMode.None);
        }


        #region popup context menu methods

        /// <summary>
        /// Menus are kept in private fields; PopupContextMenu shows whichever is set, preferring
        /// the classic ContextMenu.
        /// </summary>
        private ContextMenu pContextMenu = null;
        private ContextMenuStrip pContextMenuStrip = null;

        ///<summary>
        ///Esta propiedad contiene el menu popup
        ///para mostrarlo con click derecho.
        ///</summary>
        public override ContextMenu ContextMenu
        {
            get { return pContextMenu; }
            set { pContextMenu = value; }
        }

        ///<summary>
        ///Esta propiedad contiene el menu popup
        ///para mostrarlo con click derecho.
        ///</summary>
        public override ContextMenuStrip ContextMenuStrip
        {
            get { return pContextMenuStrip; }
            set { pContextMenuStrip = value; }
        }


        /// <summary>
        /// Node under the pointer when the menu was last opened; null outside the viewport or over
        /// empty space.
        /// </summary>
        private Node pSourceNode = null;

        public Node SourceNode
        {
            get { return pSourceNode; }
        }


        private bool PopupContextMenu(int anX, int aY, bool onlyDefault)
        {
            // Shows the menu at a viewport point, or with onlyDefault runs its default item
            // instead. Returns whether anything was shown or run.
            if (pContextMenu == null && pContextMenuStrip == null) { return false; }

            Point p = new Point(anX, aY);

            if (ViewportBounds.Contains(p))
            {
                Point graphPosition = ViewportCoordinateToGraphCoordinate(p);
                pSourceNode = (Node)HitTest(graphPosition.X, graphPosition.Y);
            }
            else
            {
                pSourceNode = null;
            }

            // Both menu kinds are wrapped in one handle interface, so item enumeration and display
            // work the same way.
            IContextMenuItemHandle currentMenu = (IContextMenuItemHandle)MenuHandleFactory.GetHandle(pContextMenu ?? (object)pContextMenuStrip);

            if (onlyDefault == true)
            {
                foreach (IMenuItemHandle item in currentMenu.Items)
                {
                    if (item.DefaultItem == true)
                    {
                        item.PerformClick();

                        // descarto el mensaje
                        return true;
                    }
                }

                return false;
            }

            currentMenu.Show(this, p);
            return true;
        }

        #endregion


        private void ZoomIn(bool marginal)
        {
            // Marginal zoom-in snaps to 1; otherwise it takes one ZoomFactor step. It needs a
            // graph.
            if (Connector.Graph == null) { return; }
            if (marginal) { Zoom = 1; }
            else { Zoom = Zoom * ZoomFactor; }
        }


        private void ZoomOut(bool marginal, Rectangle rect)
        {
            // Marginal zoom-out steps out until rect fits inside the viewport; otherwise it takes
            // one step.
            if (marginal)
            {
                // Each pass shrinks the projected rect by 1/1.2 and repeats the viewport
                // containment test.
                while (ViewportBounds.Contains(GraphRectToViewportRect(rect)) == false)
                {
                    ZoomOut(false);
                }
            }
            else
            {
                Zoom = Zoom * (1 / ZoomFactor);
            }
        }


        private void ZoomOut(bool marginal)
        {
            if (Connector.Graph == null) { return; }
            // Uses the whole graph's bounds as the fit target.
            ZoomOut(marginal, Connector.Graph.Bounds);
        }


        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // '+' and '-' zoom, with Shift for marginal mode. Escape cancels the current drag or
            // clears the selection.
            base.OnKeyPress(e);

            switch (e.KeyChar)
            {
                case '+':
                    ZoomIn(KeyPressed(Keys.Shift));
                    break;

                case '-':
                    ZoomOut(KeyPressed(Keys.Shift));
                    break;

                case (char)Keys.Escape:
                    if (CanGetMovingOrSelectingDescriptor() == true)
                    {
                        switch (MoveMode)
                        {
                            case MouseMoveMode.NodeMoving:
                            {
                                // Moving the picker back to the press point returns all dragged
                                // nodes to where they started.
                                MovePicker(_originalPickPosition.X, _originalPickPosition.Y);

                                // After a clone-drag, the copies are deleted, and if deletion
                                // succeeded the original selection comes back.
                                if (_originalSelection != null && DeleteSelection())
                                {
                                    SelectedNodes = _originalSelection;
                                }

                                SetMoveMode(MouseMoveMode.None);
                                // Restores the center captured at press time, undoing any
                                // scrolling during the drag.
                                GraphCenter = _graphZero;

                                break;
                            }

                            case MouseMoveMode.NodeSelecting:
                                SetMoveMode(MouseMoveMode.None);
                                break;
                        }
                    }
                    else
                    {
                        // Escape with no drag in progress clears the selection.
                        SelectedNodes.Clear();
                    }
                    break;
            }
        }


        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Zooms around the pointer so the graph point under the cursor stays put. Ignored
            // during a gesture or outside the viewport.
            if (Connector.Graph == null) { return; }

            Point pt = new Point(e.X, e.Y);

            if (ViewportBounds.Contains(pt) && MoveMode == MouseMoveMode.None)
            {
                Point mouseGraphBefore = ViewportCoordinateToGraphCoordinate(pt);

                if (e.Delta > 0)
                {
                    // zooming in
                    ZoomIn(KeyPressed(ControlKeyGroupZoomMode));
                }
                else
                {
                    // zooming out
                    if (_selectedNodes.Count > 0)
                    {
                        // The selection's bounds are the fit target if zoom-out runs in marginal
                        // mode.
                        ZoomOut(KeyPressed(ControlKeyGroupZoomMode), _selectedNodes.Bounds);
                    }
                    else
                    {
                        ZoomOut(KeyPressed(ControlKeyGroupZoomMode));
                    }
                }

                Point mouseGraphAfter = ViewportCoordinateToGraphCoordinate(pt);

                // Example: the point under the cursor is (120, 80) before and (110, 75) after the
                // zoom, with center (100, 60); the new center (110, 65) brings the point back
                // under the cursor.
                GraphCenter = new Point(GraphCenter.X - mouseGraphAfter.X + mouseGraphBefore.X, GraphCenter.Y - mouseGraphAfter.Y + mouseGraphBefore.Y);
                Redraw();
            }
        }


        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Scrollbars are recomputed on resize; ResizeRedraw takes care of the repaint.
            UpdateScrollbars();
        }

        #region scrollbars

        private void UpdateScrollbar(ScrollBar bar, int sign, bool largeStep)
        {
            // Keyboard scrolling moves an enabled bar by SmallChange or LargeChange, clamped to
            // its range; Scrollbar_ValueChanged then recenters the graph.
            if (bar.Enabled == false) { return; }

            int val;
            if (largeStep)
            {
                val = bar.Value + bar.LargeChange * sign;
            }
            else
            {
                val = bar.Value + bar.SmallChange * sign;
            }

            if (val < bar.Minimum) val = bar.Minimum;
            if (val > bar.Maximum) val = bar.Maximum;

            if (val != bar.Value)
            {
                bar.Value = val;
            }
        }

        /// <summary>
        /// Key last seen going down. Key-up actions fire only for the same key combination.
        /// </summary>
        private Keys _pressedKey = Keys.None;

        private bool ProcessKey(Keys key, bool down)
        {
            // Returns true when the key is consumed. Arrows scroll on key down, Ctrl+arrows take
            // large steps, PageUp and PageDown are consumed with no effect, and other keys go to
            // Actions on release.
            switch (key)
            {
                // regular keys
                case Keys.Down: if (down) UpdateScrollbar(verticalScrollbar, 1, false); break;
                case Keys.Up: if (down) UpdateScrollbar(verticalScrollbar, -1, false); break;
                case Keys.Left: if (down) UpdateScrollbar(horizontalScrollbar, -1, false); break;
                case Keys.Right: if (down) UpdateScrollbar(horizontalScrollbar, 1, false); break;

                // ctrl+down, etc
                case Keys.Down | Keys.Control: if (down) UpdateScrollbar(verticalScrollbar, 1, true); break;
                case Keys.Up | Keys.Control: if (down) UpdateScrollbar(verticalScrollbar, -1, true); break;
                case Keys.Left | Keys.Control: if (down) UpdateScrollbar(horizontalScrollbar, -1, true); break;
                case Keys.Right | Keys.Control: if (down) UpdateScrollbar(horizontalScrollbar, 1, true); break;

                // page up/down
                case Keys.PageUp:
                case Keys.PageDown:
                    break;

                default:
                    // An unhandled key on key down returns false, so it continues through normal
                    // processing.
                    if (Actions != null && down == false && Actions.PerformAction(key) == true)
                    {
                        return true;
                    }
                    return false;
            }

            return true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            _pressedKey = e.KeyData;

            if (ProcessKey(e.KeyData, true) == true)
            {
                e.Handled = true;
            }

            if (!e.Handled)
            {
                base.OnKeyDown(e);
            }
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Releasing a different key combination from the one pressed is not passed to
            // ProcessKey.
            if (_pressedKey == e.KeyData && ProcessKey(e.KeyData, false) == true)
            {
                e.Handled = true;
            }

            _pressedKey = Keys.None;

            if (!e.Handled)
            {
                base.OnKeyUp(e);
            }
        }


        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (ProcessKey(keyData, true) == true) { return true; }
            return base.ProcessDialogKey(keyData);
        }


        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Command-key processing sees keys before OnKeyDown, and returning true stops further
            // handling, so arrow scrolling happens at this stage.
            if (ProcessKey(keyData, true) == true) { return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        #endregion


        /// <summary>
        /// Guards against feedback: false while code sets scrollbar values itself.
        /// </summary>
        private bool _enableScroll = true;

        private void Scrollbar_ValueChanged(object sender, EventArgs e)
        {
            // User scrolling moves the graph center to the bar values; a disabled bar keeps the
            // current coordinate on its axis.
            if (!_enableScroll)
            {
                return;
            }

            Point graphCenter = new Point(
                horizontalScrollbar.Enabled == true ? horizontalScrollbar.Value : GraphCenter.X,
                verticalScrollbar.Enabled == true ? verticalScrollbar.Value : GraphCenter.Y);

            if (!GraphCenter.Equals(graphCenter))
            {
                // The guard stays down while recentering, so any bar updates that follow do not
                // re-enter this handler.
                _enableScroll = false;
                try
                {
                    GraphCenter = graphCenter;
                    Redraw();
                }
                finally
                {
                    _enableScroll = true;
                }
            }
        }


        private void UpdateScrollbar(ScrollBar bar, int minValue, int maxValue, int value, int thumbSize)
        {
            // Sets a bar so its range covers min..max and its value is the current center. The
            // range is widened to include the value, so a center outside the graph can still be
            // shown: bounds 0..400 with center 450 give range 0..450.
            if (value < minValue) { minValue = value; }
            if (value > maxValue) { maxValue = value; }

            // An empty range disables the bar instead of setting equal limits.
            if (minValue >= maxValue)
            {
                if (bar.Enabled)
                {
                    bar.Enabled = false;
                }
            }
            else
            {
                // don't let scrollbar flicker on sensitive methods when bar limits stay the same
                if (bar.Minimum != minValue || bar.Maximum != maxValue || bar.Value != value)
                {
                    // parameter ordering is important to avoid exceptions while intermediately setting values;
                    // Value comes last, as Mono's ScrollBar moves Value to Minimum when the limits change
                    bar.Minimum = Int32.MinValue;
                    bar.Maximum = Int32.MaxValue;
                    bar.Minimum = minValue;
                    bar.Maximum = maxValue;
                    bar.Value = value;
                }

                if (bar.Enabled == false)
                {
                    bar.Enabled = true;
                }

                bar.Invalidate();
            }
        }


        protected void UpdateScrollbars()
        {
            // Bar ranges are the graph bounds and values are the GraphCenter coordinates. Scroll
            // feedback is suspended meanwhile, and the Scrollbars dirty bit is cleared even if
            // setting a bar throws.
            _enableScroll = false;
            try
            {
                if (Connector.Graph == null)
                {
                    verticalScrollbar.Enabled = false;
                    horizontalScrollbar.Enabled = false;
                }
                else
                {
                    Rectangle bounds = Connector.Graph.Bounds;
                    UpdateScrollbar(horizontalScrollbar, bounds.Left, bounds.Right, GraphCenter.X, SystemInformation.HorizontalScrollBarThumbWidth);
                    UpdateScrollbar(verticalScrollbar, bounds.Top, bounds.Bottom, GraphCenter.Y, SystemInformation.VerticalScrollBarThumbHeight);
                }
            }
            finally 
            {
                _enableScroll = true;
                SetDirtyBit(FrameDirtyBit.Scrollbars, false);
            }
        }


        public Point PointToGraph(Point p)
        {
            // Converts a viewport pixel to graph coordinates.
            return ViewportCoordinateToGraphCoordinate(p);
        }


        private void SetGraphCenterWithoutUpdate(Point value)
        {
            // Writes straight to the connector field; used from the Relax position updater.
            _connector.GraphCenter = value;
        }


        protected Point GraphCenter
        {
            get
            {
                // Stored in the connector. Writes go to the _connector field, so a connector must
                // be assigned before the center is set.
                return Connector.GraphCenter;
            }
            set
            {
                _connector.GraphCenter = value;
            }
        }


        /// <summary>
        /// Find the smallest coordinates amongst nodes in <see cref="Graph"/> and shift them
        /// by subcoordinates against zeros while maintaining their relative position. If any
        /// node is moved, modification of view center is made to hold paint area.
        /// </summary>
        private void NormalizePositionsWithoutUpdate()
        {
            // find lower graph coordinates
            Point change = Connector.Graph.NormalizePositions();

            // recenter the viewport if changed according to negative coordinates added
            Point graphCenter = _connector.GraphCenter;
            // Shifting the center by the same amount as the nodes keeps them at the same place on
            // screen.
            graphCenter.X += change.X;
            graphCenter.Y += change.Y;
            _connector.GraphCenter = graphCenter;
        }


        /// <summary>
        /// Find the smallest coordinates amongst nodes in <see cref="Graph"/> and shift them
        /// by subcoordinates against zeros while maintaining their relative position. Vieport
        /// center is changed to maintained the view.
        /// </summary>
        public void NormalizePositions()
        {
            // The public variant also refreshes the scrollbars and repaints.
            NormalizePositionsWithoutUpdate();

            UpdateScrollbars();
            Redraw();
        }


        protected Point PictureCenter
        {
            // GraphCenter under the zoom matrix; the viewport conversions anchor on it.
            get { return GraphCoordinateToPictureCoordinate(GraphCenter); }
        }


        protected Rectangle ViewportBounds
        {
            get
            {
                // Client area minus the thickness of the docked scrollbars: a 420 x 320 client
                // with 20-pixel bars gives 400 x 300.
                Rectangle rect = ClientRectangle;
                return new Rectangle(
                    rect.Left,
                    rect.Top,
                    rect.Width - verticalScrollbar.Width,
                    rect.Height - horizontalScrollbar.Height);
            }
        }


        protected Point ViewportCenter
        {
            get { return Center(ViewportBounds); }
            set
            {
                // Setting moves the view by the pixel difference from the current center,
                // converted to graph units: at zoom 2, 10 pixels right moves GraphCenter 5 units
                // right.
                Point oldCenter = ViewportCenter;
                Size diff = new Size(value.X - oldCenter.X, value.Y - oldCenter.Y);
                diff = ViewportDistanceToGraphDistance(diff);
                GraphCenter = new Point(GraphCenter.X + diff.Width, GraphCenter.Y + diff.Height);

                UpdateScrollbars();
                Redraw();
            }
        }


        protected Matrix Transform
        {
            get { return pTransform; }
            set
            {
                // the value will not be used externally, so clone it:
                pTransform = value.Clone();
                pInvertedTransform = value.Clone();
                pInvertedTransform.Invert();

                if (Connector.Graph != null)
                {
                    UpdateScrollbars();
                    Redraw();
                }
            }
        }




        protected float Zoom
        {
            get
            {
                // Stored in the connector; the Zoom branch of ConnectorChanged rebuilds Transform
                // from it.
                return Connector.Zoom;
            }
            set
            {
                _connector.Zoom = value;
            }
        }


        protected Point GraphCoordinateToPictureCoordinate(Point p)
        {
            // Applies the forward matrix: at zoom 2, graph (10, 5) maps to picture (20, 10).
            Point[] points = new Point[1] { p };
            pTransform.TransformPoints(points);
            return points[0];
        }



        protected Size GraphDistanceToPictureDistance(Size d)
        {
            // Sizes go through the same matrix as points; with the pure scale matrix this
            // multiplies width and height by the zoom.
            Point p = new Point(d.Width, d.Height);
            p = GraphCoordinateToPictureCoordinate(p);
            return new Size(p.X, p.Y);
        }



        protected Rectangle GraphRectToPictureRect(Rectangle r)
        {
            // The corner goes through the point mapping and the extent through the distance
            // mapping.
            return new Rectangle(
                GraphCoordinateToPictureCoordinate(new Point(r.Left, r.Top)),
                GraphDistanceToPictureDistance(new Size(r.Width, r.Height)));
        }


        protected Rectangle PictureRectToGraphRect(Rectangle r)
        {
            return new Rectangle(
                PictureCoordinateToGraphCoordinate(new Point(r.Left, r.Top)),
                PictureDistanceToGraphDistance(new Size(r.Width, r.Height)));
        }


        protected Rectangle PictureRectToViewportRect(Rectangle r)
        {
            return new Rectangle(
                PictureCoordinateToViewportCoordinate(new Point(r.Left, r.Top)),
                PictureDistanceToViewportDistance(new Size(r.Width, r.Height)));
        }


        protected Rectangle ViewportRectToPictureRect(Rectangle r)
        {
            return new Rectangle(
                ViewportCoordinateToPictureCoordinate(new Point(r.Left, r.Top)),
                ViewportDistanceToPictureDistance(new Size(r.Width, r.Height)));
        }


        protected Rectangle GraphRectToViewportRect(Rectangle r)
        {
            return PictureRectToViewportRect(GraphRectToPictureRect(r));
        }


        protected Rectangle ViewportRectToGraphRect(Rectangle r)
        {
            return PictureRectToGraphRect(ViewportRectToPictureRect(r));
        }


        protected Point PictureCoordinateToGraphCoordinate(Point p)
        {
            // Inverse mapping: at zoom 2, picture (20, 10) returns to graph (10, 5).
            // TransformPoints rounds to integer Points.
            Point[] points = new Point[1] { p };
            pInvertedTransform.TransformPoints(points);
            return points[0];
        }


        protected Size PictureDistanceToGraphDistance(Size d)
        {
            Point p = new Point(d.Width, d.Height);
            p = PictureCoordinateToGraphCoordinate(p);
            return new Size(p.X, p.Y);
        }


        protected Point ViewportCoordinateToPictureCoordinate(Point p)
        {
            // Viewport center and picture center correspond: with viewport center (200, 150) and
            // picture center (200, 100), viewport (0, 0) maps to picture (0, -50).
            Point pc = PictureCenter;
            Point vc = ViewportCenter;

            return new Point(
                p.X - vc.X + pc.X,
                p.Y - vc.Y + pc.Y);
        }


        protected Size ViewportDistanceToPictureDistance(Size d)
        {
            return d; // scolling does not affect this method
        }


        protected Size PictureDistanceToViewportDistance(Size d)
        {
            return d; // scolling does not affect this method
        }


        protected Point PictureCoordinateToViewportCoordinate(Point p)
        {
            // Inverse of ViewportCoordinateToPictureCoordinate; picture (0, 0) gives the offset
            // DoPaint uses.
            Point pc = PictureCenter;
            Point vc = ViewportCenter;

            return new Point(
                p.X - pc.X + vc.X,
                p.Y - pc.Y + vc.Y);
        }


        protected Point ViewportCoordinateToGraphCoordinate(Point p)
        {
            return PictureCoordinateToGraphCoordinate(ViewportCoordinateToPictureCoordinate(p));
        }


        protected Size ViewportDistanceToGraphDistance(Size d)
        {
            return PictureDistanceToGraphDistance(ViewportDistanceToPictureDistance(d));
        }


        protected Point MouseCoordinateToGraphCoordinate(Point p)
        {
            // Mouse coordinates are client pixels, the same as viewport coordinates.
            return ViewportCoordinateToGraphCoordinate(p);
        }


        protected Size MouseDistanceToGraphDistance(Size d)
        {
            return ViewportDistanceToGraphDistance(d);
        }


        private Image GetOffscreenBitmap(Graphics pixelFormatSource)
        {
            // Reuses the bitmap while it is at least as large as the client area, so it only ever
            // grows. The pixel format comes from the paint Graphics.
            Size s = ClientSize;

            if (_offscreenBitmap != null)
            {
                if (_offscreenBitmap.Width >= s.Width && _offscreenBitmap.Height >= s.Height)
                {
                    return _offscreenBitmap;
                }

                _offscreenBitmap.Dispose();
                _offscreenBitmap = null;
            }

            _offscreenBitmap = new Bitmap(s.Width, s.Height, pixelFormatSource);
            return _offscreenBitmap;
        }


        /// <summary>
        /// The background is filled in OnPaint, or by Clear on the offscreen bitmap, so the system
        /// background pass is skipped.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // avoid flickering by drawing background where needed, inside OnPaint
        }


        private void DoPaint(Graphics canvas, PaintEventArgs e)
        {
            // Paints the graph in viewport pixels, then the overlay and rubber band, and records a
            // frame. Nothing is drawn, counted or cleared when no graph is shown.
            if (Connector.Graph != null)
            {
                // The original transform is kept for the overlay and disposed at the end.
                Matrix old = canvas.Transform;

                // scoot paint area to center of the viewport, and then transform with zoom offseting
                Matrix T = new Matrix();
                Point shift = PictureCoordinateToViewportCoordinate(new Point(0, 0));
                T.Translate(shift.X, shift.Y);
                // Multiply prepends by default, so points are scaled by the zoom first and then
                // shifted by the viewport offset, mapping graph coordinates straight to pixels.
                T.Multiply(pTransform);
                canvas.Transform = T;

                // indicate graph area
                {
                    Pen pen = new Pen(Color.Silver);
                    // Silver outline of the graph bounds.
                    canvas.DrawRectangle(pen, Connector.Graph.Bounds);
                    pen.Dispose();
                }

                SmoothingMode graphSmoothingMode = Connector.Graph.SmoothingMode;
                if (SmoothingMode != null)
                {
                    // The override applies only during PaintTo; the graph's own mode is restored
                    // afterwards.
                    Connector.Graph.SmoothingMode = SmoothingMode.Value;
                }
                // Only the graph area visible in the viewport is passed as the paint region.
                Connector.Graph.PaintTo(canvas, ViewportRectToGraphRect(ViewportBounds), GraphDrawingMode.Default, SelectedNodes);
                Connector.Graph.SmoothingMode = graphSmoothingMode;

                SelectingActivityDescriptor selectingDescriptor = null;

                if (PaintControlOverlay != null)
                {
                    // The overlay draws in viewport pixels, so the original transform is restored
                    // for it.
                    canvas.Transform = old;
                    PaintControlOverlayEventArgs paintArgs = new PaintControlOverlayEventArgs(
                        canvas,
                        Font,
                        ViewportBounds, -1, DrawItemState.None,
                        GetMovingDescriptor(),
                        GetSelectingDescriptor());

                    PaintControlOverlay(this, paintArgs);

                    // If the overlay returns a selection descriptor without handling it, the
                    // default dashed rectangle is drawn, back in graph coordinates.
                    if (paintArgs.SelectingDescriptor != null && paintArgs.Handled == false)
                    {
                        selectingDescriptor = paintArgs.SelectingDescriptor;
                        canvas.Transform = T;
                    }
                }
                else if (CanGetSelectingDescriptor())
                {
                    selectingDescriptor = GetSelectingDescriptor();
                }

                if (selectingDescriptor != null)
                {
                    Pen pen = new Pen(Graph.HighlightBackColor, 1);
                    pen.DashStyle = DashStyle.Dash;

                    canvas.DrawRectangle(pen, selectingDescriptor.GraphSelector);

                    pen.Dispose();
                }

                T.Dispose();
                old.Dispose();

                // Each completed paint counts as a frame and clears the Canvas dirty bit, which
                // starts a new throttle interval.
                _frameCounter.Update();
                SetDirtyBit(FrameDirtyBit.Canvas, false);
            }
        }



        protected override void OnPaint(PaintEventArgs e)
        {
            // The offscreen path renders the whole client area into the bitmap and copies just the
            // clipped region; the direct path fills the clip with BackColor and paints.
            if (UseOffscreenBitmap)
            {
                Image bmp = GetOffscreenBitmap(e.Graphics);

                using (Graphics graphics = Graphics.FromImage(bmp))
                {
                    graphics.Clear(BackColor);
                    DoPaint(graphics, e);
                }

                Rectangle rc = e.ClipRectangle;

                // SourceCopy with no smoothing copies the bitmap pixels unchanged, favoring speed.
                e.Graphics.CompositingMode = CompositingMode.SourceCopy;
                e.Graphics.CompositingQuality = CompositingQuality.HighSpeed;
                e.Graphics.PixelOffsetMode = PixelOffsetMode.None;
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Default;

                // The same rectangle serves as source and destination, because the bitmap and the
                // control share pixel coordinates.
                e.Graphics.DrawImage(bmp, rc, rc, GraphicsUnit.Pixel);
            }
            else
            {
                using (SolidBrush background = new SolidBrush(BackColor))
                {
                    e.Graphics.FillRectangle(background, e.ClipRectangle);
                }

                DoPaint(e.Graphics, e);
            }
        }
    }
}
