namespace Quest.Graph2D
{
    /// <summary>
    /// Specifies the way a node should be drawn.
    /// </summary>
    public class GraphDrawingMode
    {
        /// <summary>
        /// Normal on-screen drawing shows the selection and layout hints; PictureExport hides both.
        /// These are mutable shared instances.
        /// </summary>
        public static GraphDrawingMode Default = new GraphDrawingMode { DrawSelection = true, DrawLayoutHints=true };
        public static GraphDrawingMode PictureExport = new GraphDrawingMode { DrawSelection = false, DrawLayoutHints = false};

        public bool DrawSelection { get; set; }
        public bool DrawLayoutHints { get; set; }
    }
}
