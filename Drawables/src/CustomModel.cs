/*
 * Abstract base for models built in code from a point list. It holds the vertex array, the GPU
 * vertex and index buffers, per-node render state, culling bounds and primitive counts, which
 * subclasses fill in through SetupModelData and SetupCollisionData. The public Vertices list and
 * the Rebuild flag are what the point editor from GetEditModifier copies, edits and writes back
 * before calling Initialize again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Stream = System.IO.Stream;
using BasicEffect = Microsoft.Xna.Framework.Graphics.BasicEffect;
using Effect = Microsoft.Xna.Framework.Graphics.Effect;
using BPEffect = Interfaces.ICoreResourceEffect;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Vector4 = Microsoft.Xna.Framework.Vector4;
using Vector3 = Microsoft.Xna.Framework.Vector3;
using Vector2 = Microsoft.Xna.Framework.Vector2;
using EngineCoreData;
using EngineCoreData.GameObject;
using Interfaces;
using EngineCoreData.Resource;
using PinballShared;

namespace Drawables
{
    public abstract class CustomModel : CoreModel
    {

        protected ModelSubEdit modelSubEdit;
        //Stats
        protected static float LocalCullingSphereRadius;
        /// <summary>
        /// Creates the editor on the first request and returns the same instance afterwards, so
        /// repeated calls share one editor and its single selection subscription.
        /// </summary>
        public override IEdit GetEditModifier()
        {
            if (modelSubEdit == null)
            {
                modelSubEdit = new ModelSubEdit(this);
                
            }
            return modelSubEdit;
        }

        /// <summary>
        /// Static, so the device and the vertex declaration below are shared by every instance of
        /// every subclass rather than held per model.
        /// </summary>
        protected static GraphicsDevice _device;

        // Buffer data
        protected static VertexDeclaration _vertexDecl;
        
        
        abstract public ShaftVertexFormat[] Vtx { get; }

        protected ShaftVertexFormat[] _vtx;
        internal VertexBuffer GpuVertexBuffer;
        protected IndexBuffer _indexBuffer;

        /// <summary>
        /// Both dictionaries are keyed per drawable node, and the concurrent type allows them to be
        /// reached from more than one thread.
        /// </summary>
        protected ConcurrentDictionary<IDrawableNode, bool> _normalsPassDidRender;
        protected ConcurrentDictionary<IDrawableNode, IModelPartsMaterialData[]> _renderBags;

        private BoundingSphere _cullingSphere;
        protected BoundingBox _cullingBox;

        protected int numPrimitives;
        protected int numVertices;

        abstract protected void SetupCollisionData();
        abstract protected void SetupModelData();

        /// <summary>
        /// Control points of the model; the editor works on its own copy and replaces this list's
        /// contents only when a drag is committed on mouse-up.
        /// </summary>
        public List<Vector3> Vertices = new List<Vector3>();
        private Vector3 _CreationScale = Vector3.One;
        private Vector3 _CreationNormal  = Vector3.Up;

        public Vector3 CreationNormal
        {
            get { return _CreationNormal; }
            set { _CreationNormal = value; }
        }

        /// <summary>
        /// Set to true by the editor just before it calls Initialize on an edited model.
        /// </summary>
        private bool _Rebuild = false;

        public bool Rebuild
        {
            get { return _Rebuild; }
            set { _Rebuild = value; }
        }


        

        protected virtual void Init(GraphicsDevice device) { }
       

        public CustomModel() : base()
        {

        }
        
        
    }
}
