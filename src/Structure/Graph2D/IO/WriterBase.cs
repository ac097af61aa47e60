using System.Drawing;

namespace Structure.Graph2D.IO
{
    /// <summary>
    /// Base of the graph writers. The public IWriter calls go to the Do... members; Write also
    /// works without Open, and Dispose closes.
    /// </summary>
    public abstract class WriterBase : IWriter
    {
        protected enum OpenState
        {
            Closed,
            Opened
        }

        protected OpenState openState;

        private Bitmap _canvasImage;
        private Graphics _canvas;

        /// <summary>
        /// A graphics to measure text with, made on first use and released on close.
        /// </summary>
        protected Graphics Canvas
        {
            get
            {
                if (_canvas == null)
                {
                    _canvasImage = new Bitmap(1, 1);
                    _canvas = Graphics.FromImage(_canvasImage);
                }
                return _canvas;
            }
        }

        public void Open(GraphHeader header)
        {
            DoOpen(header);
            openState = OpenState.Opened;
        }

        public void Write(Node item)
        {
            DoWrite(item);
        }

        public void Write(Edge item)
        {
            DoWrite(item);
        }

        public void Close()
        {
            DoClose();
        }

        public void Dispose()
        {
            Close();
        }

        protected virtual void DoOpen(GraphHeader header)
        {
        }

        protected abstract void DoWrite(Node item);

        protected abstract void DoWrite(Edge item);

        protected virtual void DoClose()
        {
            if (_canvas != null)
            {
                _canvas.Dispose();
                _canvasImage.Dispose();
                _canvas = null;
            }
            openState = OpenState.Closed;
        }
    }
}
