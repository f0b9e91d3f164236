/*
 * Builds and rebuilds a pinball track piece by sweeping a cross-section profile along a 3D path
 * whose X, Y and Z coordinates are three separate curves, and saves or restores that piece through
 * a key/value bag. Editor property setters and key edits all lead to TraceShaftRebuild, which
 * locks three shared mutexes and calls Initialize. Initialize runs Init, which copies the Vertices
 * list into the curve key values, picks BuildWireRamp, BuildRamp or BuildGuide by Shape, and then
 * wraps the result in model data and, when BVH collision is on, collision bodies. The build
 * methods fill shared fields that SetupModelData and SetupCollisionData read afterwards: the GPU
 * buffers, the culling box, subObjectInfos and the per-mesh vertex and index lists. Vertices and
 * the three curves' key lists are kept index-aligned, and Keys holds one editable wrapper per
 * index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BulletXNA.BulletCollision;
using Interfaces;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PinballShared;
using System.ComponentModel;
using EngineCoreData;
using EngineCoreData.Tools;
using Xna.Tools;
using BoundingBox = Microsoft.Xna.Framework.BoundingBox;
using BoundingSphere = Microsoft.Xna.Framework.BoundingSphere;
using CovertEngineGUI;
using CurveKey = Microsoft.Xna.Framework.CurveKey;

namespace Drawables
{
    /// <summary>
    /// A placeable piece whose mesh is regenerated from its curves whenever a shape setting or a
    /// key changes; the ShapeType decides which profile is swept and which builder runs.
    /// </summary>
    public class Shaft : CustomModel
    {
        #region Properties

        /// <summary>
        /// Entry names in the bag that SerializeOjects writes and CreateObject reads, so both sides
        /// must use the same constant for a value. CloneNameSuffix is different: it is appended to
        /// a clone's Name exactly as written.
        /// </summary>
        private const string CloneNameSuffix = "CLONE_NAME_SUFFIX";
        private const string ShapeKey = "SHAPE_TYPE_KEY";
        private const string ModelDescriptionKey = "MODEL_DESCRIPTION_KEY";
        private const string NameKey = "NAME_KEY";
        private const string WorldTransformKey = "WORLD_TRANSFORM_KEY";
        private const string IdKey = "ID_KEY";
        private const string CurveXPositionsKey = "CURVE_X_POSITIONS_KEY";
        private const string CurveYPositionsKey = "CURVE_Y_POSITIONS_KEY";
        private const string CurveZPositionsKey = "CURVE_Z_POSITIONS_KEY";
        private const string CurveXValuesKey = "CURVE_X_VALUES_KEY";
        private const string CurveYValuesKey = "CURVE_Y_VALUES_KEY";
        private const string CurveZValuesKey = "CURVE_Z_VALUES_KEY";
        private const string WireScaleKey = "WIRE_SCALE_KEY";
        private const string StartScaleKey = "START_SCALE_KEY";
        private const string EndScaleKey = "END_SCALE_KEY";
        private const string StepsKey = "STEPS_KEY";
        private const string UseBvhCollisionKey = "USE_BVH_COLLISION_KEY";
        private const string RampStartCoverKey = "RAMP_START_COVER_KEY";
        private const string RampStartCoverOffsetKey = "RAMP_START_COVER_OFFSET_KEY";
        private const string RampStartCoverRangeKey = "RAMP_START_COVER_RANGE_KEY";

        /// <summary>
        /// Samples per curve key. Each main sweep asks ExtrudePointsAlongCurve for key count ×
        /// steps samples, so 6 keys at the default 10 give 60. The Steps setter keeps the value
        /// between 1 and 5000.
        /// </summary>
        private int steps = 10;
        /// <summary>
        /// One curve per coordinate. Key i of each curve holds one axis of path point i as its
        /// Value, and the builders evaluate all three at the same position to get a 3D point.
        /// </summary>
        private ExtendedCurve curveX;
        private ExtendedCurve curveY;
        private ExtendedCurve curveZ;

        private BoxShape m_boundingBox;

        protected int NumLoDs;
        protected int CurrentLod;

        private float[] scales;
        private int[] vertexStrides;

        /// <summary>
        /// Sets whether Ramp and Guide shapes add a second "cover" sweep. The offset and range feed
        /// that sweep; their setters clamp both to 0 to 1, and the range starts at 0.1.
        /// </summary>
        private bool rampStartCover;
        private float rampStartCoverOffset;
        private float rampStartCoverRange;

        /// <summary>
        /// Editor wrappers, one per key index. Initialize rebuilds them and subscribes each to
        /// OnKeyChanged.
        /// </summary>
        private List<CurveKeyHolder> _Keys;
        /// <summary>
        /// One entry per mesh part. The build methods clear and fill it, and SetupModelData turns
        /// each entry into a ModelMeshPart and a bounding box.
        /// </summary>
        private List<SubObjectInfo> subObjectInfos;
        /// <summary>
        /// Indexed [mesh][part], with only mesh 0 filled. Each part holds all centred vertex
        /// positions of the build and is passed, with the matching index lists, to
        /// BuildOptimizedBvhs.
        /// </summary>
        private List<List<List<Vector3>>> subObjectInfos_PerMesh;
        /// <summary>
        /// Laid out like subObjectInfos_PerMesh, [mesh 0][part], with each part's own index list.
        /// </summary>
        private List<List<List<int>>> indices;
        /// <summary>
        /// When true, SetupCollisionData generates BVH bodies and SetupModelData builds optimized
        /// BVHs. When false, the build methods give the removed centring offset to Translation.
        /// Every TraceShaftRebuild sets it to false.
        /// </summary>
        private bool _useBvhCollision;
        private ShapeType _shapeType;
        /// <summary>
        /// The start and end scales are passed to every main sweep. wirescale sizes the ellipse on
        /// which BuildWireRamp places its six wires and the radius of its cross rings.
        /// </summary>
        private Vector3 startCageScale;
        private Vector3 endCageScale;
        private Vector3 wirescale;

        /// <summary>
        /// Init maps Guide to BuildGuide(), Ramp to BuildRamp, WireRamp to BuildWireRamp and
        /// RubberBand to BuildGuide(true). Guide is the zero value, so a Shaft made with the
        /// parameterless constructor is a Guide.
        /// </summary>
        public enum ShapeType
        {
            Guide,
            Ramp,
            WireRamp,
            RubberBand,
        }

        /// <summary>
        /// The setter rebuilds only when the new value differs, so assigning the current value does
        /// no work. EndScale and WireScale follow the same rule.
        /// </summary>
        [DefaultValue("")]
        [Browsable(true)]
        [Bindable(true)]
        [Category("Shape Settings"), Description("Start Scale")]
        public Vector3 StartScale
        {
            get { return startCageScale; }
            set
            {
                var oldValue = startCageScale;
                startCageScale = value;
                if (oldValue != startCageScale)
                    TraceShaftRebuild();
            }
        }

        [DefaultValue("")]
        [Browsable(true)]
        [Bindable(true)]
        [Category("Shape Settings"), Description("End Scale")]
        public Vector3 EndScale
        {
            get { return endCageScale; }
            set
            {
                var oldValue = endCageScale;
                endCageScale = value;
                if (oldValue != endCageScale)
                    TraceShaftRebuild();
            }
        }

        [DefaultValue("")]
        [Browsable(true)]
        [Bindable(true)]
        [Category("Shape Settings"), Description("Wire Scale")]
        public Vector3 WireScale
        {
            get { return wirescale; }
            set
            {
                var oldValue = wirescale;
                wirescale = value;
                if (oldValue != wirescale)
                    TraceShaftRebuild();
            }
        }

        [DefaultValue("")]
        [Browsable(true)]
        [Bindable(true)]
        [Category("Shape Settings"), Description("Shape Type")]
        public ShapeType Shape
        {
            get { return _shapeType; }
            // Unlike the other shape settings, this setter rebuilds on every assignment, even of
            // the current value. Setting Shape therefore always regenerates the mesh and turns BVH
            // collision off.
            set
            {
                _shapeType = value;
                TraceShaftRebuild();
            }
        }

        /// <summary>
        /// Holds all three VTLock mutexes, taken in a fixed order (bullet, then update, then page
        /// flip), while Initialize replaces the buffers, model data and collision. Any code waiting
        /// on one of them is held back until the finally block releases all three.
        /// </summary>
        private void TraceShaftRebuild()
        {
            VTLock._mutexBulletThread.WaitOne();
            VTLock._mutexUpdateThread.WaitOne();
            VTLock._mutexPageFlip.WaitOne();
            try
            {
                // Rebuild makes Init copy Vertices into the key values, regenerate the buffers and
                // recompute collision even when buffers already exist.
                Rebuild = true;
                // From here on, SetupCollisionData and SetupModelData skip the BVH work, and the
                // builders set Translation to the box centre. A caller that wants BVH collision
                // back, such as Clone, must set the field again afterwards.
                UseBvhCollision = false;

                Initialize();
            }
            finally
            {
                // Released also when the rebuild throws, so the other threads are not blocked.
                VTLock._mutexBulletThread.ReleaseMutex();
                VTLock._mutexUpdateThread.ReleaseMutex();
                VTLock._mutexPageFlip.ReleaseMutex();
            }
        }

        /// <summary>
        /// Null until model data exists. After that it is the runtime type of that object, which
        /// SetupModelData creates as ShaftModelData.
        /// </summary>
        [XmlIgnore]
        public override Type DataClassificationType {
            get { return modelData == null ? null : modelData.GetType(); }
        }

        /// <summary>
        /// A plain field accessor that triggers no rebuild. A change only matters at the next
        /// SetupModelData or SetupCollisionData call.
        /// </summary>
        public bool UseBvhCollision {
            get { return _useBvhCollision; }
            set { _useBvhCollision = value; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Starts with empty curves, no keys, unit scales, BVH collision on and a cover range of
        /// 0.1. No geometry is built here; Initialize does that.
        /// </summary>
        public Shaft()
            : base()
        {
            curveX = new ExtendedCurve();
            curveY = new ExtendedCurve();
            curveZ = new ExtendedCurve();
    
            NumLoDs = 0;

            scales = new float[10];
            vertexStrides = new int[10];
            rampStartCoverRange = 0.1f;
            Keys = new List<CurveKeyHolder>();
            subObjectInfos = new List<SubObjectInfo>();
            _useBvhCollision = true;

            startCageScale = Vector3.One;
            endCageScale = Vector3.One;
            wirescale = Vector3.One;
        }

        /// <summary>
        /// Same setup as the parameterless constructor plus the chosen shape. The shape is written
        /// to the field directly, so no rebuild runs.
        /// </summary>
        public Shaft(ShapeType shapeType)
        {
            curveX = new ExtendedCurve();
            curveY = new ExtendedCurve();
            curveZ = new ExtendedCurve();

            NumLoDs = 0;

            scales = new float[10];
            vertexStrides = new int[10];
            rampStartCoverRange = 0.1f;
            Keys = new List<CurveKeyHolder>();
            subObjectInfos = new List<SubObjectInfo>();
            _useBvhCollision = true;

            startCageScale = Vector3.One;
            endCageScale = Vector3.One;
            wirescale = Vector3.One;

            _shapeType = shapeType;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Same as Clone(false).
        /// </summary>
        public override object Clone()
        {
            return Clone(false);
        }

        /// <summary>
        /// Makes a separate Shaft: a cloned description, the name plus the suffix, the same
        /// transform, cloned keys, a copy of Vertices and then the settings. Each setter that moves
        /// a clone value away from its constructor default, and the Shape setter always, runs
        /// TraceShaftRebuild on the clone. That clears BVH collision, which is why _useBvhCollision
        /// is copied only after those setters and just before the final Initialize.
        /// </summary>
        public override object Clone(bool isReference)
        {
            var clone = new Shaft(Shape);
            clone.ModelDescription = (DataDescription)ModelDescription.Clone();
            clone.Name = Name + CloneNameSuffix;
            clone.WorldTransform = WorldTransform;

            // The clone's curves get copies of the keys, so an edit to one shaft's keys leaves
            // the other's as they are.
            foreach (var key in CurveX.Keys)
                clone.CurveX.Keys.Add(key.Clone());

            foreach (var key in CurveY.Keys)
                clone.CurveY.Keys.Add(key.Clone());

            foreach (var key in CurveZ.Keys)
                clone.CurveZ.Keys.Add(key.Clone());

            // Vertices must match the keys index for index, because Init's rebuild path writes
            // Vertices[k] back into key k of each curve.
            clone.Vertices.AddRange(Vertices.ToList());
            clone.StartScale = StartScale;
            clone.EndScale = EndScale;
            clone.WireScale = WireScale;
            clone.RampStartCover = RampStartCover;
            clone.RampStartCoverOffset = RampStartCoverOffset;
            clone.RampStartCoverRange = RampStartCoverRange;
            clone.Steps = Steps;
            clone.Shape = Shape;
            clone._useBvhCollision = UseBvhCollision;
            clone.Initialize();

            return clone;
        }

        /// <summary>
        /// Does nothing with BVH collision off, and returns early when model data or its triangle
        /// arrays are missing. Otherwise every body in BulletCollide gets a restitution of 0.3.
        /// </summary>
        protected override void SetupCollisionData()
        {
            if (_useBvhCollision)
            {
                if (ModelData == null || ((ShaftModelData)modelData).TriangleIndexVertexArrays == null)
                    return;

                GenerateBulletBVHCollission();
                foreach (var body in BulletCollide)
                    body.SetRestitution(0.3f);
            }
        }

        #endregion

        #region XNA Methods

        /// <summary>
        /// Order matters here. The vertex declaration must exist before a builder creates its
        /// vertex buffer. The build must fill subObjectInfos and the buffers before SetupModelData
        /// reads them. SetupCollisionData then needs the model data that SetupModelData creates.
        /// </summary>
        protected override void Init(GraphicsDevice device)
        {
            base.Init(device);

            // Created once per shaft and kept for later builds; the device is remembered along
            // with it.
            if (_vertexDecl == null)
            {
                _device = device;
                
                _vertexDecl = new VertexDeclaration(ShaftVertexFormat.VertexDeclaration.GetVertexElements());
            }

            // Copies point k of Vertices into key k of each curve. The curves need at least as
            // many keys as Vertices has points, and any keys past the end of Vertices keep their
            // values.
            if (Rebuild)
            {
                int k = 0;
                foreach (var point in Vertices)
                {
                    CurveX.Keys[k].Value = point.X;
                    CurveY.Keys[k].Value = point.Y;
                    CurveZ.Keys[k].Value = point.Z;
                    k += 1;
                }
            }

            var computeCollision = false;

            // The first Init without a buffer, or any rebuild, regenerates the geometry. Otherwise
            // the existing buffers are reused and only the model data is built again around them.
            if (GpuVertexBuffer == null || Rebuild)
            {
                if (Shape == ShapeType.WireRamp)
                    BuildWireRamp();
                else if (Shape == ShapeType.Ramp)
                    BuildRamp();
                else if (Shape == ShapeType.Guide)
                    BuildGuide();

                // RubberBand reuses the guide builder with the round profile and extra keys.
                if (Shape == ShapeType.RubberBand)
                    BuildGuide(true);

                computeCollision = true;
            }

            SetupModelData();
            SetupLocalBoneTransforms();

            // Collision is recomputed only after new geometry or on a rebuild, so an Init that
            // reuses the buffers does not call SetupCollisionData.
            if (computeCollision || Rebuild)
            {
                SetupCollisionData();
            }

            // The mesh box is the culling box from the most recent build. Because it was taken
            // from centred positions, it is symmetric about the origin.
            modelData.MeshBoundingBox = _cullingBox;
            BindModel(modelData);
        }

        /// <summary>
        /// Restores a shaft from a bag written by SerializeOjects. The shaft is first built as a
        /// Guide from the stored keys and settings and placed under the world root, and the stored
        /// shape is set last. That last setter rebuilds with the real shape and, through
        /// TraceShaftRebuild, leaves UseBvhCollision false whatever the bag held.
        /// </summary>
        public override object CreateObject(SerializableDictionary<object, object> serializeBag, IResourceManager resourceManager, SceneRoots sceneRoots)
        {
            var shapeType = (ShapeType)serializeBag[ShapeKey];
            var shaft = new Shaft(shapeType);

            if (serializeBag.ContainsKey(ModelDescriptionKey))
                shaft.ModelDescription = (DataDescription)serializeBag[ModelDescriptionKey];

            if (serializeBag.ContainsKey(NameKey))
                shaft.Name = (string)serializeBag[NameKey];

            shaft.WorldTransform = (Matrix)serializeBag[WorldTransformKey];

            // Keys are stored as six parallel lists, and the loop runs over the X positions, so
            // the other five need at least that many entries. Each point is also added to Vertices
            // so that Init's rebuild copy matches the keys.
            var positionsX = (List<float>)serializeBag[CurveXPositionsKey];
            var positionsY = (List<float>)serializeBag[CurveYPositionsKey];
            var positionsZ = (List<float>)serializeBag[CurveZPositionsKey];
            var valuesX = (List<float>)serializeBag[CurveXValuesKey];
            var valuesY = (List<float>)serializeBag[CurveYValuesKey];
            var valuesZ = (List<float>)serializeBag[CurveZValuesKey];

            for (int i = 0; i < positionsX.Count; i += 1)
            {
                shaft.CurveX.Keys.Add(new CurveKey(positionsX[i], valuesX[i]));
                shaft.CurveY.Keys.Add(new CurveKey(positionsY[i], valuesY[i]));
                shaft.CurveZ.Keys.Add(new CurveKey(positionsZ[i], valuesZ[i]));
                shaft.Vertices.Add(new Vector3(valuesX[i], valuesY[i], valuesZ[i]));
            }

            // An optional entry, written to the field so no rebuild runs. When it is absent, the
            // constructor's unit scale stays.
            if (serializeBag.ContainsKey(WireScaleKey))
                shaft.wirescale = (Vector3)serializeBag[WireScaleKey];

            // These setters already rebuild, using the constructor's shape, whenever a value
            // differs from its default. The shape is forced to Guide only afterwards, for the
            // Initialize that follows.
            shaft.StartScale = (Vector3)serializeBag[StartScaleKey];
            shaft.EndScale = (Vector3)serializeBag[EndScaleKey];
            shaft.Steps = (int)serializeBag[StepsKey];
            shaft._shapeType = ShapeType.Guide;
            shaft._useBvhCollision = (bool)serializeBag[UseBvhCollisionKey];
            shaft.RampStartCover = (bool)serializeBag[RampStartCoverKey];
            shaft.RampStartCoverOffset = (float)serializeBag[RampStartCoverOffsetKey];
            shaft.RampStartCoverRange = (float)serializeBag[RampStartCoverRangeKey];
            shaft.Initialize();

            // The transform and description are applied again after the build, so the bag's values
            // are the ones in place.
            shaft.WorldTransform = (Matrix)serializeBag[WorldTransformKey];
            if (serializeBag.ContainsKey(ModelDescriptionKey))
                shaft.ModelDescription = (DataDescription)serializeBag[ModelDescriptionKey];

            // The stored ID goes to IDGenerator.FixID by reference, and its result becomes the
            // shaft's ID before the shaft joins the scene.
            ushort id = (ushort)serializeBag[IdKey];
            shaft.ID = IDGenerator.FixID(ref id, shaft);
            sceneRoots.WorldRoot.AddChild(shaft);

            shaft.Shape = (ShapeType)serializeBag[ShapeKey];
            return shaft;
        }

        /// <summary>
        /// Spawned shafts are not saved: the method returns false with both outputs null. Otherwise
        /// the bag holds every entry CreateObject reads. xmlTypes lists the description's runtime
        /// type and the ShapeType enum type only when a description exists.
        /// </summary>
        public override bool SerializeOjects(out SerializableDictionary<object, object> serializeBag, out Type[] xmlTypes)
        {
            if (IsSpawned)
            {
                xmlTypes = null;
                serializeBag = null;
                return false;
            }

            serializeBag = new SerializableDictionary<object, object>();
            if (ModelDescription != null)
            {
                xmlTypes = new Type[2];
                xmlTypes[0] = ModelDescription.GetType();
                xmlTypes[1] = Shape.GetType();
                serializeBag.Add(ModelDescriptionKey, ModelDescription);
            }
            else
            {
                xmlTypes = null;
            }

            serializeBag.Add(IdKey, ID);
            serializeBag.Add(WorldTransformKey, WorldTransform);
            serializeBag.Add(NameKey, Name);
            // Each curve is saved as parallel position and value lists in key order, which
            // CreateObject pairs back up by index. Tangents and loop types are not part of the
            // bag.
            serializeBag.Add(CurveXPositionsKey, CurveX.Keys.Select(k => k.Position).ToList());
            serializeBag.Add(CurveXValuesKey, CurveX.Keys.Select(k => k.Value).ToList());
            serializeBag.Add(CurveYPositionsKey, CurveY.Keys.Select(k => k.Position).ToList());
            serializeBag.Add(CurveYValuesKey, CurveY.Keys.Select(k => k.Value).ToList());
            serializeBag.Add(CurveZPositionsKey, CurveZ.Keys.Select(k => k.Position).ToList());
            serializeBag.Add(CurveZValuesKey, CurveZ.Keys.Select(k => k.Value).ToList());
            serializeBag.Add(WireScaleKey, WireScale);
            serializeBag.Add(StartScaleKey, StartScale);
            serializeBag.Add(EndScaleKey, EndScale);
            serializeBag.Add(StepsKey, Steps);
            serializeBag.Add(ShapeKey, Shape);
            serializeBag.Add(UseBvhCollisionKey, UseBvhCollision);
            serializeBag.Add(RampStartCoverKey, RampStartCover);
            serializeBag.Add(RampStartCoverOffsetKey, RampStartCoverOffset);
            serializeBag.Add(RampStartCoverRangeKey, RampStartCoverRange);

            return true;
        }

        /// <summary>
        /// The array that BuildDrawBox fills. The sweep builders write straight to the GPU buffer
        /// and leave it unchanged.
        /// </summary>
        public override ShaftVertexFormat[] Vtx {
            get { return _vtx; }
        }

        public ExtendedCurve CurveX {
            get { return curveX; }
            set { curveX = value; }
        }

        public ExtendedCurve CurveY {
            get { return curveY; }
            set { curveY = value; }
        }

        public ExtendedCurve CurveZ {
            get { return curveZ; }
            set { curveZ = value; }
        }

        [DefaultValue("")]
        [Browsable(true)]
        [Bindable(true)]
        [Category("Shape Settings"), Description("Interpolation steps")]
        public int Steps {
            get { return steps; }
            set
            {
                var oldValue = steps;
                // The value is clamped before the comparison. Assigning 0 stores 1, assigning 9000
                // stores 5000, and assigning 9000 again while 5000 is stored triggers no rebuild.
                steps = MathHelper.Clamp(value, 1, 5000);
                if (oldValue != steps)
                    TraceShaftRebuild();
            }
        }

        [Browsable(true)]
        [Bindable(true)]
        [Category("Shape Settings"), Description("Ramp Start Cover")]
        public bool RampStartCover {
            get { return rampStartCover; }
            set
            {
                var oldValue = rampStartCover;
                rampStartCover = value;
                if (oldValue != rampStartCover)
                    TraceShaftRebuild();
            }
        }

        [Browsable(true)]
        [Bindable(true)]
        [Category("Shape Settings"), Description("Ramp Start Cover Offset")]
        public float RampStartCoverOffset {
            get { return rampStartCoverOffset; }
            set
            {
                var oldValue = rampStartCoverOffset;
                // Clamped to 0 to 1 before the comparison, so 1.5 becomes 1. The cover sweeps in
                // BuildRamp and BuildGuide use range minus offset for their sample count, which
                // falls back to 3 when the offset exceeds the range.
                rampStartCoverOffset = MathHelper.Clamp(value, 0.0f, 1.0f);
                if (oldValue != rampStartCoverOffset)
                    TraceShaftRebuild();
            }
        }

        [Browsable(true)]
        [Bindable(true)]
        [Category("Shape Settings"), Description("Ramp Start Cover Range")]
        public float RampStartCoverRange {
            get { return rampStartCoverRange; }
            set
            {
                var oldValue = rampStartCoverRange;
                // Same clamp and comparison as the offset; the constructors start it at 0.1.
                rampStartCoverRange = MathHelper.Clamp(value, 0.0f, 1.0f);
                if (oldValue != rampStartCoverRange)
                    TraceShaftRebuild();
            }
        }

        /// <summary>
        /// Fills texture coordinates and the tangent basis of the extruded rings and writes
        /// two triangles per quad into the index buffer.
        /// </summary>
        public static void BuildGeometry(Dictionary<int, List<Vector3>> res, ShaftVertexFormat[] vtx, int[] indexbuf, List<ShaftVertexFormat> vertices)
        {
            // vtx is laid out ring by ring: ring r's points start at r × ring size. Every ring in
            // res must therefore have the same point count, and res must have keys 0 to n−1.
            // vertexCount counts index slots written, six per quad, so indexbuf must hold (ring
            // size − 1) × (rings − 1) × 6 entries. With fewer than two rings nothing is written.
            int vertexCount = 0;

            Vector3 T = Vector3.Zero, B = Vector3.Zero, N = Vector3.Zero;

            for (int ring = 0; ring < res.Keys.Count - 1; ring += 1)
            {
                // For ring r and segment s, the quad corners are TL = vi+s, TR = TL+1, BL =
                // TL+ring size and BR = BL+1. With 5 points per ring, ring 2 segment 1 uses 11,
                // 12, 16 and 17.
                int vi = (ring * res[ring].Count);
                Int16 vs = (Int16)(res[ring]).Count;
                for (int seg = 0; seg < res[ring].Count - 1; seg += 1)
                {
                    int topLeftIndex = vi + seg;
                    int topRightIndex = vi + seg + 1;
                    int bottomRightIndex = vi + seg + vs + 1;
                    int bottomLeftIndex = vi + seg + vs;

                    // U runs from 0 to 1 across the profile and V from 0 to 1 along the path. With
                    // 5 points and 51 rings, point 2 of ring 10 gets (0.5, 0.2).
                    vtx[vi + seg].TextureCoordinate0 = new Vector2((float)seg / (float)((res[ring]).Count - 1), ring / (float)((res.Keys.Count) - 1));
                    vtx[vi + seg + 1].TextureCoordinate0 = new Vector2((float)(seg + 1) / (float)((res[ring]).Count - 1), ring / (float)((res.Keys.Count) - 1));
                    vtx[vi + seg + vs + 1].TextureCoordinate0 = new Vector2((float)(seg + 1) / (float)((res[ring]).Count - 1), (float)(ring + 1) / (float)((res.Keys.Count) - 1));
                    vtx[vi + seg + vs].TextureCoordinate0 = new Vector2((float)seg / (float)((res[ring]).Count - 1), (float)(ring + 1) / (float)((res.Keys.Count) - 1));

                    var TL = vtx[vi + seg];
                    var BR = vtx[vi + seg + vs + 1];
                    var TR = vtx[vi + seg + 1];

                    Vector2 V1 = vtx[topLeftIndex].TextureCoordinate0;
                    Vector2 V2 = vtx[topRightIndex].TextureCoordinate0;
                    Vector2 V3 = vtx[bottomRightIndex].TextureCoordinate0;

                    //Here we compute our Tangent basis to map the normals into world space
                    PolyHelper.ComputeFaceTBN(TR.Position, TL.Position, BR.Position, V2, V1, V3, ref T, ref B, ref N);

                    // Corners shared by several quads are overwritten each time, and the last quad
                    // in ring-then-segment order wins. For an inner point, that is the quad where
                    // it is the top-left corner.
                    vtx[vi + seg].Normal = N;
                    vtx[vi + seg].Tangent = T;
                    vtx[vi + seg].BiNormal = B;

                    vtx[vi + seg + 1].Normal = N;
                    vtx[vi + seg + 1].Tangent = T;
                    vtx[vi + seg + 1].BiNormal = B;

                    vtx[vi + seg + 1 + vs].Normal = N;
                    vtx[vi + seg + 1 + vs].Tangent = T;
                    vtx[vi + seg + 1 + vs].BiNormal = B;

                    vtx[vi + seg + vs].Normal = N;
                    vtx[vi + seg + vs].Tangent = T;
                    vtx[vi + seg + vs].BiNormal = B;

                    // Indices are shifted by the caller's vertices.Count so they still address vtx
                    // once it is appended to that list. The two triangles are TL, TR, BL and TR,
                    // BR, BL.
                    indexbuf[vertexCount] = vi + seg + vertices.Count;
                    indexbuf[vertexCount + 1] = vi + seg + 1 + vertices.Count;
                    indexbuf[vertexCount + 2] = vi + seg + vs + vertices.Count;

                    indexbuf[vertexCount + 3] = vi + seg + 1 + vertices.Count;   // second triangle
                    indexbuf[vertexCount + 4] = vi + seg + vs + 1 + vertices.Count;
                    indexbuf[vertexCount + 5] = vi + seg + vs + vertices.Count;

                    vertexCount += 6;
                }
            }
        }

        /// <summary>
        /// Ensures a description exists, with NoCollisionBatch off when one is created here. It
        /// then builds through Init, resets the render caches and rebuilds Keys. Each holder pairs
        /// the X, Y and Z keys at one index, so Y and Z need at least as many keys as X. Edits
        /// through a holder come back via OnKeyChanged.
        /// </summary>
        public override void Initialize()
        {
            subObjectInfos.Clear();
            if (ModelDescription == null)
            {
                ModelDescription = new DataDescription();
                ModelDescription.NoCollisionBatch = false;
            }

            Init(GameCore.Game.GraphicsDevice);
            base.Initialize();

            // Replaced rather than cleared on every Initialize, so entries made for the previous
            // model data are dropped.
            _renderBags = new System.Collections.Concurrent.ConcurrentDictionary<IDrawableNode, IModelPartsMaterialData[]>();
            _normalsPassDidRender = new System.Collections.Concurrent.ConcurrentDictionary<IDrawableNode, bool>();

            Keys.Clear();
            for (var i = 0; i < curveX.Keys.Count; i++)
            {
                var key = new CurveKeyHolder(curveX.Keys[i], curveY.Keys[i], curveZ.Keys[i], curveX, curveY, curveZ);
                Keys.Add(key);
                key.PropertyChanged += OnKeyChanged;
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            // Both buffers are released only when a vertex buffer exists. The fields are set to
            // null so the next build sees no buffer.
            if (GpuVertexBuffer != null)
            {
                GpuVertexBuffer.Dispose();
                GpuVertexBuffer = null;
                _indexBuffer.Dispose();
                _indexBuffer = null;
            }
        }

        /// <summary>
        /// Builds the model, its mesh parts and bounding data from the generated buffers.
        /// </summary>
        protected override void SetupModelData()
        {
            // Kept and reassigned at the end, so the description object is the same one after the
            // model data is replaced.
            DataDescription oldmd = ModelDescription;

            // All parts share one vertex buffer and one index buffer and differ only in their
            // start index, offset and counts.
            var meshParts = new List<ModelMeshPart>();
            foreach (var subObjectInfo in subObjectInfos)
            {
                var part = new ModelMeshPart();
                part.VertexBuffer = GpuVertexBuffer;
                part.IndexBuffer = _indexBuffer;
                part.PrimitiveCount = subObjectInfo.NumPrimitives;
                part.NumVertices = subObjectInfo.NumVertices;
                part.StartIndex = subObjectInfo.StartIndex;
                part.VertexOffset = subObjectInfo.Offset;
                meshParts.Add(part);
            }

            List<ModelBone> lodBones;

            // A single mesh under a single root bone at index 0, so both bone transform arrays
            // have one entry.
            var modelMesh = new ModelMesh(GameCore.Game.GraphicsDevice, meshParts);
            modelMesh.BoundingSphere = BoundingSphere.CreateFromBoundingBox(_cullingBox);

            modelMesh.ParentBone = null;
            var meshes = new List<ModelMesh>();
            meshes.Add(modelMesh);

            var rootBone = new ModelBone();
            rootBone.Index = 0;
            rootBone.Name = "Root";
            rootBone.AddMesh(modelMesh);


            lodBones = new SerializableGenericList<ModelBone>() { rootBone };
            modelMesh.ParentBone = rootBone;

            modelData = new ShaftModelData(this, modelMesh, meshParts, GpuVertexBuffer, _indexBuffer, numVertices, numPrimitives);

            var model = new Model(GameCore.Game.GraphicsDevice, lodBones, meshes);
            ((ShaftModelData)modelData).Model = model;

            ((ShaftModelData)modelData).Model.Root = rootBone;
            ((ShaftModelData)modelData).BoneTransforms = new Matrix[lodBones.Count];
            boneTransforms = new Matrix[lodBones.Count];

            // The model's Tag is a dictionary holding the culling box under two names, a unit base
            // scale, an identity default transform and, further down, the per-part boxes.
            var tagData = new Dictionary<string, object>();

            model.Tag = tagData;
            tagData.Add("CullingBox", _cullingBox);
            tagData.Add("_cullingBoxDefault", _cullingBox);
            tagData.Add("_baseScale", Vector3.One);
            tagData.Add("_defTransform", Matrix.Identity);

            
            // One box per part, built from positions the builder has already moved into the
            // centred frame.
            modelData.MeshPartsBoundingBoxes = new List<List<BoundingBox>> { new List<BoundingBox>() };

            foreach (var subObj in subObjectInfos)
            {
                var b = BoundingBox.CreateFromPoints(subObj.Partvertices);
                modelData.MeshPartsBoundingBoxes[0].Add(b);
            }

            tagData.Add("CullingBoxes", modelData.MeshPartsBoundingBoxes);
            
            // Skipped after any TraceShaftRebuild, because that turns BVH collision off.
            if(_useBvhCollision)
                ((ShaftModelData)modelData).BuildOptimizedBvhs(subObjectInfos_PerMesh, indices);

            if (oldmd != null)
                ModelDescription = oldmd;
        }

        [DefaultValue("")]
        [Browsable(true)]
        [Bindable(true)]
        [Category("Shape Settings"), Description("Curve Keys")]
        public List<CurveKeyHolder> Keys
        {
            get { return _Keys; }
            set { _Keys = value; }
        }

        /// <summary>
        /// Sweeps six parallel wires and a series of circular cross rings, all from one five-point
        /// round profile, into a single mesh part. The stored curves get their tangents recomputed
        /// in place. Old buffers are released first, and new ones are created after centring.
        /// </summary>
        public void BuildWireRamp()
        {
            if (GpuVertexBuffer != null)
            {
                GpuVertexBuffer.Dispose();
                GpuVertexBuffer = null;
                _indexBuffer.Dispose();
                _indexBuffer = null;
            }
            List<Vector3> circle = new List<Vector3>();

            float angleStep = (float)Math.PI / 4;

            // The loop variable is an integer stepped by 2 up to 8, so it takes 0, 2, 4, 6 and 8.
            // Times π/4, that gives a unit profile at 0, 90, 180 and 270 degrees that ends on its
            // first point again, so the tube is closed.
            for (int angle = 0; angle <= 8; angle += 2)
            {
                var newAngle = angle * angleStep;
                float x = (float)Math.Cos(newAngle);
                float y = (float)Math.Sin(newAngle);
                circle.Add(new Vector3(x, y, 0.0f));
            }

            ComputeTangents(curveX, curveY, curveZ);

            // Collects every wire and ring. Each BuildGeometry call offsets its indices by the
            // vertices already in this list.
            var indices = new List<int>();
            var vertices = new List<ShaftVertexFormat>();

            this.numPrimitives = 0;
            this.numVertices = 0;

            // Wires at 0, 60, 120, 180, 240 and 300 degrees. Each sweep gets as its offset a point
            // on an ellipse with radii wirescale.X and wirescale.Y; at 90 degrees that is about
            // (0, wirescale.Y, 0).
            for (int angle = 0; angle < 360; angle += 60)
            {
                var newAngle = MathHelper.ToRadians(angle);
                float x = this.wirescale.X * (float)Math.Cos(newAngle);
                float y = this.wirescale.Y * (float)Math.Sin(newAngle);
                var wireOffset = new Vector3(x, y, 0.0f);

                Dictionary<int, List<Vector3>> res = ObjectHelper.ExtrudePointsAlongCurve(CreationNormal, circle, curveX, curveY, curveZ, curveX.Keys.Count * Steps, Matrix.Identity, StartScale, EndScale, _useWorldCreationNormal, wireOffset);
                // Sized rings × profile points and filled ring by ring, the layout BuildGeometry
                // expects.
                ShaftVertexFormat[] vtx = new ShaftVertexFormat[res.Count * circle.Count];

                foreach (var ring in res.Keys)
                {
                    int ringSublevel = ring * circle.Count;
                    int k = 0;
                    foreach (var vert in res[ring])
                    {
                        vtx[ringSublevel + k] = new ShaftVertexFormat(vert, Vector3.One, Vector2.Zero);
                        k += 1;
                    }
                }

                // Triangles per wire are (profile points − 1) × (rings − 1) × 2. With 5 points and
                // 51 rings, that is 400 triangles and 1200 indices.
                int pcount = (circle.Count - 1) * (res.Keys.Count - 1) * 2;
                numPrimitives += pcount;

                int idxcount = pcount * 3;
                int[] indexbuf = new int[idxcount];     // 6 vertices per segment -> prev_idx to idx -> 2 triangles in a quad-like structure

                BuildGeometry(res, vtx, indexbuf, vertices);
                numVertices += circle.Count * res.Keys.Count;

                indices.AddRange(indexbuf);
                vertices.AddRange(vtx);
            }

            // One cross ring per whole-number path position from 0 up to key count − 3, so 5 keys
            // give rings at 0, 1 and 2, and fewer than 3 keys give none.
            for (float fraction = 0f; fraction < this.curveX.Keys.Count - 2; fraction += 1)
            {
                var _curveX = new ExtendedCurve();
                var _curveY = new ExtendedCurve();
                var _curveZ = new ExtendedCurve();

                // The path direction at this position is approximated from the points at fraction
                // and fraction + 0.05. CreateWorld then builds a frame there facing along that
                // direction with Up as up.
                var point0 = new Vector3(curveX.Evaluate(fraction), curveY.Evaluate(fraction), curveZ.Evaluate(fraction));
                var point1 = new Vector3(curveX.Evaluate(fraction + .05f), curveY.Evaluate(fraction + .05f), curveZ.Evaluate(fraction + .05f));
                var direction = Vector3.Normalize(point1 - point0);
                var world = Matrix.CreateWorld(point0, direction, Up);

                // 18 keys, one every 20 degrees and keyed by angle, on a circle of radius 0.075 ×
                // wirescale in that frame. Cycle loops make evaluation outside 0 to 340 repeat the
                // key range.
                for (float angle = 0; angle < 360; angle += 20)
                {
                    var newAngle = MathHelper.ToRadians(angle);
                    float x = .075f * wirescale.X * (float)Math.Cos(newAngle);
                    float y = .075f * wirescale.Y * (float)Math.Sin(newAngle);
                    var wireOffset = new Vector3(x, y, 0.0f);

                    var val = Vector3.Transform(wireOffset, world);

                    _curveX.Keys.Add(new CurveKey(angle, val.X));
                    _curveY.Keys.Add(new CurveKey(angle, val.Y));
                    _curveZ.Keys.Add(new CurveKey(angle, val.Z));
                }

                _curveX.ComputeTangents();
                _curveY.ComputeTangents();
                _curveZ.ComputeTangents();

                _curveX.PreLoop = CurveLoopType.Cycle;
                _curveX.PostLoop = CurveLoopType.Cycle;

                _curveY.PreLoop = CurveLoopType.Cycle;
                _curveY.PostLoop = CurveLoopType.Cycle;

                _curveZ.PreLoop = CurveLoopType.Cycle;
                _curveZ.PostLoop = CurveLoopType.Cycle;

                // The round profile is swept along that circle with 18 × 10 = 180 samples.
                Dictionary<int, List<Vector3>> res = ObjectHelper.ExtrudePointsAlongCurve(circle, _curveX, _curveY, _curveZ, _curveX.Keys.Count * 10,
                    Matrix.Identity, UseModelInWorldUp, Vector3.Zero);
                ShaftVertexFormat[] vtx = new ShaftVertexFormat[res.Count * circle.Count];

                foreach (var ring in res.Keys)
                {
                    int ringSublevel = ring * circle.Count;

                    int k = 0;
                    foreach (var vert in res[ring])
                    {
                        vtx[ringSublevel + k] = new ShaftVertexFormat(vert, Vector3.One, Vector2.Zero);
                        k += 1;
                    }
                }

                int pcount = (circle.Count - 1) * (res.Keys.Count - 1) * 2;
                numPrimitives += pcount;

                int idxcount = pcount * 3;
                int[] indexbuf = new int[idxcount];     // 6 vertices per segment -> prev_idx to idx -> 2 triangles in a quad-like structure

                BuildGeometry(res, vtx, indexbuf, vertices);
                numVertices += circle.Count * res.Keys.Count;

                indices.AddRange(indexbuf);
                vertices.AddRange(vtx);
            }

            // All wires and rings make up one part.
            subObjectInfos.Clear();
            subObjectInfos.Add(new SubObjectInfo(0, 0, indices.Count, vertices.Count, numPrimitives, vertices.Select(x => x.Position).ToList(),
                indices.ToList(), vertices.Select(x => x.Position).ToList()));

            // 32-bit indices, so vertex indices above 65535 still fit.
            _indexBuffer = new IndexBuffer(GameCore.Game.GraphicsDevice, IndexElementSize.ThirtyTwoBits, indices.Count, BufferUsage.WriteOnly);
            _indexBuffer.SetData(indices.ToArray());
            // The vertex buffer is created now but filled only after the positions are centred.
            GpuVertexBuffer = new VertexBuffer(GameCore.Game.GraphicsDevice, _vertexDecl, vertices.Count, BufferUsage.WriteOnly);


            // Centring subtracts the box centre from every vertex. A box from (0, 0, 0) to (4, 2,
            // 0) gives an offset of (2, 1, 0), and a vertex at (4, 2, 0) moves to (2, 1, 0).
            _cullingBox = BoundingBox.CreateFromPoints(vertices.Select(x => x.Position));

            var offset = Vector3.Lerp(_cullingBox.Min, _cullingBox.Max, 0.5f);
            var centredVertices = vertices.ToArray();
            var toCentre = Matrix.CreateTranslation(offset);
            toCentre = Matrix.Invert(toCentre);
            for (int i = 0; i < centredVertices.Length; i += 1)
                centredVertices[i].Position = Vector3.Transform(centredVertices[i].Position, toCentre);

            subObjectInfos_PerMesh = new List<List<List<Vector3>>> { new List<List<Vector3>>() };
            this.indices = new List<List<List<int>>> { new List<List<int>>() };
            
            int counter = 0;
            // Partvertices are shifted in place by the same matrix, so the per-part boxes in
            // SetupModelData match the centred buffer.
            foreach (var subObject in subObjectInfos)
            {
                subObjectInfos_PerMesh[0].Add(new List<Vector3>());
                this.indices[0].Add(new List<int>());
                for (int i = 0; i < subObject.Partvertices.Count; i += 1)
                    subObject.Partvertices[i] = Vector3.Transform(subObject.Partvertices[i], toCentre);

                subObjectInfos_PerMesh[0][counter].AddRange(centredVertices.Select(x => x.Position));
                this.indices[0][counter].AddRange(subObject.Indices);
                counter += 1;
            }

            // Recomputed from the centred positions, so the culling box is symmetric about the
            // origin.
            _cullingBox = BoundingBox.CreateFromPoints(centredVertices.Select(x => x.Position));
            GpuVertexBuffer.SetData(centredVertices);

            // Without BVH collision, the removed offset becomes the node's Translation. With BVH
            // collision on, Translation is left as it was.
            if (!_useBvhCollision)
                Translation = offset;
        }

        /// <summary>
        /// Recomputes the tangents of the stored curves in place, and does nothing if any of them
        /// is null.
        /// </summary>
        public void ComputeTangents()
        {
            if (curveX == null || curveY == null || curveZ == null)
                return;

            curveX.ComputeTangents();
            curveY.ComputeTangents();
            curveZ.ComputeTangents();
        }

        /// <summary>
        /// Same as the parameterless overload but for any three curves, so a builder can pass
        /// clones instead of the stored curves.
        /// </summary>
        public void ComputeTangents(Curve x, Curve y, Curve z)
        {
            if (x == null || y == null || z == null)
                return;

            x.ComputeTangents();
            y.ComputeTangents();
            z.ComputeTangents();
        }

        /// <summary>
        /// Sweeps a fixed ten-point profile, whose last two points repeat the first two, along the
        /// stored curves as one part. When RampStartCover is set, it adds a cover as a second part
        /// with the same profile. Normals are split per vertex on the main part but not on the
        /// cover.
        /// </summary>
        public void BuildRamp()
        {
            if (GpuVertexBuffer != null)
            {
                GpuVertexBuffer.Dispose();
                GpuVertexBuffer = null;
                _indexBuffer.Dispose();
                _indexBuffer = null;
            }
            List<Vector3> circle = new List<Vector3>();
            circle.Add(new Vector3(.05f, .03f, .03f));
            circle.Add(new Vector3(-.05f, .03f, .03f));
            circle.Add(new Vector3(-.05f, -.03f, .03f));
            circle.Add(new Vector3(.05f, -.03f, .03f));
            circle.Add(new Vector3(.05f, .03f, -.03f));
            circle.Add(new Vector3(-.05f, .03f, -.03f));
            circle.Add(new Vector3(-.05f, -.03f, -.03f));
            circle.Add(new Vector3(.05f, -.03f, -.03f));
            circle.Add(new Vector3(.05f, .03f, .03f));
            circle.Add(new Vector3(-.05f, .03f, .03f));

            // Tangents of the stored curves are recomputed in place before sampling.
            ComputeTangents(curveX, curveY, curveZ);

            int[] indexbuf;

            var indices = new List<int>();

            var vertices = new List<ShaftVertexFormat>();


            this.numPrimitives = 0;
            this.numVertices = 0;

            var offset = Vector3.Zero;
            Dictionary<int, List<Vector3>> res = ObjectHelper.ExtrudePointsAlongCurve(CreationNormal, circle, curveX, curveY, curveZ, (curveX).Keys.Count * Steps, Matrix.Identity, StartScale, EndScale, _useWorldCreationNormal, offset);

            ShaftVertexFormat[] vtx = new ShaftVertexFormat[res.Count * circle.Count];

            foreach (var ring in res.Keys)
            {
                int ringSublevel = ring * circle.Count;

                int k = 0;
                foreach (var vert in res[ring])
                {
                    vtx[ringSublevel + k] = new ShaftVertexFormat(vert, Vector3.One, Vector2.Zero);
                    k += 1;
                }
            }

            int pcount = (circle.Count - 1) * (res.Keys.Count - 1) * 2;

            int idxcount = pcount * 3;
            indexbuf = new int[idxcount];     // 6 vertices per segment -> prev_idx to idx -> 2 triangles in a quad-like structure

            BuildGeometry(res, vtx, indexbuf, vertices);
            var indexBufferList = indexbuf.ToList();
            var verticesList = vtx.ToList();
            // SplitPerVertexNormal gets both lists by reference, so the primitive and vertex
            // counts are taken from the lists after the call, not from pcount.
            ObjectHelper.SplitPerVertexNormal(ref verticesList, ref indexBufferList, vertices.Count);

            numPrimitives += indexBufferList.Count / 3;
            numVertices += verticesList.Count;

            vertices.AddRange(verticesList);

            subObjectInfos.Clear();
            subObjectInfos.Add(new SubObjectInfo(0, indices.Count, indexBufferList.Count, verticesList.Count, indexBufferList.Count / 3, verticesList.Select(x => x.Position).ToList(),
                indexBufferList.ToList(), vertices.Select(x => x.Position).ToList()));

            indices.AddRange(indexBufferList);

            if (RampStartCover)
            {
                circle = new List<Vector3>();
                circle.Add(new Vector3(.05f, .03f, .03f));
                circle.Add(new Vector3(-.05f, .03f, .03f));
                circle.Add(new Vector3(-.05f, -.03f, .03f));
                circle.Add(new Vector3(.05f, -.03f, .03f));
                circle.Add(new Vector3(.05f, .03f, -.03f));
                circle.Add(new Vector3(-.05f, .03f, -.03f));
                circle.Add(new Vector3(-.05f, -.03f, -.03f));
                circle.Add(new Vector3(.05f, -.03f, -.03f));
                circle.Add(new Vector3(.05f, .03f, .03f));
                circle.Add(new Vector3(-.05f, .03f, .03f));

                // The cover sample count is key count × (range − offset) × Steps × 3, at least 3.
                // With 4 keys, Steps 10, offset 0 and range 0.1, that is 4 × 3 = 12.
                var coverSteps = (RampStartCoverRange - RampStartCoverOffset) * Steps * 3.0f;

                res = ObjectHelper.ExtrudePointsAlongCurve(CreationNormal, circle, curveX, curveY, curveZ, (int)Math.Max(3, curveX.Keys.Count * coverSteps), Matrix.Identity, StartScale, EndScale, _useWorldCreationNormal, offset, RampStartCoverOffset, RampStartCoverRange);

                var coverVtx = new ShaftVertexFormat[res.Count * circle.Count];

                foreach (var ring in res.Keys)
                {
                    int ringSublevel = ring * circle.Count;

                    int k = 0;
                    foreach (var vert in res[ring])
                    {
                        coverVtx[ringSublevel + k] = new ShaftVertexFormat(vert, Vector3.One, Vector2.Zero);
                        k += 1;
                    }
                }

                pcount = (circle.Count - 1) * (res.Keys.Count - 1) * 2;
                numPrimitives += pcount;

                idxcount = pcount * 3;
                indexbuf = new int[idxcount];     // 6 vertices per segment -> prev_idx to idx -> 2 triangles in a quad-like structure

                // Cover indices start past all main-part vertices because vertices already holds
                // them.
                BuildGeometry(res, coverVtx, indexbuf, vertices);
                numVertices += circle.Count * res.Keys.Count;


                subObjectInfos.Add(new SubObjectInfo(0, indices.Count, indexbuf.Length, coverVtx.Length, indexbuf.Length / 3, coverVtx.Select(x => x.Position).ToList(),
                    indexbuf.ToList(), vtx.Select(x => x.Position).ToList()));

                indices.AddRange(indexbuf);
                vertices.AddRange(coverVtx);
            }

            // Same centring as in BuildWireRamp: the box centre is subtracted from every vertex
            // and from each part's Partvertices.
            _cullingBox = BoundingBox.CreateFromPoints(vertices.Select(x => x.Position));

            var newOffset = Vector3.Lerp(_cullingBox.Min, _cullingBox.Max, 0.5f);
            var centredVertices = vertices.ToArray();
            var toCentre = Matrix.CreateTranslation(newOffset);
            toCentre = Matrix.Invert(toCentre);
            for (int i = 0; i < centredVertices.Length; i += 1)
                centredVertices[i].Position = Vector3.Transform(centredVertices[i].Position, toCentre);

            subObjectInfos_PerMesh = new List<List<List<Vector3>>> { new List<List<Vector3>>() };
            this.indices = new List<List<List<int>>> { new List<List<int>>() };

            int counter = 0;
            foreach (var subObject in subObjectInfos)
            {
                subObjectInfos_PerMesh[0].Add(new List<Vector3>());
                this.indices[0].Add(new List<int>());
                for(int i = 0; i < subObject.Partvertices.Count; i += 1)
                    subObject.Partvertices[i] = Vector3.Transform(subObject.Partvertices[i], toCentre);

                subObjectInfos_PerMesh[0][counter].AddRange(centredVertices.Select(x => x.Position));
                this.indices[0][counter].AddRange(subObject.Indices);
                counter += 1;
            }

            _cullingBox = BoundingBox.CreateFromPoints(centredVertices.Select(x => x.Position));
            
            _indexBuffer = new IndexBuffer(GameCore.Game.GraphicsDevice, IndexElementSize.ThirtyTwoBits, indices.Count, BufferUsage.WriteOnly);
            _indexBuffer.SetData(indices.ToArray());

            GpuVertexBuffer = new VertexBuffer(GameCore.Game.GraphicsDevice, _vertexDecl, vertices.Count, BufferUsage.WriteOnly);
            GpuVertexBuffer.SetData(centredVertices);

            if (!_useBvhCollision)
                Translation = newOffset;
        }

        /// <summary>
        /// Builds a guide from a square profile, or a rubber band from the round profile.
        /// It works on clones of the curves so the stored keys are never changed.
        /// </summary>
        public void BuildGuide(bool isRubber = false)
        {
            if (GpuVertexBuffer != null)
            {
                GpuVertexBuffer.Dispose();
                GpuVertexBuffer = null;
                _indexBuffer.Dispose();
                _indexBuffer = null;
            }
            List<Vector3> circle = new List<Vector3>();

            // The rubber band uses the closed five-point round profile. The guide uses the four
            // corners of a square in the XY plane without repeating the first one, so
            // BuildGeometry joins only three sides and one side stays open.
            if (isRubber)
            {
                float angleStep = (float)Math.PI / 4;

                for (int angle = 0; angle <= 8; angle += 2)
                {
                    var newAngle = angle * angleStep;
                    float x = (float)Math.Cos(newAngle);
                    float y = (float)Math.Sin(newAngle);
                    circle.Add(new Vector3(x, y, 0.0f));
                }
            }
            else
            {
                circle.Add(new Vector3(1.0f, 1.0f, 0.0f));
                circle.Add(new Vector3(-1.0f, 1.0f, 0.0f));
                circle.Add(new Vector3(-1.0f, -1.0f, 0.0f));
                circle.Add(new Vector3(1.0f, -1.0f, 0.0f));
            }
            var _curveX = curveX.Clone();
            var _curveY = curveY.Clone();
            var _curveZ = curveZ.Clone();

            if (isRubber)
            {
                var extraKeysX = new List<CurveKey>();
                var extraKeysY = new List<CurveKey>();
                var extraKeysZ = new List<CurveKey>();

                // For each pair of neighbouring keys, two extra keys are placed on the straight
                // segment 5% in from each end, both with position i − 1.
                for (int i = 1; i < _curveX.Keys.Count; i += 1)
                {
                    var newPoint1 = new Vector3(_curveX.Keys[i - 1].Value, _curveY.Keys[i - 1].Value,
                        _curveZ.Keys[i - 1].Value);
                    var newPoint2 = new Vector3(_curveX.Keys[i].Value, _curveY.Keys[i].Value, _curveZ.Keys[i].Value);


                    var distance = Vector3.Distance(newPoint1, newPoint2);
                    var dir = Vector3.Normalize(newPoint2 - newPoint1);

                    var nearStart = newPoint1 + dir * .05f * distance;
                    var nearEnd = newPoint2 - dir * .05f * distance;


                    extraKeysX.Add(new CurveKey(i - 1, nearStart.X));
                    extraKeysY.Add(new CurveKey(i - 1, nearStart.Y));
                    extraKeysZ.Add(new CurveKey(i - 1, nearStart.Z));

                    extraKeysX.Add(new CurveKey(i - 1, nearEnd.X));
                    extraKeysY.Add(new CurveKey(i - 1, nearEnd.Y));
                    extraKeysZ.Add(new CurveKey(i - 1, nearEnd.Z));
                }

                var newKeysX = _curveX.Keys.ToList();
                newKeysX.AddRange(extraKeysX);
                var newKeysY = _curveY.Keys.ToList();
                newKeysY.AddRange(extraKeysY);
                var newKeysZ = _curveZ.Keys.ToList();
                newKeysZ.AddRange(extraKeysZ);

                // OrderBy keeps equal positions in list order. With keys at 0, 1 and 2, the order
                // becomes key 0, its two extras, key 1, its two extras, then key 2.
                var orderedKeyXs = newKeysX.AsEnumerable().OrderBy(v => v.Position).ToList();
                var orderedKeyYs = newKeysY.AsEnumerable().OrderBy(v => v.Position).ToList();
                var orderedKeyZs = newKeysZ.AsEnumerable().OrderBy(v => v.Position).ToList();

                // Renumbering gives positions 0 to n−1, so the 7 keys of that example sit at 0 to
                // 6.
                for (int i = 0; i < orderedKeyXs.Count; i += 1)
                {
                    orderedKeyXs[i] = new CurveKey(i, orderedKeyXs[i].Value);
                    orderedKeyYs[i] = new CurveKey(i, orderedKeyYs[i].Value);
                    orderedKeyZs[i] = new CurveKey(i, orderedKeyZs[i].Value);
                }

                _curveX.Keys.Clear();
                _curveY.Keys.Clear();
                _curveZ.Keys.Clear();

                foreach (var key in orderedKeyXs)
                    _curveX.Keys.Add(key);

                foreach (var key in orderedKeyYs)
                    _curveY.Keys.Add(key);

                foreach (var key in orderedKeyZs)
                    _curveZ.Keys.Add(key);
            }

            // Constant loops hold the end values when the path is sampled outside the key range.
            _curveX.PreLoop = _curveY.PreLoop = _curveZ.PreLoop = CurveLoopType.Constant;
            _curveX.PostLoop = _curveY.PostLoop = _curveZ.PostLoop = CurveLoopType.Constant;

            ComputeTangents(_curveX, _curveY, _curveZ);

            int[] indexbuf;

            var indices = new List<int>();

            var vertices = new List<ShaftVertexFormat>();

            this.numPrimitives = 0;
            this.numVertices = 0;

            var offset = Vector3.Zero;
            // Uses the possibly enlarged key count: a rubber band with 3 keys has 7 keys here, so
            // Steps 10 gives 70 samples.
            Dictionary<int, List<Vector3>> res = ObjectHelper.ExtrudePointsAlongCurve(CreationNormal, circle, _curveX, _curveY, _curveZ, _curveX.Keys.Count * Steps, Matrix.Identity, StartScale, EndScale, _useWorldCreationNormal, offset);
            ShaftVertexFormat[] vtx = new ShaftVertexFormat[res.Count * circle.Count];
                foreach (var ring in res.Keys)
                {
                    int ringSublevel = ring * circle.Count;

                    int k = 0;
                    foreach (var vert in res[ring])
                    {
                        vtx[ringSublevel + k] = new ShaftVertexFormat(vert, Vector3.One, Vector2.Zero);
                        k += 1;
                    }
                }


            int pcount = (circle.Count - 1) * (res.Keys.Count - 1) * 2;

            int idxcount = pcount * 3;
            indexbuf = new int[idxcount];     // 6 vertices per segment -> prev_idx to idx -> 2 triangles in a quad-like structure

            BuildGeometry(res, vtx, indexbuf, vertices);

            var indexBufferList = indexbuf.ToList();
            var verticesList = vtx.ToList();
            ObjectHelper.SplitPerVertexNormal(ref verticesList, ref indexBufferList, vertices.Count);

            numPrimitives += indexBufferList.Count / 3;
            numVertices += verticesList.Count;

            vertices.AddRange(verticesList);

            subObjectInfos.Clear();
            subObjectInfos.Add(new SubObjectInfo(0, indices.Count, indexBufferList.Count, verticesList.Count, indexBufferList.Count / 3, verticesList.Select(x => x.Position).ToList(),
                indexBufferList.ToList(), vertices.Select(x => x.Position).ToList()));

            indices.AddRange(indexBufferList);

            // The guide's cover uses its own four-point profile with half-sizes 0.05 and 0.03, and
            // rubber bands never get one. Its sample count follows the same formula as in
            // BuildRamp.
            if (RampStartCover && !isRubber)
            {
                circle = new List<Vector3>();
                circle.Add(new Vector3(.05f, .03f, .03f));
                circle.Add(new Vector3(-.05f, .03f, .03f));
                circle.Add(new Vector3(-.05f, -.03f, .03f));
                circle.Add(new Vector3(.05f, -.03f, .03f));

                var coverSteps = (RampStartCoverRange - RampStartCoverOffset) * Steps * 3.0f;

                res = ObjectHelper.ExtrudePointsAlongCurve(CreationNormal, circle, _curveX, _curveY, _curveZ, (int)Math.Max(3, _curveX.Keys.Count * coverSteps), Matrix.Identity, StartScale, EndScale, _useWorldCreationNormal, offset, RampStartCoverOffset, RampStartCoverRange);

                var coverVtx = new ShaftVertexFormat[res.Count * circle.Count];

                foreach (var ring in res.Keys)
                {
                    int ringSublevel = ring * circle.Count;

                    int k = 0;
                    foreach (var vert in res[ring])
                    {
                        coverVtx[ringSublevel + k] = new ShaftVertexFormat(vert, Vector3.One, Vector2.Zero);
                        k += 1;
                    }
                }

                pcount = (circle.Count - 1) * (res.Keys.Count - 1) * 2;
                numPrimitives += pcount;

                idxcount = pcount * 3;
                indexbuf = new int[idxcount];     // 6 vertices per segment -> prev_idx to idx -> 2 triangles in a quad-like structure

                BuildGeometry(res, coverVtx, indexbuf, vertices);
                numVertices += circle.Count * res.Keys.Count;

                subObjectInfos.Add(new SubObjectInfo(0, indices.Count, indexbuf.Length, coverVtx.Length, indexbuf.Length / 3, coverVtx.Select(x => x.Position).ToList(),
                    indexbuf.ToList(), vtx.Select(x => x.Position).ToList()));

                indices.AddRange(indexbuf);
                vertices.AddRange(coverVtx);
            }

            // Same centring as the other builders: the box centre is removed from the vertices and
            // Partvertices, and the culling box is taken again from the centred positions.
            _cullingBox = BoundingBox.CreateFromPoints(vertices.Select(x => x.Position));

            var theOffset = Vector3.Lerp(_cullingBox.Min, _cullingBox.Max, 0.5f);
            var centredVertices = vertices.ToArray();
            var toCentre = Matrix.CreateTranslation(theOffset);
            toCentre = Matrix.Invert(toCentre);
            for (int i = 0; i < centredVertices.Length; i += 1)
                centredVertices[i].Position = Vector3.Transform(centredVertices[i].Position, toCentre);

            subObjectInfos_PerMesh = new List<List<List<Vector3>>> { new List<List<Vector3>>() };
            this.indices = new List<List<List<int>>> { new List<List<int>>() };

            int counter = 0;
            foreach (var subObject in subObjectInfos)
            {
                subObjectInfos_PerMesh[0].Add(new List<Vector3>());
                this.indices[0].Add(new List<int>());
                for (int i = 0; i < subObject.Partvertices.Count; i += 1)
                    subObject.Partvertices[i] = Vector3.Transform(subObject.Partvertices[i], toCentre);

                subObjectInfos_PerMesh[0][counter].AddRange(centredVertices.Select(x => x.Position));
                this.indices[0][counter].AddRange(subObject.Indices);
                counter += 1;
            }

            _cullingBox = BoundingBox.CreateFromPoints(centredVertices.Select(x => x.Position));

            _indexBuffer = new IndexBuffer(GameCore.Game.GraphicsDevice, IndexElementSize.ThirtyTwoBits, indices.Count, BufferUsage.WriteOnly);
            _indexBuffer.SetData(indices.ToArray());

            GpuVertexBuffer = new VertexBuffer(GameCore.Game.GraphicsDevice, _vertexDecl, vertices.Count, BufferUsage.WriteOnly);
            GpuVertexBuffer.SetData(centredVertices);

            if (!_useBvhCollision)
                Translation = theOffset;
        }

        private void OnKeyChanged(object sender, EventArgs args)
        {
            // The edit is in the keys, whose order a Position edit can change. Vertices follows
            // them, so the rebuild does not copy the old points back over the edit.
            for (int k = 0; k < Vertices.Count; k++)
                Vertices[k] = new Vector3(CurveX.Keys[k].Value, CurveY.Keys[k].Value, CurveZ.Keys[k].Value);
            // The rebuild runs under the locks with Rebuild set, so Init writes these same points
            // back into the keys before building.
            TraceShaftRebuild();
        }


        /// <summary>
        /// Fills _vtx with an unindexed 36-vertex box around center, two triangles per face, and
        /// uploads it to a new vertex buffer of that size. The culling box spans ±extents around
        /// the origin, while meshBoundingBox is taken from the shifted positions, so the two differ
        /// by center.
        /// </summary>
        protected void BuildDrawBox(GraphicsDevice device, Vector3 center, Vector3 extents, out BoundingBox meshBoundingBox)
        {
            Vector3 corner1 = new Vector3(-extents.X, extents.Y, extents.Z);
            Vector3 corner2 = new Vector3(extents.X, extents.Y, extents.Z);
            Vector3 corner3 = new Vector3(extents.X, -extents.Y, extents.Z);
            Vector3 corner4 = new Vector3(-extents.X, -extents.Y, extents.Z);
            Vector3 corner5 = new Vector3(-extents.X, extents.Y, -extents.Z);
            Vector3 corner6 = new Vector3(extents.X, extents.Y, -extents.Z);
            Vector3 corner7 = new Vector3(extents.X, -extents.Y, -extents.Z);
            Vector3 corner8 = new Vector3(-extents.X, -extents.Y, -extents.Z);

            Vector3 T = Vector3.Zero, B = Vector3.Zero, N = Vector3.Zero;

            this._cullingBox = BoundingBox.CreateFromPoints(new Vector3[]
            {
                corner1, corner2, corner3, corner4, corner5, corner6, corner7, corner8
            });

            // The cross-product normals given here are replaced by the loop below.
            _vtx = new ShaftVertexFormat[]{
                //FRONT PLANE
                new ShaftVertexFormat(center + corner1, Vector3.Cross(corner2 - corner1, corner3 - corner2), new Vector2(0,0)),
                new ShaftVertexFormat(center + corner2, Vector3.Cross(corner2 - corner1, corner3 - corner2), new Vector2(1,0)),
                new ShaftVertexFormat(center + corner3, Vector3.Cross(corner2 - corner1, corner3 - corner2), new Vector2(1,1)),
                new ShaftVertexFormat(center + corner3, Vector3.Cross(corner4 - corner3, corner1 - corner4), new Vector2(1,1)),
                new ShaftVertexFormat(center + corner4, Vector3.Cross(corner4 - corner3, corner1 - corner4), new Vector2(0,1)),
                new ShaftVertexFormat(center + corner1, Vector3.Cross(corner4 - corner3, corner1 - corner4), new Vector2(0,0)),

                //RIGHT PLANE
                new ShaftVertexFormat(center + corner2, Vector3.Cross(corner6 - corner2, corner7 - corner6), new Vector2(0,0)),
                new ShaftVertexFormat(center + corner6, Vector3.Cross(corner6 - corner2, corner7 - corner6), new Vector2(1,0)),
                new ShaftVertexFormat(center + corner7, Vector3.Cross(corner6 - corner2, corner7 - corner6), new Vector2(1,1)),
                new ShaftVertexFormat(center + corner7, Vector3.Cross(corner3 - corner7, corner2 - corner3), new Vector2(1,1)),
                new ShaftVertexFormat(center + corner3, Vector3.Cross(corner3 - corner7, corner2 - corner3), new Vector2(0,1)),
                new ShaftVertexFormat(center + corner2, Vector3.Cross(corner3 - corner7, corner2 - corner3), new Vector2(0,0)),

                //BACK PLANE
                new ShaftVertexFormat(center + corner6, Vector3.Cross(corner5 - corner6, corner8 - corner5), new Vector2(0,0)),
                new ShaftVertexFormat(center + corner5, Vector3.Cross(corner5 - corner6, corner8 - corner5), new Vector2(1,0)),
                new ShaftVertexFormat(center + corner8, Vector3.Cross(corner5 - corner6, corner8 - corner5), new Vector2(1,1)),
                new ShaftVertexFormat(center + corner8, Vector3.Cross(corner7 - corner8, corner6 - corner7), new Vector2(1,1)),
                new ShaftVertexFormat(center + corner7, Vector3.Cross(corner7 - corner8, corner6 - corner7), new Vector2(0,1)),
                new ShaftVertexFormat(center + corner6, Vector3.Cross(corner7 - corner8, corner6 - corner7), new Vector2(0,0)),

                //LEFT PLANE
                new ShaftVertexFormat(center + corner5, Vector3.Cross(corner1 - corner5, corner4 - corner1), new Vector2(0,0)),
                new ShaftVertexFormat(center + corner1, Vector3.Cross(corner1 - corner5, corner4 - corner1), new Vector2(1,0)),
                new ShaftVertexFormat(center + corner4, Vector3.Cross(corner1 - corner5, corner4 - corner1), new Vector2(1,1)),
                new ShaftVertexFormat(center + corner4, Vector3.Cross(corner8 - corner4, corner5 - corner8), new Vector2(1,1)),
                new ShaftVertexFormat(center + corner8, Vector3.Cross(corner8 - corner4, corner5 - corner8), new Vector2(0,1)),
                new ShaftVertexFormat(center + corner5, Vector3.Cross(corner8 - corner4, corner5 - corner8), new Vector2(0,0)),

                //TOP PLANE
                new ShaftVertexFormat(center + corner5, Vector3.Cross(corner6 - corner5, corner2 - corner6), new Vector2(0,0)),
                new ShaftVertexFormat(center + corner6, Vector3.Cross(corner6 - corner5, corner2 - corner6), new Vector2(1,0)),
                new ShaftVertexFormat(center + corner2, Vector3.Cross(corner6 - corner5, corner2 - corner6), new Vector2(1,1)),
                new ShaftVertexFormat(center + corner2, Vector3.Cross(corner1 - corner2, corner5 - corner1), new Vector2(1,1)),
                new ShaftVertexFormat(center + corner1, Vector3.Cross(corner1 - corner2, corner5 - corner1), new Vector2(0,1)),
                new ShaftVertexFormat(center + corner5, Vector3.Cross(corner1 - corner2, corner5 - corner1), new Vector2(0,0)),

                //BOTTOM PLANE
                new ShaftVertexFormat(center + corner4, Vector3.Cross(corner3 - corner4, corner7 - corner3), new Vector2(0,0)),
                new ShaftVertexFormat(center + corner3, Vector3.Cross(corner3 - corner4, corner7 - corner3), new Vector2(1,0)),
                new ShaftVertexFormat(center + corner7, Vector3.Cross(corner3 - corner4, corner7 - corner3), new Vector2(1,1)),
                new ShaftVertexFormat(center + corner7, Vector3.Cross(corner8 - corner7, corner4 - corner8), new Vector2(1,1)),
                new ShaftVertexFormat(center + corner8, Vector3.Cross(corner8 - corner7, corner4 - corner8), new Vector2(0,1)),
                new ShaftVertexFormat(center + corner4, Vector3.Cross(corner8 - corner7, corner4 - corner8), new Vector2(0,0)),
            };

            // Each group of three vertices is one triangle, and all three get the basis computed
            // from its positions and texture coordinates.
            for (int i = 0; i < _vtx.Length; i += 3)
            {
                var p1 = _vtx[i].Position;
                var p2 = _vtx[i + 1].Position;
                var p3 = _vtx[i + 2].Position;

                var uv1 = _vtx[i].TextureCoordinate0;
                var uv2 = _vtx[i + 1].TextureCoordinate0;
                var uv3 = _vtx[i + 2].TextureCoordinate0;

                //Here we compute our Tangent basis to map the normals into world space
                PolyHelper.ComputeFaceTBN(p1, p3, p2, uv1, uv3, uv2, ref T, ref B, ref N);

                _vtx[i].Normal = N;
                _vtx[i + 1].Normal = N;
                _vtx[i + 2].Normal = N;

                _vtx[i].Tangent = T;
                _vtx[i + 1].Tangent = T;
                _vtx[i + 2].Tangent = T;

                _vtx[i].BiNormal = B;
                _vtx[i + 1].BiNormal = B;
                _vtx[i + 2].BiNormal = B;
            }

            // 36 is six faces × two triangles × three vertices, matching the length of _vtx.
            GpuVertexBuffer = new VertexBuffer(device, _vertexDecl, 36, BufferUsage.WriteOnly);
            GpuVertexBuffer.SetData(_vtx);

            var myvertices = new List<Vector3>();

            foreach (var v in Vtx)
                myvertices.Add(v.Position);

            meshBoundingBox = BoundingBox.CreateFromPoints(myvertices);
        }

        #endregion
    }
}
