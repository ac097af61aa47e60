/*
 * Stores per-graph settings that are kept apart from the data: saved node positions keyed by each
 * atom's URI, and an optional initializer callback run at a given stage. SetPosition fills the
 * dictionary and GetPosition reads it back, giving null when nothing was stored. IsEmpty lets
 * callers skip the configuration when neither positions nor an initializer exist. Dispose clears
 * and drops the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using Quest.Atomic;
using Quest.Atomic.Graph2D;

namespace Quest.Atomic.Graph2D
{
    public class GraphBuilderConfiguration : IDisposable
    {
        /// <summary>
        /// Stages at which the initializer is called.
        /// Post:   After the graph has been unpacked.
        /// </summary>
        public enum Stage 
        {
            /// <summary>
            /// Invoked after the graph has been unpacked.
            /// </summary>
            Post
        };

        public delegate void InitializationHandler(GraphBuilder builder, Database data, Stage stage);

        private Dictionary<string, AtomConfiguration> _items;
        /// <summary>
        /// Set to false by the first SetPosition and never set back to true, so GetPosition can
        /// skip the lookup until a position exists.
        /// </summary>
        private bool _isEmpty;

        public InitializationHandler Initializer;

        public GraphBuilderConfiguration()
        {
            this._items = new Dictionary<string, AtomConfiguration>();
            this._isEmpty = true;
        }


        public bool IsEmpty
        {
            // True only while no position has ever been stored and no initializer is attached.
            get { return this._isEmpty && this.Initializer == null; }
        }


        /// <summary>
        /// Does nothing when no initializer is attached, so callers need no null check of their
        /// own.
        /// </summary>
        public void Initialize(GraphBuilder builder, Database data, Stage stage)
        {
            if (this.Initializer == null) { return; }
            this.Initializer(builder, data, stage);
        }



        public void SetPosition(IAtom atom, Point position)
        {
            if (atom == null) { return; }
            // Positions are keyed by AtomLinkInfo.AtomUri, so two atom objects with the same URI
            // share one position; an atom with a null key is ignored.
            string hashKey = GetAtomHashKey(atom);
            if (hashKey == null) { return; }

            // Removing first makes this a replace, since Add alone throws when the key already
            // exists.
            _items.Remove(hashKey);
            _items.Add(hashKey, new AtomConfiguration() { Position = position });
            _isEmpty = false;
        }

        public Point? GetPosition(IAtom atom)
        {
            if (_isEmpty) { return null; }
            string hashKey = GetAtomHashKey(atom);
            if (hashKey == null) { return null; }

            AtomConfiguration config;
            if (this._items.TryGetValue(hashKey, out config))
            {
                return config.Position;
            }
            return null;
        }

        private class AtomConfiguration
        {
            public Point? Position;
        }

        private static string GetAtomHashKey(IAtom atom)
        {
            return AtomLinkInfo.AtomUri(atom);
        }

        #region IDisposable Members

        public void Dispose()
        {
            if (_items != null)
            {
                _items.Clear();
                _items = null;
            }
        }

        #endregion
    }
}
