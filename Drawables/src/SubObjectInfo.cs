/*
 * Stores one sub-object's integer offsets and counts plus three lists of vectors and indices,
 * exposing each through a read-write property with no checks or derived values.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;

namespace Drawables
{
    public class SubObjectInfo
    {
        private int _offset, _startIndex, _numVertices, _indexCount, _numPrimitives;
        /// <summary>
        /// The constructor replaces these empty lists with its arguments, so a null argument leaves
        /// the property null.
        /// </summary>
        List<Vector3> partVertices = new List<Vector3>();
        List<Vector3> basevertices = new List<Vector3>();
        List<int> indices = new List<int>();

        /// <summary>
        /// Argument order puts indexCount before numVertices, unlike the field order, so positional
        /// calls must follow this signature. Lists are kept by reference, so the caller and this
        /// object see each other's changes.
        /// </summary>
        public SubObjectInfo(int offset, int startIndex, int indexCount, int numVertices, int numPrimitives,
            List<Vector3> partvertices, List<int> indices, List<Vector3> basevertices)
        {
            this.Basevertices = basevertices;
            this.Indices = indices;
            this._indexCount = indexCount;
            this._offset = offset;
            this._startIndex = startIndex;
            this._numVertices = numVertices;
            this._numPrimitives = numPrimitives;
            this.Partvertices = partvertices;
        }

        public int Offset
        {
            get { return this._offset; }
            set { this._offset = value; }
        }

        public int StartIndex
        {
            get { return this._startIndex; }
            set { this._startIndex = value; }
        }

        public int NumVertices
        {
            get { return this._numVertices; }
            set { this._numVertices = value; }
        }

        public int NumPrimitives
        {
            get { return this._numPrimitives; }
            set { this._numPrimitives = value; }
        }

        public List<Vector3> Partvertices
        {
            get { return this.partVertices; }
            set { this.partVertices = value; }
        }

        public int IndexCount
        {
            get { return this._indexCount; }
            set { this._indexCount = value; }
        }

        /// <summary>
        /// Setters swap the whole list reference rather than copying contents.
        /// </summary>
        public List<int> Indices
        {
            get { return this.indices; }
            set { this.indices = value; }
        }

        public List<Vector3> Basevertices
        {
            get { return basevertices; }
            set { basevertices = value; }
        }
    }
}
