/*
 * Builds a renderable, optionally extruded mesh from a closed outline of 3D points. BuildPolyMesh
 * mirrors the outline about the object's own axes, can smooth it with per-axis curves, projects it
 * onto the XZ plane and triangulates it by ear cutting to form a flat cap. If Extrude is set, it
 * adds a wall swept along a distance curve, then uploads vertex and index buffers and recentres
 * the geometry. Init and SetupModelData wrap those buffers in a one-bone Model and ShaftModelData
 * with one mesh part per SubObjectInfo. Property setters rebuild through RebuildPolyMesh under
 * three shared mutexes, and CreateObject and SerializeOjects round-trip the settings through a
 * keyed bag.
 */
using System.Linq;

namespace Drawables
{
	public class PolyMesh : Drawables.CustomModel
	{
		private BulletXNA.BulletCollision.BoxShape _collisionShapeMesh;
		/// <summary>
		/// Extrusion depth; a value above the payload threshold in BuildPolyMesh adds a wall whose
		/// far end sits at -Extrude on the distance curve.
		/// </summary>
		private float _extrude;
		protected int NumLoDs;
		protected int CurrentLod;
		/// <summary>
		/// Sized from payload values here and not read elsewhere in this class.
		/// </summary>
		private float[] LoDSeparationDistances;
		private int[] LoDDetailSteps;
		/// <summary>
		/// Samples taken per outline vertex when Smooth is on; the smoothed outline gets
		/// Vertices.Count * Steps points.
		/// </summary>
		private int _steps;
		private bool _smooth;
		/// <summary>
		/// Sub-parts of the built geometry: the triangulated cap first, then the extruded wall if
		/// any. Cleared and refilled by every BuildPolyMesh, and read by SetupModelData to make one
		/// mesh part each.
		/// </summary>
		private System.Collections.Generic.List<SubObjectInfo> SubObjectsParts;
		private bool _useBvhCollision;
		private bool _mirrorX;
		private bool _mirrorY;
		private bool _mirrorZ;
		/// <summary>
		/// Collision geometry laid out as [model][part]: index 0 is the only model, and each inner
		/// list matches one SubObjectsParts entry. Filled by BuildPolyMesh and passed to
		/// BuildOptimizedBvhs.
		/// </summary>
		private System.Collections.Generic.List<System.Collections.Generic.List<System.Collections.Generic.List<Microsoft.Xna.Framework.Vector3>>> _vertexCoordsPart;
		private System.Collections.Generic.List<System.Collections.Generic.List<System.Collections.Generic.List<int>>> _indexCoordsPart;
		/// <summary>
		/// Only sets defaults from payload values; no geometry or GPU buffers exist until
		/// Initialize runs.
		/// </summary>
		public PolyMesh()
		{
			_extrude = AssemblyLoading.EmbeddedPayloadOne.GetFloat(1980);
			NumLoDs = AssemblyLoading.EmbeddedPayloadOne.GetInt(1984);
			LoDSeparationDistances = new float[AssemblyLoading.EmbeddedPayloadOne.GetInt(1988)];
			LoDDetailSteps = new int[AssemblyLoading.EmbeddedPayloadOne.GetInt(1992)];
			_steps = AssemblyLoading.EmbeddedPayloadOne.GetInt(1996);
			SubObjectsParts = new System.Collections.Generic.List<SubObjectInfo>();
			_useBvhCollision = AssemblyLoading.EmbeddedPayloadOne.GetInt(2000) != 0;
		}

		[System.ComponentModel.DefaultValue(false)]
		[System.ComponentModel.DisplayName("Extrude")]
		[System.ComponentModel.Browsable(true)]
		[System.ComponentModel.Category("Mesh Properties")]
		[System.ComponentModel.Bindable(true)]
		public float Extrude
		{
			get
			{
				return _extrude;
			}

			set
			{
				// Clamped before the comparison below, so an out-of-range value that clamps to the
				// stored one is treated as equal.
				value = Microsoft.Xna.Framework.MathHelper.Clamp(value, AssemblyLoading.EmbeddedPayloadOne.GetFloat(1604), AssemblyLoading.EmbeddedPayloadOne.GetFloat(1608));
				// The equality result (1 when unchanged, 0 when changed) is matched against a
				// payload flag to decide on a rebuild. The field is stored first so BuildPolyMesh
				// reads the new depth.
				bool needsRebuild = (_extrude == value ? 1 : 0) == AssemblyLoading.EmbeddedPayloadOne.GetInt(1612);
				_extrude = value;
				if (needsRebuild)
				{
					RebuildPolyMesh();
				}
			}
		}

		/// <summary>
		/// Regenerates geometry after a mesh property change while the physics, update and
		/// page-flip threads are held off, so none of them sees half-replaced buffers.
		/// </summary>
		private void RebuildPolyMesh()
		{
			// The three mutexes are taken in a fixed order; other code that takes more than one of
			// them should use the same order to avoid deadlock.
			Interfaces.VTLock._mutexBulletThread.WaitOne();
			Interfaces.VTLock._mutexUpdateThread.WaitOne();
			Interfaces.VTLock._mutexPageFlip.WaitOne();
			try
			{
				// Init only calls BuildPolyMesh when Rebuild is set or no vertex buffer exists, so
				// this flag decides whether the change reaches the GPU buffers.
				Rebuild = AssemblyLoading.EmbeddedPayloadOne.GetInt(1616) != 0;
				// This overwrites whatever UseBvhCollision held before the rebuild.
				UseBvhCollision = AssemblyLoading.EmbeddedPayloadOne.GetInt(1620) != 0;
				Initialize();
			}
			finally
			{
				// Released also when the rebuild throws, so the other threads are not blocked.
				Interfaces.VTLock._mutexBulletThread.ReleaseMutex();
				Interfaces.VTLock._mutexUpdateThread.ReleaseMutex();
				Interfaces.VTLock._mutexPageFlip.ReleaseMutex();
			}
		}

		[System.Xml.Serialization.XmlIgnore]
		public override System.Type DataClassificationType
		{
			get
			{
				// Null until SetupModelData has run; after that it is the runtime type of the
				// model data.
				if (modelData == null)
				{
					return null;
				}

				return modelData.GetType();
			}
		}

		/// <summary>
		/// Adds collision only on the BVH path, and only once model data with triangle arrays
		/// exists. With BVH off, nothing is built here.
		/// </summary>
		protected override void SetupCollisionData()
		{
			if (_useBvhCollision)
			{
				if (base.ModelData != null)
				{
					if (((ShaftModelData)modelData).TriangleIndexVertexArrays != null)
					{
						base.GenerateBulletBVHCollission();
					}
				}
			}
		}

		protected override void Init(Microsoft.Xna.Framework.Graphics.GraphicsDevice device)
		{
			// Holds the page-flip mutex so rendering never uses buffers or model data while they
			// are being replaced.
			Interfaces.VTLock._mutexPageFlip.WaitOne();
			try
			{
				base.Init(device);
				// The vertex declaration and device are static and shared by every CustomModel, so
				// only the first instance creates them. BuildPolyMesh depends on this because it
				// builds its vertex buffer with this declaration.
				if (CustomModel._vertexDecl == null)
				{
					CustomModel._device = device;
					CustomModel._vertexDecl = new Microsoft.Xna.Framework.Graphics.VertexDeclaration(PinballShared.ShaftVertexFormat.VertexDeclaration.GetVertexElements());
				}

				if ((GpuVertexBuffer == null) || Rebuild)
				{
					BuildPolyMesh();
				}

				// Order matters: SetupModelData needs the new buffers and SubObjectsParts, and the
				// bounding box assigned next is the _cullingBox that BuildPolyMesh recomputed.
				SetupModelData();
				SetupLocalBoneTransforms();
				modelData.MeshBoundingBox = _cullingBox;
				BindModel(modelData);
			}
			finally
			{
				Interfaces.VTLock._mutexPageFlip.ReleaseMutex();
			}
		}

		public override object Clone()
		{
			return Clone(AssemblyLoading.EmbeddedPayloadOne.GetInt(1624) != 0);
		}

		public override object Clone(bool isReference)
		{
			// The vertex list is copied so that later edits to either object's outline do not
			// affect the other. Initialize must follow setting Vertices because BuildPolyMesh
			// reads them.
			Drawables.PolyMesh clone = new Drawables.PolyMesh();
			clone.ModelDescription = (Interfaces.DataDescription)ModelDescription.Clone();
			// The clone's name is this name plus a suffix string from the payload.
			clone.Name = Name + AssemblyLoading.EmbeddedPayloadTwo.GetString(1192);
			clone.Vertices = new System.Collections.Generic.List<Microsoft.Xna.Framework.Vector3>(this.Vertices);
			clone.Initialize();
			// Each property setter after Initialize may call RebuildPolyMesh, so the clone can be
			// rebuilt several times before SetupCollisionData runs.
			clone.UseBvhCollision = this.UseBvhCollision;
			clone.Extrude = this.Extrude;
			clone.Steps = this.Steps;
			clone.Smooth = this.Smooth;
			clone.SetupCollisionData();
			return clone;
		}

		public override object CreateObject(Interfaces.SerializableDictionary<object, object> serializeBag, Interfaces.IResourceManager resourceManager, Interfaces.SceneRoots sceneRoots)
		{
			Drawables.PolyMesh polyMesh = new Drawables.PolyMesh();
			// The new mesh is attached to the world root before any geometry exists.
			sceneRoots.WorldRoot.AddChild(polyMesh);
			// Keys guarded by ContainsKey are optional; keys read directly (transform, vertices,
			// extrude, steps, BVH flag, ID) must be present in the bag. Each key is the same
			// payload string entry that SerializeOjects writes.
			if (serializeBag.ContainsKey(AssemblyLoading.EmbeddedPayloadTwo.GetString(136)))
			{
				polyMesh.ModelDescription = (Interfaces.DataDescription)(serializeBag[AssemblyLoading.EmbeddedPayloadTwo.GetString(136)]);
			}

			if (serializeBag.ContainsKey(AssemblyLoading.EmbeddedPayloadTwo.GetString(155)))
			{
				polyMesh.Name = (string)(serializeBag[AssemblyLoading.EmbeddedPayloadTwo.GetString(155)]);
			}

			polyMesh.WorldTransform = (Microsoft.Xna.Framework.Matrix)(serializeBag[AssemblyLoading.EmbeddedPayloadTwo.GetString(164)]);
			polyMesh.Vertices = (System.Collections.Generic.List<Microsoft.Xna.Framework.Vector3>)(serializeBag[AssemblyLoading.EmbeddedPayloadTwo.GetString(1203)]);
			// Vertices must be set before this call because BuildPolyMesh triangulates them. The
			// settings after it are applied through setters that may rebuild.
			polyMesh.Initialize();
			polyMesh.Extrude = (float)(serializeBag[AssemblyLoading.EmbeddedPayloadTwo.GetString(1220)]);
			polyMesh.Steps = (int)(serializeBag[AssemblyLoading.EmbeddedPayloadTwo.GetString(1235)]);
			polyMesh.UseBvhCollision = (bool)(serializeBag[AssemblyLoading.EmbeddedPayloadTwo.GetString(193)]);
			if (serializeBag.ContainsKey(AssemblyLoading.EmbeddedPayloadTwo.GetString(1246)))
			{
				polyMesh.Smooth = (bool)(serializeBag[AssemblyLoading.EmbeddedPayloadTwo.GetString(1246)]);
			}

			if (serializeBag.ContainsKey(AssemblyLoading.EmbeddedPayloadTwo.GetString(1259)))
			{
				polyMesh.MirrorX = (bool)(serializeBag[AssemblyLoading.EmbeddedPayloadTwo.GetString(1259)]);
			}

			if (serializeBag.ContainsKey(AssemblyLoading.EmbeddedPayloadTwo.GetString(1274)))
			{
				polyMesh.MirrorY = (bool)(serializeBag[AssemblyLoading.EmbeddedPayloadTwo.GetString(1274)]);
			}

			if (serializeBag.ContainsKey(AssemblyLoading.EmbeddedPayloadTwo.GetString(1289)))
			{
				polyMesh.MirrorZ = (bool)(serializeBag[AssemblyLoading.EmbeddedPayloadTwo.GetString(1289)]);
			}

			// The transform and description are applied again after the setters. A rebuild without
			// BVH sets Translation to the geometry centre at the end of BuildPolyMesh, which would
			// otherwise override the stored placement.
			polyMesh.WorldTransform = (Microsoft.Xna.Framework.Matrix)(serializeBag[AssemblyLoading.EmbeddedPayloadTwo.GetString(164)]);
			if (serializeBag.ContainsKey(AssemblyLoading.EmbeddedPayloadTwo.GetString(136)))
			{
				polyMesh.ModelDescription = (Interfaces.DataDescription)(serializeBag[AssemblyLoading.EmbeddedPayloadTwo.GetString(136)]);
			}

			// The stored ID is passed to IDGenerator.FixID, and the ID it returns is assigned to
			// the mesh.
			ushort id = (ushort)(serializeBag[AssemblyLoading.EmbeddedPayloadTwo.GetString(469)]);
			polyMesh.ID = Interfaces.IDGenerator.FixID(ref id, polyMesh);
			polyMesh.SetupCollisionData();
			// Set once more after collision setup so the final placement is the serialized one.
			polyMesh.WorldTransform = (Microsoft.Xna.Framework.Matrix)(serializeBag[AssemblyLoading.EmbeddedPayloadTwo.GetString(164)]);
			return polyMesh;
		}

		public override bool SerializeOjects(out Interfaces.SerializableDictionary<object, object> serializeBag, out System.Type[] xmlTypes)
		{
			// Spawned instances write nothing: both outputs are null and only the payload result
			// is returned.
			if (IsSpawned)
			{
				xmlTypes = null;
				serializeBag = null;
				return AssemblyLoading.EmbeddedPayloadOne.GetInt(1628) != 0;
			}

			serializeBag = new Interfaces.SerializableDictionary<object, object>();
			if (ModelDescription != null)
			{
				// The array size and the slot index both come from the payload; the slot holds the
				// description's runtime type for XML serialization.
				xmlTypes = new System.Type[AssemblyLoading.EmbeddedPayloadOne.GetInt(1632)];
				xmlTypes[AssemblyLoading.EmbeddedPayloadOne.GetInt(1636)] = ModelDescription.GetType();
				serializeBag.Add(AssemblyLoading.EmbeddedPayloadTwo.GetString(136), ModelDescription);
			}
			else
			{
				xmlTypes = null;
			}

			// Keys use the same payload string entries that CreateObject reads. Private fields are
			// stored directly, so no setter or rebuild runs here.
			serializeBag.Add(AssemblyLoading.EmbeddedPayloadTwo.GetString(469), ID);
			serializeBag.Add(AssemblyLoading.EmbeddedPayloadTwo.GetString(164), WorldTransform);
			serializeBag.Add(AssemblyLoading.EmbeddedPayloadTwo.GetString(155), Name);
			serializeBag.Add(AssemblyLoading.EmbeddedPayloadTwo.GetString(1203), Vertices);
			serializeBag.Add(AssemblyLoading.EmbeddedPayloadTwo.GetString(1220), _extrude);
			serializeBag.Add(AssemblyLoading.EmbeddedPayloadTwo.GetString(1235), _steps);
			serializeBag.Add(AssemblyLoading.EmbeddedPayloadTwo.GetString(193), _useBvhCollision);
			serializeBag.Add(AssemblyLoading.EmbeddedPayloadTwo.GetString(1246), _smooth);
			serializeBag.Add(AssemblyLoading.EmbeddedPayloadTwo.GetString(1259), _mirrorX);
			serializeBag.Add(AssemblyLoading.EmbeddedPayloadTwo.GetString(1274), _mirrorY);
			serializeBag.Add(AssemblyLoading.EmbeddedPayloadTwo.GetString(1289), _mirrorZ);
			return AssemblyLoading.EmbeddedPayloadOne.GetInt(1640) != 0;
		}

		public override PinballShared.ShaftVertexFormat[] Vtx
		{
			get
			{
				// Holds the vertices from the last BuildPolyMesh, with cap vertices first and any
				// extruded wall vertices after them.
				return _vtx;
			}
		}

		/// <summary>
		/// Full setup sequence: ensure a description, build or reuse buffers in Init, then base
		/// setup and fast properties. The per-node render dictionaries are recreated, so render
		/// state cached for the old model is dropped, and collision is set up last.
		/// </summary>
		public override void Initialize()
		{
			if (ModelDescription == null)
			{
				ModelDescription = new Interfaces.DataDescription();
			}

			Init(EngineCoreData.GameCore.Game.GraphicsDevice);
			base.Initialize();
			BuildFastProperties();
			_renderBags = new System.Collections.Concurrent.ConcurrentDictionary<Interfaces.IDrawableNode, Interfaces.IModelPartsMaterialData[]>();
			_normalsPassDidRender = new System.Collections.Concurrent.ConcurrentDictionary<Interfaces.IDrawableNode, bool>();
			SetupCollisionData();
		}

		public override void Dispose()
		{
			base.Dispose();
			// The index buffer is disposed only inside this check because BuildPolyMesh always
			// creates both buffers together.
			if (GpuVertexBuffer != null)
			{
				GpuVertexBuffer.Dispose();
				GpuVertexBuffer = null;
				_indexBuffer.Dispose();
				_indexBuffer = null;
			}
		}

		protected override void SetupModelData()
		{
			// The current description is kept and restored at the end, so it survives the creation
			// of new model data.
			Interfaces.DataDescription modelDataOld = ModelDescription;
			System.Collections.Generic.List<Microsoft.Xna.Framework.Graphics.ModelMeshPart> parts = new System.Collections.Generic.List<Microsoft.Xna.Framework.Graphics.ModelMeshPart>();
			// Every part shares the same vertex and index buffer. StartIndex and VertexOffset
			// select each part's range; for the extruded wall, StartIndex equals the cap's index
			// count.
			foreach (SubObjectInfo info in SubObjectsParts)
			{
				Microsoft.Xna.Framework.Graphics.ModelMeshPart part = new Microsoft.Xna.Framework.Graphics.ModelMeshPart();
				part.VertexBuffer = GpuVertexBuffer;
				part.IndexBuffer = _indexBuffer;
				part.PrimitiveCount = info.NumPrimitives;
				part.NumVertices = info.NumVertices;
				part.StartIndex = info.StartIndex;
				part.VertexOffset = info.Offset;
				parts.Add(part);
			}

			Microsoft.Xna.Framework.Graphics.ModelMesh mesh = new Microsoft.Xna.Framework.Graphics.ModelMesh(EngineCoreData.GameCore.Game.GraphicsDevice, parts);
			mesh.BoundingSphere = Microsoft.Xna.Framework.BoundingSphere.CreateFromBoundingBox(_cullingBox);
			mesh.ParentBone = null;
			mesh.Name = AssemblyLoading.EmbeddedPayloadTwo.GetString(1304);
			System.Collections.Generic.List<Microsoft.Xna.Framework.Graphics.ModelMesh> meshes = new System.Collections.Generic.List<Microsoft.Xna.Framework.Graphics.ModelMesh>();
			meshes.Add(mesh);
			// A single root bone owns the one mesh; BoneTransforms is sized to the bone count,
			// which is one.
			Microsoft.Xna.Framework.Graphics.ModelBone bone = new Microsoft.Xna.Framework.Graphics.ModelBone();
			bone.Index = AssemblyLoading.EmbeddedPayloadOne.GetInt(1644);
			bone.Name = AssemblyLoading.EmbeddedPayloadTwo.GetString(1304);
			bone.AddMesh(mesh);
			Interfaces.SerializableGenericList<Microsoft.Xna.Framework.Graphics.ModelBone> bones = new Interfaces.SerializableGenericList<Microsoft.Xna.Framework.Graphics.ModelBone>();
			bones.Add(bone);
			mesh.ParentBone = bone;
			modelData = new Drawables.ShaftModelData(this, mesh, parts, GpuVertexBuffer, _indexBuffer, numVertices, numPrimitives);
			Microsoft.Xna.Framework.Graphics.Model model = new Microsoft.Xna.Framework.Graphics.Model(EngineCoreData.GameCore.Game.GraphicsDevice, bones, meshes);
			((ShaftModelData)modelData).Model = model;
			((ShaftModelData)modelData).Model.Root = bone;
			((ShaftModelData)modelData).BoneTransforms = new Microsoft.Xna.Framework.Matrix[bones.Count];
			System.Collections.Generic.Dictionary<string, object> dictTag = new System.Collections.Generic.Dictionary<string, object>();
			model.Tag = dictTag;
			// The culling box is stored under two tag keys, next to a unit vector, an identity
			// matrix and the per-part boxes, all keyed by payload strings.
			dictTag.Add(AssemblyLoading.EmbeddedPayloadTwo.GetString(491), _cullingBox);
			dictTag.Add(AssemblyLoading.EmbeddedPayloadTwo.GetString(514), _cullingBox);
			dictTag.Add(AssemblyLoading.EmbeddedPayloadTwo.GetString(545), Microsoft.Xna.Framework.Vector3.One);
			dictTag.Add(AssemblyLoading.EmbeddedPayloadTwo.GetString(572), Microsoft.Xna.Framework.Matrix.Identity);
			modelData.MeshPartsBoundingBoxes = new System.Collections.Generic.List<System.Collections.Generic.List<Microsoft.Xna.Framework.BoundingBox>>();
			modelData.MeshPartsBoundingBoxes.Add(new System.Collections.Generic.List<Microsoft.Xna.Framework.BoundingBox>());
			foreach (SubObjectInfo subP in SubObjectsParts)
			{
				// Partvertices were already shifted by the recentring transform in BuildPolyMesh,
				// so these boxes are in the same space as the uploaded vertices.
				Microsoft.Xna.Framework.BoundingBox box = Microsoft.Xna.Framework.BoundingBox.CreateFromPoints(subP.Partvertices);
				modelData.MeshPartsBoundingBoxes[AssemblyLoading.EmbeddedPayloadOne.GetInt(1648)].Add(box);
			}

			dictTag.Add(AssemblyLoading.EmbeddedPayloadTwo.GetString(613), modelData.MeshPartsBoundingBoxes);
			// Uses the [model][part] lists that BuildPolyMesh filled; they must come from the same
			// build as the current buffers.
			if (_useBvhCollision)
			{
				((ShaftModelData)modelData).BuildOptimizedBvhs(_vertexCoordsPart, _indexCoordsPart);
			}

			if (modelDataOld != null)
			{
				ModelDescription = modelDataOld;
			}
		}

		public bool UseBvhCollision
		{
			get
			{
				return _useBvhCollision;
			}

			set
			{
				// Has no effect until the next SetupCollisionData or SetupModelData.
				_useBvhCollision = value;
			}
		}

		[System.ComponentModel.Browsable(true)]
		[System.ComponentModel.Bindable(true)]
		[System.ComponentModel.DisplayName("Mirror X")]
		[System.ComponentModel.DefaultValue(false)]
		[System.ComponentModel.Category("Mesh Properties")]
		public bool MirrorX
		{
			get
			{
				return _mirrorX;
			}

			set
			{
				// Same rebuild test as Extrude; the field is stored before RebuildPolyMesh so that
				// the mirror applies.
				bool needsRebuild = (_mirrorX == value ? 1 : 0) == AssemblyLoading.EmbeddedPayloadOne.GetInt(1652);
				_mirrorX = value;
				if (needsRebuild)
				{
					RebuildPolyMesh();
				}
			}
		}

		[System.ComponentModel.Bindable(true)]
		[System.ComponentModel.Category("Mesh Properties")]
		[System.ComponentModel.Browsable(true)]
		[System.ComponentModel.DefaultValue(false)]
		[System.ComponentModel.DisplayName("Mirror Y")]
		public bool MirrorY
		{
			get
			{
				return _mirrorY;
			}

			set
			{
				// Same pattern as MirrorX, for the Y axis.
				bool needsRebuild = (_mirrorY == value ? 1 : 0) == AssemblyLoading.EmbeddedPayloadOne.GetInt(1656);
				_mirrorY = value;
				if (needsRebuild)
				{
					RebuildPolyMesh();
				}
			}
		}

		[System.ComponentModel.Bindable(true)]
		[System.ComponentModel.Category("Mesh Properties")]
		[System.ComponentModel.Browsable(true)]
		[System.ComponentModel.DefaultValue(false)]
		[System.ComponentModel.DisplayName("Mirror Z")]
		public bool MirrorZ
		{
			get
			{
				return _mirrorZ;
			}

			set
			{
				// Same pattern as MirrorX, for the Z axis.
				bool needsRebuild = (_mirrorZ == value ? 1 : 0) == AssemblyLoading.EmbeddedPayloadOne.GetInt(1660);
				_mirrorZ = value;
				if (needsRebuild)
				{
					RebuildPolyMesh();
				}
			}
		}

		[System.ComponentModel.Category("Mesh Properties")]
		[System.ComponentModel.DefaultValue(false)]
		[System.ComponentModel.DisplayName("Smooth")]
		[System.ComponentModel.Bindable(true)]
		[System.ComponentModel.Browsable(true)]
		public bool Smooth
		{
			get
			{
				return _smooth;
			}

			set
			{
				// Stored before the rebuild so BuildPolyMesh takes the curve-sampling path.
				bool needsRebuild = (_smooth == value ? 1 : 0) == AssemblyLoading.EmbeddedPayloadOne.GetInt(1664);
				_smooth = value;
				if (needsRebuild)
				{
					RebuildPolyMesh();
				}
			}
		}

		[System.ComponentModel.DefaultValue(false)]
		[System.ComponentModel.Category("Mesh Properties")]
		[System.ComponentModel.DisplayName("Steps")]
		[System.ComponentModel.Browsable(true)]
		[System.ComponentModel.Bindable(true)]
		public int Steps
		{
			get
			{
				return _steps;
			}

			set
			{
				// The rebuild test compares the raw value with the stored one; only the stored
				// value is clamped to the payload range.
				bool needsRebuild = (_steps == value ? 1 : 0) == AssemblyLoading.EmbeddedPayloadOne.GetInt(1668);
				_steps = Microsoft.Xna.Framework.MathHelper.Clamp(value, AssemblyLoading.EmbeddedPayloadOne.GetInt(1672), AssemblyLoading.EmbeddedPayloadOne.GetInt(1676));
				if (needsRebuild)
				{
					RebuildPolyMesh();
				}
			}
		}

		/// <summary>
		/// Needs the static vertex declaration that Init creates, and replaces _vtx, both buffers,
		/// SubObjectsParts, the BVH lists, _cullingBox and the primitive and vertex counts.
		/// </summary>
		public void BuildPolyMesh()
		{
			// The old buffers are freed first because new ones of a different size are created
			// below.
			if (GpuVertexBuffer != null)
			{
				GpuVertexBuffer.Dispose();
				GpuVertexBuffer = null;
				_indexBuffer.Dispose();
				_indexBuffer = null;
			}

			System.Collections.Generic.List<GeometryUtility.CPoint2D> points2d = new System.Collections.Generic.List<GeometryUtility.CPoint2D>();
			System.Collections.Generic.List<Microsoft.Xna.Framework.Vector3> vertices3D;
			// Vertices are treated as world positions. Each one is moved into local space, negated
			// on the chosen axes, then moved back, so mirroring is about the object's own origin.
			// Example with a world translation of (10,0,0): (12,0,0) becomes local (2,0,0), then
			// (-2,0,0), then world (8,0,0).
			if (_mirrorX || _mirrorY || _mirrorZ)
			{
				vertices3D = new System.Collections.Generic.List<Microsoft.Xna.Framework.Vector3>();
				Microsoft.Xna.Framework.Matrix world = WorldTransform;
				Microsoft.Xna.Framework.Matrix invert = Microsoft.Xna.Framework.Matrix.Invert(world);
				foreach (Microsoft.Xna.Framework.Vector3 vv in this.Vertices)
				{
					Microsoft.Xna.Framework.Vector3 v = Microsoft.Xna.Framework.Vector3.Transform(vv, invert);
					v = new Microsoft.Xna.Framework.Vector3(_mirrorX ? -v.X : v.X, _mirrorY ? -v.Y : v.Y, _mirrorZ ? -v.Z : v.Z);
					vertices3D.Add(Microsoft.Xna.Framework.Vector3.Transform(v, world));
				}
			}
			else
			{
				vertices3D = new System.Collections.Generic.List<Microsoft.Xna.Framework.Vector3>(Vertices);
			}

			// One curve per axis, each keyed by vertex index. An extra key at index Count repeats
			// a payload-chosen vertex so the curves can close the outline.
			if (_smooth)
			{
				Xna.Tools.ExtendedCurve outlineX = new Xna.Tools.ExtendedCurve();
				Xna.Tools.ExtendedCurve outlineY = new Xna.Tools.ExtendedCurve();
				Xna.Tools.ExtendedCurve outlineZ = new Xna.Tools.ExtendedCurve();
				for (int i = AssemblyLoading.EmbeddedPayloadOne.GetInt(1680); i < vertices3D.Count; i += AssemblyLoading.EmbeddedPayloadOne.GetInt(1684))
				{
					outlineX.Keys.Add(new Microsoft.Xna.Framework.CurveKey(i, vertices3D[i].X));
					outlineY.Keys.Add(new Microsoft.Xna.Framework.CurveKey(i, vertices3D[i].Y));
					outlineZ.Keys.Add(new Microsoft.Xna.Framework.CurveKey(i, vertices3D[i].Z));
				}

				outlineX.Keys.Add(new Microsoft.Xna.Framework.CurveKey(vertices3D.Count, vertices3D[AssemblyLoading.EmbeddedPayloadOne.GetInt(1688)].X));
				outlineY.Keys.Add(new Microsoft.Xna.Framework.CurveKey(vertices3D.Count, vertices3D[AssemblyLoading.EmbeddedPayloadOne.GetInt(1692)].Y));
				outlineZ.Keys.Add(new Microsoft.Xna.Framework.CurveKey(vertices3D.Count, vertices3D[AssemblyLoading.EmbeddedPayloadOne.GetInt(1696)].Z));
				outlineX.ComputeTangents((Microsoft.Xna.Framework.CurveTangent)AssemblyLoading.EmbeddedPayloadOne.GetInt(1700), (Microsoft.Xna.Framework.CurveTangent)AssemblyLoading.EmbeddedPayloadOne.GetInt(1704));
				outlineY.ComputeTangents((Microsoft.Xna.Framework.CurveTangent)AssemblyLoading.EmbeddedPayloadOne.GetInt(1708), (Microsoft.Xna.Framework.CurveTangent)AssemblyLoading.EmbeddedPayloadOne.GetInt(1712));
				outlineZ.ComputeTangents((Microsoft.Xna.Framework.CurveTangent)AssemblyLoading.EmbeddedPayloadOne.GetInt(1716), (Microsoft.Xna.Framework.CurveTangent)AssemblyLoading.EmbeddedPayloadOne.GetInt(1720));
				// Each sample index i is scaled by a payload factor divided by Steps before the
				// curves are evaluated.
				System.Single normalizedStep = AssemblyLoading.EmbeddedPayloadOne.GetFloat(1724) / Steps;
				for (int i = AssemblyLoading.EmbeddedPayloadOne.GetInt(1728); i < vertices3D.Count * Steps; i += AssemblyLoading.EmbeddedPayloadOne.GetInt(1732))
				{
					float tsx = outlineX.Evaluate(normalizedStep * i);
					float tsy = outlineY.Evaluate(normalizedStep * i);
					float tsz = outlineZ.Evaluate(normalizedStep * i);
					// Only the X and Z samples enter the 2D polygon.
					points2d.Add(new GeometryUtility.CPoint2D(tsx, tsz));
				}
			}
			else
			{
				// Without smoothing, the outline is projected onto XZ by dropping Y.
				points2d.AddRange(vertices3D.Select(x => new GeometryUtility.CPoint2D(x.X, x.Z)));
			}

			PolygonCuttingEar.CPolygonShape polygon2d = new PolygonCuttingEar.CPolygonShape(points2d.ToArray());
			// Ear cutting splits the outline into polygons; NumberOfPolygons is later used
			// directly as the triangle count.
			polygon2d.CutEar();
			System.Collections.Generic.List<Microsoft.Xna.Framework.Vector3> vertexCoords = new System.Collections.Generic.List<Microsoft.Xna.Framework.Vector3>();
			System.Collections.Generic.List<int> indexCoordsList = new System.Collections.Generic.List<int>();
			for (int i = AssemblyLoading.EmbeddedPayloadOne.GetInt(1736); i < polygon2d.NumberOfPolygons; i += AssemblyLoading.EmbeddedPayloadOne.GetInt(1756))
			{
				// Each polygon's points are walked from last to first, which reverses the winding
				// order given by the ear cutter.
				for (int j = polygon2d.Polygons(i).Length - AssemblyLoading.EmbeddedPayloadOne.GetInt(1740); j >= AssemblyLoading.EmbeddedPayloadOne.GetInt(1752); j -= AssemblyLoading.EmbeddedPayloadOne.GetInt(1748))
				{
					// All cap vertices take their Y from one payload-chosen vertex of the outline,
					// so the cap is flat at that height.
					Microsoft.Xna.Framework.Vector3 coord = new Microsoft.Xna.Framework.Vector3((float)polygon2d.Polygons(i)[j].X, vertices3D[AssemblyLoading.EmbeddedPayloadOne.GetInt(1744)].Y, (float)polygon2d.Polygons(i)[j].Y);
					// Matching positions are merged so triangles share vertices. The lookup is
					// linear, so cost grows with the square of the vertex count.
					if (!vertexCoords.Contains(coord))
					{
						vertexCoords.Add(coord);
					}

					System.Int16 index = (System.Int16)vertexCoords.IndexOf(coord);
					indexCoordsList.Add(index);
				}
			}

			Microsoft.Xna.Framework.BoundingBox boxpoly = Microsoft.Xna.Framework.BoundingBox.CreateFromPoints(vertexCoords);
			// Texture coordinates map the XZ bounding box to the range 0 to 1. Example: with X
			// from 2 to 6, a vertex at X = 3 gets (3 - 2) / 4 = 0.25. A cap with no extent in X or
			// Z gives a zero range and non-finite coordinates.
			System.Single xrange = boxpoly.Max.X - boxpoly.Min.X;
			System.Single zrange = boxpoly.Max.Z - boxpoly.Min.Z;
			_vtx = new PinballShared.ShaftVertexFormat[vertexCoords.Count];
			for (int i = AssemblyLoading.EmbeddedPayloadOne.GetInt(1760); i < vertexCoords.Count; i += AssemblyLoading.EmbeddedPayloadOne.GetInt(1776))
			{
				float px = (vertexCoords[i].X - boxpoly.Min.X) / xrange;
				float pz = (vertexCoords[i].Z - boxpoly.Min.Z) / zrange;
				// The normal here comes from payload floats; the loop below overwrites it with
				// face normals.
				_vtx[i] = new PinballShared.ShaftVertexFormat(vertexCoords[i], new Microsoft.Xna.Framework.Vector3(AssemblyLoading.EmbeddedPayloadOne.GetFloat(1764), AssemblyLoading.EmbeddedPayloadOne.GetFloat(1768), AssemblyLoading.EmbeddedPayloadOne.GetFloat(1772)), new Microsoft.Xna.Framework.Vector2(px, pz));
			}

			Microsoft.Xna.Framework.Vector3 tangent = default(Microsoft.Xna.Framework.Vector3);
			Microsoft.Xna.Framework.Vector3 biTangent = default(Microsoft.Xna.Framework.Vector3);
			Microsoft.Xna.Framework.Vector3 normal = default(Microsoft.Xna.Framework.Vector3);
			for (int i = AssemblyLoading.EmbeddedPayloadOne.GetInt(1780); i <= indexCoordsList.Count - AssemblyLoading.EmbeddedPayloadOne.GetInt(1816); i += AssemblyLoading.EmbeddedPayloadOne.GetInt(1812))
			{
				Microsoft.Xna.Framework.Vector3 v0 = _vtx[indexCoordsList[i]].Position;
				Microsoft.Xna.Framework.Vector3 v1 = _vtx[indexCoordsList[i + AssemblyLoading.EmbeddedPayloadOne.GetInt(1784)]].Position;
				Microsoft.Xna.Framework.Vector3 v2 = _vtx[indexCoordsList[i + AssemblyLoading.EmbeddedPayloadOne.GetInt(1788)]].Position;
				Microsoft.Xna.Framework.Vector2 uv0 = _vtx[indexCoordsList[i]].TextureCoordinate0;
				Microsoft.Xna.Framework.Vector2 uv1 = _vtx[indexCoordsList[i + AssemblyLoading.EmbeddedPayloadOne.GetInt(1792)]].TextureCoordinate0;
				Microsoft.Xna.Framework.Vector2 uv2 = _vtx[indexCoordsList[i + AssemblyLoading.EmbeddedPayloadOne.GetInt(1796)]].TextureCoordinate0;
				// The corners are passed as v1, v0, v2 to match the reversed winding. The frame is
				// then written to each corner of the face, so a vertex shared by several triangles
				// keeps the frame of the last one processed.
				EngineCoreData.Tools.PolyHelper.ComputeFaceTBN(v1, v0, v2, uv1, uv0, uv2, ref tangent, ref biTangent, ref normal);
				for (int j = AssemblyLoading.EmbeddedPayloadOne.GetInt(1800); j < AssemblyLoading.EmbeddedPayloadOne.GetInt(1808); j += AssemblyLoading.EmbeddedPayloadOne.GetInt(1804))
				{
					_vtx[indexCoordsList[i + j]].Normal = normal;
					_vtx[indexCoordsList[i + j]].Tangent = tangent;
					_vtx[indexCoordsList[i + j]].BiNormal = biTangent;
				}
			}

			// Until extrusion adds more, the primitive count is the number of triangles from ear
			// cutting and the vertex count that of the cap.
			numPrimitives = polygon2d.NumberOfPolygons;
			numVertices = _vtx.Length;
			SubObjectsParts.Clear();
			// The cap part records its index count, vertex count, triangle count, positions and
			// indices; the positions are recentred later on.
			SubObjectsParts.Add(new SubObjectInfo(AssemblyLoading.EmbeddedPayloadOne.GetInt(1820), AssemblyLoading.EmbeddedPayloadOne.GetInt(1824), indexCoordsList.Count, _vtx.Length, numPrimitives, _vtx.Select(x => x.Position).ToList(), indexCoordsList.ToList(), _vtx.Select(x => x.Position).ToList<Microsoft.Xna.Framework.Vector3>()));
			if (Extrude > AssemblyLoading.EmbeddedPayloadOne.GetFloat(1828))
			{
				System.Collections.Generic.List<Microsoft.Xna.Framework.Vector3> points = new System.Collections.Generic.List<Microsoft.Xna.Framework.Vector3>();
				// The outline plus one repeated, payload-chosen vertex forms the ring that is
				// swept, so the wall can close.
				points.AddRange(vertices3D.ToArray());
				points.Add(vertices3D[AssemblyLoading.EmbeddedPayloadOne.GetInt(1832)]);
				Xna.Tools.ExtendedCurve radiusCurve = new Xna.Tools.ExtendedCurve();
				Xna.Tools.ExtendedCurve distanceCurve = new Xna.Tools.ExtendedCurve();
				Xna.Tools.ExtendedCurve upVectorCurve = new Xna.Tools.ExtendedCurve();
				// Each curve has two keys; the second distance key is -Extrude, so the sweep runs
				// the extrusion depth along the negative direction.
				radiusCurve.Keys.Add(new Microsoft.Xna.Framework.CurveKey(AssemblyLoading.EmbeddedPayloadOne.GetFloat(1836), AssemblyLoading.EmbeddedPayloadOne.GetFloat(1840)));
				distanceCurve.Keys.Add(new Microsoft.Xna.Framework.CurveKey(AssemblyLoading.EmbeddedPayloadOne.GetFloat(1844), AssemblyLoading.EmbeddedPayloadOne.GetFloat(1848)));
				upVectorCurve.Keys.Add(new Microsoft.Xna.Framework.CurveKey(AssemblyLoading.EmbeddedPayloadOne.GetFloat(1852), AssemblyLoading.EmbeddedPayloadOne.GetFloat(1856)));
				radiusCurve.Keys.Add(new Microsoft.Xna.Framework.CurveKey(AssemblyLoading.EmbeddedPayloadOne.GetFloat(1860), AssemblyLoading.EmbeddedPayloadOne.GetFloat(1864)));
				distanceCurve.Keys.Add(new Microsoft.Xna.Framework.CurveKey(AssemblyLoading.EmbeddedPayloadOne.GetFloat(1868), -Extrude));
				upVectorCurve.Keys.Add(new Microsoft.Xna.Framework.CurveKey(AssemblyLoading.EmbeddedPayloadOne.GetFloat(1872), AssemblyLoading.EmbeddedPayloadOne.GetFloat(1876)));
				System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Microsoft.Xna.Framework.Vector3>> shaftCoords = ObjectHelper.ExtrudePointsAlongCurve(points, radiusCurve, distanceCurve, upVectorCurve, radiusCurve.Keys.Count, Microsoft.Xna.Framework.Matrix.Identity, AssemblyLoading.EmbeddedPayloadOne.GetInt(1880) != 0, Microsoft.Xna.Framework.Vector3.Zero, AssemblyLoading.EmbeddedPayloadOne.GetFloat(1884), AssemblyLoading.EmbeddedPayloadOne.GetFloat(1888), AssemblyLoading.EmbeddedPayloadOne.GetInt(1892) != 0);
				// Rings are laid out one after another: ring k fills slots from k * points.Count
				// upward. Wall vertices start with normal Vector3.One and zero texture coordinates
				// here.
				PinballShared.ShaftVertexFormat[] vertices = new PinballShared.ShaftVertexFormat[shaftCoords.Count * points.Count];
				foreach (int key in shaftCoords.Keys)
				{
					int start = key * points.Count;
					int offset = AssemblyLoading.EmbeddedPayloadOne.GetInt(1896);
					foreach (Microsoft.Xna.Framework.Vector3 v in shaftCoords[key])
					{
						vertices[start + offset] = new PinballShared.ShaftVertexFormat(v, Microsoft.Xna.Framework.Vector3.One, Microsoft.Xna.Framework.Vector2.Zero);
						offset += AssemblyLoading.EmbeddedPayloadOne.GetInt(1900);
					}
				}

				// The wall's primitive count grows with the number of points per ring and the
				// number of rings, and primcoords is the index count for that many primitives.
				int primitives = (points.Count - AssemblyLoading.EmbeddedPayloadOne.GetInt(1904)) * (shaftCoords.Keys.Count - AssemblyLoading.EmbeddedPayloadOne.GetInt(1908)) * AssemblyLoading.EmbeddedPayloadOne.GetInt(1912);
				numPrimitives = numPrimitives + primitives;
				int primcoords = primitives * AssemblyLoading.EmbeddedPayloadOne.GetInt(1916);
				System.Int32[] indicesQuads = new int[primcoords];
				System.Collections.Generic.List<PinballShared.ShaftVertexFormat> extrudedPoints = _vtx.ToList();
				// extrudedPoints starts as a copy of the cap vertices, and BuildGeometry fills
				// indicesQuads from the ring data.
				Drawables.Shaft.BuildGeometry(shaftCoords, vertices, indicesQuads, extrudedPoints);
				numVertices = numVertices + points.Count * shaftCoords.Keys.Count;
				// The wall part's start index is the cap's index count, because its indices are
				// appended after the cap's in the shared index list.
				SubObjectsParts.Add(new SubObjectInfo(AssemblyLoading.EmbeddedPayloadOne.GetInt(1920), indexCoordsList.Count, primcoords, vertices.Length, primitives, vertices.Select(x => x.Position).ToList(), indicesQuads.ToList(), _vtx.Select(x => x.Position).ToList<Microsoft.Xna.Framework.Vector3>()));
				indexCoordsList.AddRange(indicesQuads);
				extrudedPoints.AddRange(vertices);
				_vtx = extrudedPoints.ToArray();
			}

			// Element size and usage come from payload values, and the data is uploaded as 32-bit
			// integers.
			_indexBuffer = new Microsoft.Xna.Framework.Graphics.IndexBuffer(EngineCoreData.GameCore.Game.GraphicsDevice, (Microsoft.Xna.Framework.Graphics.IndexElementSize)AssemblyLoading.EmbeddedPayloadOne.GetInt(1924), indexCoordsList.Count, (Microsoft.Xna.Framework.Graphics.BufferUsage)AssemblyLoading.EmbeddedPayloadOne.GetInt(1928));
			_indexBuffer.SetData<System.Int32>(indexCoordsList.ToArray());
			GpuVertexBuffer = new Microsoft.Xna.Framework.Graphics.VertexBuffer(EngineCoreData.GameCore.Game.GraphicsDevice, CustomModel._vertexDecl, _vtx.Length, (Microsoft.Xna.Framework.Graphics.BufferUsage)AssemblyLoading.EmbeddedPayloadOne.GetInt(1932));
			PinballShared.ShaftVertexFormat[] vtxarray = _vtx.ToArray();
			_cullingBox = Microsoft.Xna.Framework.BoundingBox.CreateFromPoints(vtxarray.Select(x => x.Position));
			// The recentring point lies between the box's Min and Max at a payload lerp factor.
			// Its inverse translation moves that point to the origin.
			Microsoft.Xna.Framework.Vector3 center = Microsoft.Xna.Framework.Vector3.Lerp(_cullingBox.Min, _cullingBox.Max, AssemblyLoading.EmbeddedPayloadOne.GetFloat(1936));
			Microsoft.Xna.Framework.Matrix m = Microsoft.Xna.Framework.Matrix.CreateTranslation(center);
			m = Microsoft.Xna.Framework.Matrix.Invert(m);
			for (int i = AssemblyLoading.EmbeddedPayloadOne.GetInt(1940); i < vtxarray.Length; i += AssemblyLoading.EmbeddedPayloadOne.GetInt(1944))
			{
				vtxarray[i].Position = Microsoft.Xna.Framework.Vector3.Transform(vtxarray[i].Position, m);
			}

			_vertexCoordsPart = new System.Collections.Generic.List<System.Collections.Generic.List<System.Collections.Generic.List<Microsoft.Xna.Framework.Vector3>>>();
			System.Collections.Generic.List<System.Collections.Generic.List<Microsoft.Xna.Framework.Vector3>> modelVertices = new System.Collections.Generic.List<System.Collections.Generic.List<Microsoft.Xna.Framework.Vector3>>();
			_vertexCoordsPart.Add(modelVertices);
			_indexCoordsPart = new System.Collections.Generic.List<System.Collections.Generic.List<System.Collections.Generic.List<int>>>();
			System.Collections.Generic.List<System.Collections.Generic.List<System.Int32>> modelIndices = new System.Collections.Generic.List<System.Collections.Generic.List<System.Int32>>();
			_indexCoordsPart.Add(modelIndices);
			int count = AssemblyLoading.EmbeddedPayloadOne.GetInt(1948);
			foreach (SubObjectInfo subInfo in SubObjectsParts)
			{
				// For each part, the lists receive every position in the buffer plus only that
				// part's indices, so part indices refer into the whole vertex array.
				_vertexCoordsPart[AssemblyLoading.EmbeddedPayloadOne.GetInt(1952)].Add(new System.Collections.Generic.List<Microsoft.Xna.Framework.Vector3>());
				_indexCoordsPart[AssemblyLoading.EmbeddedPayloadOne.GetInt(1956)].Add(new System.Collections.Generic.List<System.Int32>());
				for (int i = AssemblyLoading.EmbeddedPayloadOne.GetInt(1960); i < subInfo.Partvertices.Count; i += AssemblyLoading.EmbeddedPayloadOne.GetInt(1964))
				{
					// Moves this part's stored positions into the same recentred space, which
					// SetupModelData uses for per-part bounding boxes.
					subInfo.Partvertices[i] = Microsoft.Xna.Framework.Vector3.Transform(subInfo.Partvertices[i], m);
				}

				_vertexCoordsPart[AssemblyLoading.EmbeddedPayloadOne.GetInt(1968)][count].AddRange(vtxarray.Select(x => x.Position));
				_indexCoordsPart[AssemblyLoading.EmbeddedPayloadOne.GetInt(1972)][count].AddRange(subInfo.Indices);
				count += AssemblyLoading.EmbeddedPayloadOne.GetInt(1976);
			}

			// Recomputed after recentring; Init assigns it to the model data, and SetupModelData
			// derives the bounding sphere from it.
			_cullingBox = Microsoft.Xna.Framework.BoundingBox.CreateFromPoints(vtxarray.Select(x => x.Position));
			GpuVertexBuffer.SetData<PinballShared.ShaftVertexFormat>(vtxarray);
			// Without BVH, the object is translated back to the old centre so the recentred mesh
			// appears where it was built.
			if (!_useBvhCollision)
			{
				Translation = center;
			}
		}
	}
}
