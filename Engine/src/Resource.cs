using System.Collections.Generic;
using BulletXNA.BulletCollision;
using Interfaces;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace EngineCoreData.Resource
{
    /// <summary>
    /// A loaded or built model with its materials, bounds and collision data.
    /// </summary>
    public class ModelData
    {
        protected bool _hasMaterialSpecs;

        public List<ModelPartsMaterialData> MaterialParts { get; } = new List<ModelPartsMaterialData>();
        public List<List<OptimizedBvh>> OptimizedBvhs { get; set; }
        public List<List<TriangleIndexVertexArray>> TriangleIndexVertexArrays { get; set; }
        public Model Model { get; set; }
        public Matrix[] BoneTransforms { get; set; }
        public BoundingBox MeshBoundingBox { get; set; }
        public List<List<BoundingBox>> MeshPartsBoundingBoxes { get; set; }
    }

    public delegate void BasicEffectDrawCallback(IRenderTracer renderTracer, IModelPartsMaterialData modelPartsData);

    /// <summary>
    /// One drawable part and its material. A part marked NoDeferred is drawn by its own
    /// BasicEffectDraw callback.
    /// </summary>
    public class ModelPartsMaterialData : IModelPartsMaterialData
    {
        public ModelPartsMaterialData(IDrawableNode owner)
        {
            Owner = owner;
        }

        /// <summary>
        /// A mesh part's material; the renderer here draws only NoDeferred parts, so the mesh, part
        /// and bone are not kept.
        /// </summary>
        public ModelPartsMaterialData(IDrawableNode owner, ModelMesh mesh, string effectName, string materialName, ModelMeshPart part, int lod, int boneIndex, int partIndex)
            : this(owner)
        {
        }

        public IDrawableNode Owner { get; private set; }
        public bool IsBasicEffect { get; set; }
        public bool NoDeferred { get; set; }
        public EffectMaterialResource EffectMaterialResource { get; set; }
        public IEffectMaterialPropertyBag MaterialPropertyBag { get; set; }

        public event BasicEffectDrawCallback BasicEffectDraw;

        internal void DrawBasicEffect(IRenderTracer renderTracer)
        {
            BasicEffectDraw?.Invoke(renderTracer, this);
        }
    }

    public class EffectMaterialResource
    {
        public EffectMaterial EffectMaterial { get; set; }
    }

    public class EffectMaterial
    {
        public IEffectMaterialPropertyBag PropertyBag { get; set; }
    }

    public class EffectMaterialPropertyBag : IEffectMaterialPropertyBag
    {
        public Dictionary<string, object> PropertyList { get; private set; } = new Dictionary<string, object>();

        public IEffectMaterialPropertyBag ClonePropertyBag()
        {
            return new EffectMaterialPropertyBag { PropertyList = new Dictionary<string, object>(PropertyList) };
        }
    }

    /// <summary>
    /// Loads content by name: effect materials (one per name, with an empty property bag) and
    /// models from the game's content folder.
    /// </summary>
    public class ContentResourceManager : IResourceManager
    {
        private readonly ContentManager _content;
        private readonly Dictionary<string, EffectMaterialResource> _materials = new Dictionary<string, EffectMaterialResource>();

        public ContentResourceManager(ContentManager content)
        {
            _content = content;
        }

        public EffectMaterialResource LoadEffectMaterial(string name)
        {
            lock (_materials)
            {
                if (!_materials.TryGetValue(name, out var material))
                {
                    material = new EffectMaterialResource { EffectMaterial = new EffectMaterial { PropertyBag = new EffectMaterialPropertyBag() } };
                    _materials.Add(name, material);
                }
                return material;
            }
        }

        public Model LoadModel(string path)
        {
            lock (_content)
                return _content.Load<Model>(path);
        }
    }
}
