using System;
using System.Collections.Generic;
using BulletPhysics;
using BulletXNA.BulletCollision;
using BulletXNA.BulletDynamics;
using EngineCoreData.Resource;
using Interfaces;
using Microsoft.Xna.Framework;

namespace EngineCoreData.GameObject
{
    /// <summary>
    /// A node of the scene: a named object with an id and a world transform.
    /// </summary>
    public class DrawableNode : IDrawableNode
    {
        public virtual bool IsSpawned { get; set; }
        public virtual bool HideFromEditorTree { get; set; }
        public string Name { get; set; }
        public ushort ID { get; set; }
        public Matrix WorldTransform { get; set; } = Matrix.Identity;

        public Vector3 Translation
        {
            get { return WorldTransform.Translation; }
            set
            {
                var world = WorldTransform;
                world.Translation = value;
                WorldTransform = world;
            }
        }

        /// <summary>
        /// Raised when the editor picks this node, with what was picked (for a picking sphere, its
        /// BulletCollideInfo).
        /// </summary>
        public event ObjectSelectedDelegate ObjectSelected;

        public virtual void Initialize() { }

        public virtual void Dispose() { }

        public void Draw(IRenderTracer renderTracer)
        {
            OnDraw(ref renderTracer);
        }

        protected virtual void OnDraw(ref IRenderTracer renderTracer) { }

        public void OnSelect(object sender)
        {
            ObjectSelected?.Invoke(sender);
        }
    }

    /// <summary>
    /// A model in the scene: its model data, save and restore, and its collision bodies.
    /// </summary>
    public abstract class CoreModel : DrawableNode
    {
        protected ModelData modelData;
        protected Matrix[] boneTransforms;
        // Whether extrusions use the model's up vector and creation normal; nothing sets them.
        protected bool UseModelInWorldUp;
        protected bool _useWorldCreationNormal;

        public ModelData ModelData
        {
            get { return modelData; }
        }

        public DataDescription ModelDescription { get; set; }

        /// <summary>
        /// The collision bodies made from the model data, in the physics world while they are here.
        /// </summary>
        public List<RigidBody> BulletCollide { get; } = new List<RigidBody>();

        public Vector3 Up
        {
            get { return WorldTransform.Up; }
        }

        public abstract Type DataClassificationType { get; }
        public abstract IEdit GetEditModifier();
        public abstract object Clone();
        public abstract object Clone(bool isReference);
        public abstract object CreateObject(SerializableDictionary<object, object> serializeBag, IResourceManager resourceManager, SceneRoots sceneRoots);
        public abstract bool SerializeOjects(out SerializableDictionary<object, object> serializeBag, out Type[] xmlTypes);

        public void BindModel(ModelData data)
        {
            modelData = data;
        }

        public void SetupLocalBoneTransforms()
        {
            modelData.Model.CopyBoneTransformsTo(modelData.BoneTransforms);
            modelData.BoneTransforms.CopyTo(boneTransforms, 0);
        }

        /// <summary>
        /// Replaces the collision bodies with one static triangle-mesh body per triangle array of
        /// the model data, at the model's world transform.
        /// </summary>
        public void GenerateBulletBVHCollission()
        {
            RemoveBulletCollide();
            var world = WorldTransform;
            foreach (var arrays in modelData.TriangleIndexVertexArrays)
            {
                foreach (var array in arrays)
                {
                    var body = BasicSimulation.LocalCreateRigidBody(0f, ref world, new BvhTriangleMeshShape(array, true, true), false, CollisionFilterGroups.StaticFilter, CollisionFilterGroups.AllFilter);
                    body.SetUserPointer(this);
                    BasicSimulation.DynamicsWorld.AddRigidBody(body);
                    BulletCollide.Add(body);
                }
            }
        }

        /// <summary>
        /// The editor's fast property access; nothing in this library reads it.
        /// </summary>
        protected void BuildFastProperties() { }

        public override void Dispose()
        {
            RemoveBulletCollide();
            base.Dispose();
        }

        private void RemoveBulletCollide()
        {
            foreach (var body in BulletCollide)
                BasicSimulation.RemoveRigidBody(body);
            BulletCollide.Clear();
        }
    }

    /// <summary>
    /// A model loaded by content name through the resource manager.
    /// </summary>
    public class CoreAnimatedModel
    {
        private readonly string _path;
        private readonly IResourceManager _resourceManager;

        public CoreAnimatedModel(string path, DataDescription description, IResourceManager resourceManager)
        {
            _path = path;
            ModelDescription = description;
            _resourceManager = resourceManager;
        }

        public DataDescription ModelDescription { get; private set; }
        public ModelData ModelData { get; private set; }

        public void Initialize()
        {
            ModelData = new ModelData { Model = _resourceManager.LoadModel(_path) };
        }
    }
}
