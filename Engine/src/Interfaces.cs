using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Editor.Controls3D;
using EngineCoreData.Resource;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Interfaces
{
    /// <summary>
    /// The camera a pick ray or screen measure is taken with.
    /// </summary>
    public class ObjectCreationParms
    {
        public Viewport vp;
        public Matrix projMat;
        public Matrix viewMat;
    }

    public interface ICoreResourceEffect
    {
        Effect Effect { get; }
    }

    /// <summary>
    /// A model's edit modifier: the editor hands it its mouse input between BeginEdit and EndEdit.
    /// </summary>
    public interface IEdit
    {
        void BeginEdit(ISpecEditor specEditor);
        void EndEdit(ISpecEditor specEditor);
        void OnMouseClick(MouseButtons buttonState, Vector2 mousePos);
        void OnMouseUp(MouseButtons buttonState, Vector2 mousePos);
        void OnMouseMove(MouseButtons buttonState, Vector2 mousePos);
        object GetInterface();
    }

    /// <summary>
    /// A node of the scene tree; the renderer draws it every frame it is in the tree.
    /// </summary>
    public interface IDrawableNode
    {
        void Draw(IRenderTracer renderTracer);
        void Dispose();
    }

    public interface IModelPartsMaterialData { }

    /// <summary>
    /// The editor that hosts an edit modifier. It belongs to the editor, the caller of this
    /// library, and hands itself in to BeginEdit.
    /// </summary>
    public interface ISpecEditor
    {
        ModelViewerControl ModelViewerControl { get; }
        Transform CurSelectedModel { get; }
    }

    /// <summary>
    /// The camera and device of the pass being drawn.
    /// </summary>
    public interface IRenderTracer
    {
        Matrix View { get; }
        Matrix Projection { get; }
        Viewport Viewport { get; }
        object Camera { get; }
        GraphicsDevice Device { get; }
    }

    public interface IEffectMaterialPropertyBag
    {
        Dictionary<string, object> PropertyList { get; }
        IEffectMaterialPropertyBag ClonePropertyBag();
    }

    public interface IResourceManager
    {
        EffectMaterialResource LoadEffectMaterial(string name);
        Model LoadModel(string path);
    }

    public interface IListChangedNotify
    {
        void Notify(object sender);
    }

    /// <summary>
    /// Process-wide locks of the physics, update and page-flip threads. Whoever takes more than
    /// one takes them in this order.
    /// </summary>
    public static class VTLock
    {
        public static readonly Mutex _mutexBulletThread = new Mutex();
        public static readonly Mutex _mutexUpdateThread = new Mutex();
        public static readonly Mutex _mutexPageFlip = new Mutex();
    }

    [Serializable]
    public class DataDescription
    {
        public string ModelFilePath { get; set; }
        public bool NoCollisionBatch { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    [Serializable]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue> { }

    [Serializable]
    public class SerializableGenericList<T> : List<T> { }

    /// <summary>
    /// The roots a restored object is added to.
    /// </summary>
    public class SceneRoots
    {
        public SceneNode WorldRoot { get; set; }
    }

    /// <summary>
    /// A scene root: it draws its children in the order they were added.
    /// </summary>
    public class SceneNode
    {
        private readonly List<IDrawableNode> _children = new List<IDrawableNode>();

        public IDrawableNode[] Children
        {
            get { lock (_children) return _children.ToArray(); }
        }

        public void AddChild(IDrawableNode child)
        {
            lock (_children) _children.Add(child);
        }

        public void RemoveChild(IDrawableNode child)
        {
            lock (_children) _children.Remove(child);
        }

        public void Draw(IRenderTracer renderTracer)
        {
            foreach (var child in Children)
                child.Draw(renderTracer);
        }
    }

    /// <summary>
    /// Keeps object ids unique across the process.
    /// </summary>
    public static class IDGenerator
    {
        private static readonly Dictionary<ushort, IDrawableNode> Owners = new Dictionary<ushort, IDrawableNode>();

        /// <summary>
        /// Returns id when it is free or already this node's, else the next free one (0 is never
        /// given), and records it for the node.
        /// </summary>
        public static ushort FixID(ref ushort id, IDrawableNode node)
        {
            lock (Owners)
            {
                while (id == 0 || (Owners.TryGetValue(id, out var owner) && owner != node))
                    id++;
                Owners[id] = node;
                return id;
            }
        }
    }

    public delegate void ObjectSelectedDelegate(object sender);

    /// <summary>
    /// A curve of keyed values, as MonoGame's Curve has it.
    /// </summary>
    public interface ICurve
    {
        CurveKeyCollection Keys { get; }
        float Evaluate(float position);
        void ComputeTangents(CurveTangent tangentInType, CurveTangent tangentOutType);
    }
}

namespace Interfaces.Attributes
{
    /// <summary>
    /// Tells the property grid to show a slider from min to max for the property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SliderVisibilityAttribute : Attribute
    {
        public SliderVisibilityAttribute(bool visible, float min, float max, float step)
        {
            Visible = visible;
            Min = min;
            Max = max;
            Step = step;
        }

        public bool Visible { get; private set; }
        public float Min { get; private set; }
        public float Max { get; private set; }
        public float Step { get; private set; }
    }
}
