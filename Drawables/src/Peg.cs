/*
 * Builds a procedural peg mesh, made of a cylindrical body with optional bevel and wedge plus
 * stacked nuts, spacers and imported part meshes, and turns it into GPU buffers, model data and
 * optional BVH collision data. Editing a geometry property clamps or stores the value and rebuilds
 * under three render and physics mutexes. The same change is then pushed to every peg linked
 * through _reference and _children, and each linked peg copies the settings and rebuilds itself.
 * Initialize runs Init, which calls BuildGuide, SetupModelData and, on a rebuild,
 * SetupCollisionData, in that order. CreateObject and SerializeOjects read and write the same
 * settings under matching keys.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BulletXNA.BulletCollision;
using BulletXNA.BulletDynamics;
using Interfaces;
using Interfaces.Attributes;
using EngineCoreData;
using PinballShared;
using ObjectShape = Drawables.ShapeDefinition.ShapeType;

namespace Drawables
{
	public class Peg : CustomModel
	{
		#region Methods
		/// <summary>
		/// Climbs _reference to the top of the link tree and walks down from there, so a change
		/// made on any member reaches the root, its siblings and every descendant, not just the
		/// edited peg's own copies.
		/// </summary>
		protected virtual void OnReferenceChangedEvent(Peg source)
		{
			var root = this;
			while (root._reference != null) root = root._reference;

			PropagateChange(root, source);
		}

		/// <summary>
		/// Depth-first walk over node and all of its descendants; a cycle in _children would recurse
		/// without end.
		/// </summary>
		internal void PropagateChange(Peg node, Peg source)
		{
			node.ReferenceChangedEvent(source);
			foreach (var item in node._children)
			{
				PropagateChange(item, source);
			}
		}
		#endregion 

		#region Properties

		[Browsable(true)]
		[Bindable(true)]
		[Description("Top Bevel")]
		[Category("Peg Settings")]
		public bool TopBevel
		{
			get => _topBevel;
			set
			{
				// Every setter below stores first and compares old to new, so a write of the same
				// value, or of a value that clamps to the current one, neither rebuilds nor
				// notifies linked pegs.
				var temp = _topBevel;
				_topBevel = value;
				if (temp != _topBevel)
				{
					UpdateDrawableReferences();
					OnReferenceChangedEvent(this);
				}
			}
		}

		[Category("Peg Settings")]
		[Bindable(true)]
		[Browsable(true)]
		[SliderVisibility(true, 2f, 64f, 1f)]
		[Description("Segments")]
		public int Segments
		{
			get => _segments;
			set
			{
				var temp = _segments;
				// Out-of-range values are clamped rather than rejected: setting 300 stores 256 and
				// setting 1 stores 2; if Segments is already 256, setting 300 does nothing
				// further.
				_segments = MathHelper.Clamp(value, 2, 256);
				if (temp != _segments)
				{
					UpdateDrawableReferences();
					OnReferenceChangedEvent(this);
				}
			}
		}

		[Category("Peg Settings")]
		[Description("Radius")]
		[Browsable(true)]
		[Bindable(true)]
		public float Radius
		{
			get => _radius;
			set
			{
				var temp = _radius;
				// Clamped to 0.005..4000, so a zero or negative radius becomes 0.005.
				_radius = MathHelper.Clamp(value, .005f, 4000.0f);
				if (temp != _radius)
				{
					UpdateDrawableReferences();
					OnReferenceChangedEvent(this);
				}
			}
		}

		[Description("Height")]
		[Bindable(true)]
		[Category("Peg Settings")]
		[Browsable(true)]
		public float Height
		{
			get => _height;
			set
			{
				var temp = _height;
				// Clamped to 0.1..4000; Height also scales the offset at which each shape
				// definition is stacked in BuildGuide.
				_height = MathHelper.Clamp(value, .1f, 4000.0f);
				if (temp != _height)
				{
					UpdateDrawableReferences();
					OnReferenceChangedEvent(this);
				}
			}
		}

		[Category("Peg Settings")]
		[Bindable(true)]
		[Description("Top Bevel Offset")]
		[SliderVisibility(true, 0.0f, 1.0f, 0.1f)]
		[Browsable(true)]
		public float TopBevelOffset
		{
			get => _topBevelOffset;
			set
			{
				var temp = _topBevelOffset;
				// Unlike Segments, Radius and Height, this value is not clamped; the slider
				// attribute only bounds what the editor offers.
				_topBevelOffset = value;
				if (temp != _topBevelOffset)
				{
					UpdateDrawableReferences();
					OnReferenceChangedEvent(this);
				}
			}
		}

		[Description("Top Bevel Inset")]
		[SliderVisibility(true, 0.0f, 1.0f, 0.1f)]
		[Bindable(true)]
		[Category("Peg Settings")]
		[Browsable(true)]
		public float TopBevelInset
		{
			get => _topBevelInset;
			set
			{
				var temp = _topBevelInset;
				_topBevelInset = value;
				if (temp != _topBevelInset)
				{
					UpdateDrawableReferences();
					OnReferenceChangedEvent(this);
				}
			}
		}

		[Category("Peg Settings")]
		[Description("Has Wedge")]
		[Bindable(true)]
		[Browsable(true)]
		public bool HasWedge
		{
			get => _hasWedge;
			set
			{
				var temp = _hasWedge;
				_hasWedge = value;
				if (temp != _hasWedge)
				{
					UpdateDrawableReferences();
					OnReferenceChangedEvent(this);
				}
			}
		}

		[Browsable(true)]
		[Description("Wedge Height Scale")]
		[Bindable(true)]
		[Category("Peg Settings")]
		[SliderVisibility(true, 0.0f, 0.99f, 0.1f)]
		public float WedgeHeightScale
		{
			get => _wedgeHeightScale;
			set
			{
				var temp = _wedgeHeightScale;
				_wedgeHeightScale = value;
				if (temp != _wedgeHeightScale)
				{
					UpdateDrawableReferences();
					OnReferenceChangedEvent(this);
				}
			}
		}

		[Browsable(true)]
		[Category("Peg Settings")]
		[Description("Wedge Offset")]
		[Bindable(true)]
		[SliderVisibility(true, 0.0f, 1.0f, 0.1f)]
		public float WedgeOffset
		{
			get => _wedgeOffset;
			set
			{
				var temp = _wedgeOffset;
				_wedgeOffset = value;
				if (temp != _wedgeOffset)
				{
					UpdateDrawableReferences();
					OnReferenceChangedEvent(this);
				}
			}
		}

		[Browsable(true)]
		[Category("Peg Settings")]
		[Description("Wedge Radius")]
		[SliderVisibility(true, 0.0f, 1.5f, 0.1f)]
		[Bindable(true)]
		public float WedgeRadius
		{
			get => _wedgeRadius;
			set
			{
				var temp = _wedgeRadius;
				_wedgeRadius = value;
				if (temp != _wedgeRadius)
				{
					UpdateDrawableReferences();
					OnReferenceChangedEvent(this);
				}
			}
		}

		private void UpdateDrawableReferences()
		{
			// Any code that takes more than one of these three mutexes must take them in this same
			// order, or two threads can each hold one and wait forever for another. Mutex
			// ownership is reentrant for the owning thread.
			VTLock._mutexBulletThread.WaitOne();
			VTLock._mutexUpdateThread.WaitOne();
			VTLock._mutexPageFlip.WaitOne();
			try
			{
				Rebuild = true;
				// Every geometry edit turns BVH collision off, so a peg that used it falls back to
				// the simpler collision after any property change. The field is written, so the
				// rebuild of a linked copy does not send its cleared flag back to the others.
				_useBvhCollision = false;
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

		[XmlIgnore]
		public override Type DataClassificationType => modelData?.GetType();

		public bool UseBvhCollision
		{
			get => _useBvhCollision;
			// The setter notifies linked pegs but does not rebuild this peg, so a new value takes
			// effect in mesh and collision only at the next Initialize with Rebuild set.
			set
			{
				var temp = _useBvhCollision;
				_useBvhCollision = value;
				if (temp != _useBvhCollision)
				{
					OnReferenceChangedEvent(this);
				}
			}
		}
		#endregion

		#region Constructors
		public Peg()
		{
			// Defaults apply whenever a peg is created with no saved values, including
			// CreateObject when the Radius or Height keys are absent.
			_segments = 32;
			_radius = 0.12f;
			_height = 0.15f;
			_hasWedge = false;
			_wedgeRadius = 0.1f;
			_wedgeHeightScale = 1;
			_wedgeOffset = 0.5f;

			CurveX = new Xna.Tools.ExtendedCurve();
			CurveY = new Xna.Tools.ExtendedCurve();
			CurveZ = new Xna.Tools.ExtendedCurve();

			// Only the 3 is set here; nothing in this class reads NumLoDs again, and BuildGuide
			// fills a single collision level at index 0.
			NumLoDs = 3;
			_kdIntersectCost = new float[15];
			_maxBuildDepth = new int[15];
			_subObjectInfo = new List<SubObjectInfo>();
			
			_useBvhCollision = false;
			_topBevelOffset = 0.5f;
			_topBevelInset = 0.5f;
			ShapeDefinitions = new List<ShapeDefinition>();
			_children = new List<Peg>();
			// The handler is attached to a static event, so every Peg created is notified of any
			// shape definition change, not only changes to its own list, until it is disposed.
			ShapeDefinition.PropertyChanged += ShapeDefinitionPropertyChanged;

			Name = @"PegModel";
		}
		#endregion

		#region Fields

		/// <summary>
		/// Geometry settings read by BuildGuide; Clone, ReferenceChangedEvent and CreateObject
		/// write these fields directly, bypassing the setters' clamps and notifications.
		/// </summary>
		private int _segments;
		private float _radius;
		private float _height;
		private bool _hasWedge;
		private float _wedgeHeightScale;
		private float _wedgeOffset;
		private float _wedgeRadius;

		private Xna.Tools.ExtendedCurve _curveX;
		private Xna.Tools.ExtendedCurve _curveY;
		private Xna.Tools.ExtendedCurve _curveZ;
		private BulletXNA.BulletCollision.BoxShape _barShape;
		protected int NumLoDs;
		protected int CurrentLod;
		private float[] _kdIntersectCost;
		private int[] _maxBuildDepth;
		private List<SubObjectInfo> _subObjectInfo;
		/// <summary>
		/// Collision geometry indexed as [level][sub-object][item], filled by BuildGuide and handed
		/// to BuildOptimizedBvhs when BVH collision is on.
		/// </summary>
		private List<List<List<Vector3>>> _loDsCollissionVerts;
		private List<List<List<int>>> _loDsCollissionIndices;
		private bool _useBvhCollision;
		private float _topBevelOffset;
		private float _topBevelInset;
		private bool _topBevel;
		/// <summary>
		/// Shared by reference between a peg and its reference clones, so editing one list's items
		/// edits them for every linked peg.
		/// </summary>
		private List<ShapeDefinition> _shapeDef;
		/// <summary>
		/// Parent in the link tree, null for a root or an unlinked peg; _children lists the pegs
		/// whose _reference points here.
		/// </summary>
		private Peg _reference;
		private List<Peg> _children;
		#endregion

		public override PinballShared.ShaftVertexFormat[] Vtx => _vtx;

		public Xna.Tools.ExtendedCurve CurveX
		{
			get => _curveX;
			set => _curveX = value;
		}

		public Xna.Tools.ExtendedCurve CurveY
		{
			get => _curveY;
			set => _curveY = value;
		}

		public Xna.Tools.ExtendedCurve CurveZ
		{
			get => _curveZ;
			set => _curveZ = value;
		}

		/// <summary>
		/// The Contains check keeps a peg from appearing twice in one parent's list, which would
		/// rebuild it twice per propagated change.
		/// </summary>
		internal void AttachTo(Peg parent)
		{
			_reference = parent;
			if (!parent._children.Contains(this))
			{
				parent._children.Add(this);
			}
		}

		public override void Initialize()
		{
			// Cleared before Init so BuildGuide starts the part list empty; BuildGuide clears it
			// again itself.
			_subObjectInfo.Clear();
			if (ModelDescription == null)
			{
				ModelDescription = new DataDescription();
			}

			// Init runs before base.Initialize, so geometry, model data and binding are in place
			// by the time the base class initializes.
			Init(GameCore.Game.GraphicsDevice);

			base.Initialize();

			// Per-node render state is replaced with empty dictionaries on every Initialize, so
			// entries built for the old geometry are not reused.
			_renderBags = new ConcurrentDictionary<IDrawableNode, IModelPartsMaterialData[]>();
			_normalsPassDidRender = new ConcurrentDictionary<IDrawableNode, bool>();
		}

		public override void Dispose()
		{
			base.Dispose();
			// The handler is on a static event, so without this removal the disposed peg would
			// keep receiving and rebuilding on every shape change.
			ShapeDefinition.PropertyChanged -= ShapeDefinitionPropertyChanged;
			// A disposed linked copy leaves its parent's list and hands its own copies to that
			// parent, so later edits neither rebuild it nor miss them.
			if (_reference != null)
			{
				_reference._children.Remove(this);
				foreach (var child in _children)
					child.AttachTo(_reference);
			}

			// Buffers are nulled after disposal so a later Init sees GpuVertexBuffer as null and
			// builds new ones.
			if (GpuVertexBuffer != null)
			{
				GpuVertexBuffer.Dispose();
				GpuVertexBuffer = null;
			}
			
			if (_indexBuffer != null)
			{
				_indexBuffer.Dispose();
				_indexBuffer = null;
			}

		}
		
		/// <summary>
		/// Wraps the buffers BuildGuide filled into one mesh under one root bone. Each sub-object
		/// becomes a part that shares both buffers and selects its own range through StartIndex and
		/// VertexOffset.
		/// </summary>
		protected override void SetupModelData()
		{
			var oldDescription = ModelDescription;

			var meshParts = new List<ModelMeshPart>();

			foreach (var item in _subObjectInfo)
			{
				var part = new ModelMeshPart
				{
					VertexBuffer = GpuVertexBuffer,
					IndexBuffer = _indexBuffer,
					PrimitiveCount = item.NumPrimitives,
					NumVertices = item.NumVertices,
					StartIndex = item.StartIndex,
					VertexOffset = item.Offset
				};
				meshParts.Add(part);
			}

			// The bounding sphere encloses _cullingBox, which BuildGuide already computed from the
			// vertices after moving them to the pivot.
			var modelMesh = new ModelMesh(GameCore.Game.GraphicsDevice, meshParts)
			{
				BoundingSphere = BoundingSphere.CreateFromBoundingBox(_cullingBox),
				ParentBone = null
			};

			var modelMeshs = new List<ModelMesh> {modelMesh};

			var bone = new ModelBone
			{
				Index = 0,
				Name = "Default",
			};
			bone.AddMesh(modelMesh);

			var skeleton = new SerializableGenericList<ModelBone>
			{
				bone
			};

			modelMesh.ParentBone = bone;

			modelData = new ShaftModelData(this, modelMesh, meshParts, GpuVertexBuffer, _indexBuffer, numVertices, numPrimitives);

			var model = new Model(GameCore.Game.GraphicsDevice, skeleton, modelMeshs);
			((ShaftModelData)modelData).Model = model;
			((ShaftModelData)modelData).Model.Root = bone;
			((ShaftModelData)modelData).BoneTransforms = new Matrix[skeleton.Count];
			// One transform per bone; with the single "Default" bone both arrays have length 1.
			boneTransforms = new Matrix[skeleton.Count];

			var dictionary = new Dictionary<string, object>();
			model.Tag = dictionary;

			dictionary.Add("BoundingBox", _cullingBox);
			dictionary.Add("RawBox", _cullingBox);
			dictionary.Add("Scale", Vector3.One);
			dictionary.Add("InitialOrientation", Matrix.Identity);
			modelData.MeshPartsBoundingBoxes = new List<List<BoundingBox>>();
			modelData.MeshPartsBoundingBoxes.Add(new List<BoundingBox>());
			foreach (var item in _subObjectInfo)
			{
				// Partvertices were shifted to the pivot in BuildGuide, so these per-part boxes
				// lie in the same space as the vertex buffer.
				var currentBox =
					BoundingBox.CreateFromPoints(item.Partvertices);
				modelData.MeshPartsBoundingBoxes[0].Add(currentBox);
			}
			dictionary.Add("MeshPartsBoundingBoxes", modelData.MeshPartsBoundingBoxes);

			if (UseBvhCollision)
			{
				((ShaftModelData) modelData).BuildOptimizedBvhs(_loDsCollissionVerts, _loDsCollissionIndices);
			}

			// Writes back the description held on entry, so the peg leaves with the
			// ModelDescription it had, whatever ran in between; Initialize makes it non-null
			// before this runs.
			if (oldDescription != null)
			{
				ModelDescription = oldDescription;
			}
		}

		public void BuildGuide(bool isRubber = false)
		{
			// The index buffer is disposed together with the vertex buffer on the assumption that
			// both exist whenever the vertex buffer does.
			if (GpuVertexBuffer != null)
			{
				GpuVertexBuffer.Dispose();
				GpuVertexBuffer = null;
				_indexBuffer.Dispose();
				_indexBuffer = null;
			}
			
			var startIndex = 0;
			var indicesList = new List<int>();
			var vertList = new List<ShaftVertexFormat>();
			numPrimitives = 0;
			numVertices = 0;
			startIndex = 0;
			_subObjectInfo.Clear();
			indicesList.Clear();
			// The peg body goes first; each generator and importer below appends vertices, indices
			// and a sub-object entry and advances the shared counters through the ref arguments.
			ObjectHelper.CreatePeg(Segments, TopBevel, TopBevelOffset,
				TopBevelInset, false, ShapeOrientation.Object, ref vertList, ref indicesList, ref numPrimitives,
				ref numVertices, ref startIndex, ref _subObjectInfo, Matrix.Identity, _radius, _height, HasWedge, WedgeRadius, WedgeHeightScale, WedgeOffset);

			// Shape definitions are stacked along Y at Offset times the peg height: Offset 0.5 on
			// a 0.15 peg places the shape at Y 0.075. A shape type with no matching branch adds
			// nothing.
			foreach (var item in ShapeDefinitions)
			{
				if (item.Shape == ObjectShape.Nut)
				{
					ObjectHelper.CreateNut(ShapeOrientation.Object, ref vertList, ref indicesList, ref numPrimitives, ref numVertices,
						ref startIndex, ref _subObjectInfo, Matrix.CreateTranslation(Vector3.UnitY * item.Offset * _height), item.Height, item.Width);

				}
				if (item.Shape == ObjectShape.Spacer)
				{
					ObjectHelper.CreateSpacer(ShapeOrientation.Object, ref vertList, ref indicesList, ref numPrimitives, ref numVertices,
						ref startIndex, ref _subObjectInfo, Matrix.CreateTranslation(Vector3.UnitY * item.Offset * _height), item.Height, item.Width);

				}

				if (item.Shape == ObjectShape.NurbRectThin)
				{
					// The Nurb meshes and NutThick are imported with width and height multiplied
					// by -0.3, so a Width of 1 is passed as -0.3; the other nut meshes below get
					// Width and Height unchanged.
					ObjectHelper.ImportNativeMesh("guidedparts/thinmeshes/nurbflat",
					ref numPrimitives, ref numVertices, ref startIndex,
					ref vertList, ref indicesList, ref _subObjectInfo, item.Width * -0.3f, item.Height * -0.3f, item.Offset * _height);
				}

				if (item.Shape == ObjectShape.Nurb30Blind)
				{
					ObjectHelper.ImportNativeMesh("guidedparts/thinmeshes/nurbquater",
						ref numPrimitives, ref numVertices, ref startIndex,
						ref vertList, ref indicesList, ref _subObjectInfo, item.Width * -0.3f, item.Height * -0.3f, item.Offset * _height);
				}
				if (item.Shape == ObjectShape.NurbRect)
				{
					ObjectHelper.ImportNativeMesh("guidedparts/thinmeshes/nurb",
						ref numPrimitives, ref numVertices, ref startIndex,
						ref vertList, ref indicesList, ref _subObjectInfo, item.Width * -0.3f, item.Height * -0.3f, item.Offset * _height);
				}
				if (item.Shape == ObjectShape.NurbRectBlind)
				{
					ObjectHelper.ImportNativeMesh("guidedparts/thinmeshes/nurbminus",
						ref numPrimitives, ref numVertices, ref startIndex,
						ref vertList, ref indicesList, ref _subObjectInfo, item.Width * -0.3f, item.Height * -0.3f, item.Offset * _height);
				}
				if (item.Shape == ObjectShape.NurbTile)
				{
					ObjectHelper.ImportNativeMesh("guidedparts/thinmeshes/nurbroundblind",
						ref numPrimitives, ref numVertices, ref startIndex,
						ref vertList, ref indicesList, ref _subObjectInfo, item.Width * -0.3f, item.Height * -0.3f, item.Offset * _height);
				}
				if (item.Shape == ObjectShape.NurbBevel)
				{
					ObjectHelper.ImportNativeMesh("guidedparts/thinmeshes/nurbbevel",
						ref numPrimitives, ref numVertices, ref startIndex,
						ref vertList, ref indicesList, ref _subObjectInfo, item.Width * -0.3f, item.Height * -0.3f, item.Offset * _height);
				}
				if (item.Shape == ObjectShape.NutThick)
				{
					ObjectHelper.ImportNativeMesh("guidedparts/thinmeshes/nutsmall",
						ref numPrimitives, ref numVertices, ref startIndex,
						ref vertList, ref indicesList, ref _subObjectInfo, item.Width * -0.3f, item.Height * -0.3f, item.Offset * _height);
				}
				if (item.Shape == ObjectShape.NutThin)
				{
					ObjectHelper.ImportNativeMesh("guidedparts/thinmeshes/nut",
						ref numPrimitives, ref numVertices, ref startIndex,
						ref vertList, ref indicesList, ref _subObjectInfo, item.Width, item.Height, item.Offset * _height);
				}
				if (item.Shape == ObjectShape.NutTile)
				{
					ObjectHelper.ImportNativeMesh("guidedparts/thinmeshes/nutquater",
						ref numPrimitives, ref numVertices, ref startIndex,
						ref vertList, ref indicesList, ref _subObjectInfo, item.Width, item.Height, item.Offset * _height);
				}
				if (item.Shape == ObjectShape.NutBeveled)
				{
					ObjectHelper.ImportNativeMesh("guidedparts/thinmeshes/nutthreequarter",
						ref numPrimitives, ref numVertices, ref startIndex,
						ref vertList, ref indicesList, ref _subObjectInfo, item.Width, item.Height, item.Offset * _height);
				}
				// Both toothed variants import the same mesh.
				if (item.Shape == ObjectShape.NutToothedR1 || item.Shape == ObjectShape.NutToothedR2)  
				{
					ObjectHelper.ImportNativeMesh("guidedparts/thinmeshes/nutroundblind",
						ref numPrimitives, ref numVertices, ref startIndex,
						ref vertList, ref indicesList, ref _subObjectInfo, item.Width, item.Height, item.Offset * _height);
				}
			}
			
			var vertListVector =
				vertList.Select(x => x.Position);
			_cullingBox = BoundingBox.CreateFromPoints(vertListVector);
			// The pivot is the box centre in X and Z but the box floor in Y. For a box from
			// (-1,2,-1) to (1,5,3) the pivot is (0,2,1), and after the shift below the mesh's
			// bottom centre sits at the origin.
			var pivot = Vector3.Lerp(_cullingBox.Min, _cullingBox.Max, 0.5f);
			pivot.Y = _cullingBox.Min.Y;
			var vBuffer = vertList.ToArray();

			var toPivot = Matrix.CreateTranslation(pivot);
			toPivot = Matrix.Invert(toPivot);
			// realign mesh parts to 0,0(Bonefalgs hinge or bottom => Peg)
			for (var i = 0; i < vBuffer.Length; i += 1)
			{
				// Only the array copy is shifted; vertList keeps the original positions and is
				// used below just for its count.
				vBuffer[i].Position = Vector3.Transform(vBuffer[i].Position, toPivot);
			}

			// set up guide Bvh data...
			_loDsCollissionVerts = new List<List<List<Vector3>>> {new List<List<Vector3>>()};
			_loDsCollissionIndices = new List<List<List<int>>> {new List<List<int>>()};
			var counter = 0;
			foreach (var item in _subObjectInfo)
			{
				_loDsCollissionVerts[0].Add(new List<Vector3>());
				_loDsCollissionIndices[0].Add(new List<int>());
				for (var x = 0; x < item.Partvertices.Count; x += 1)
					item.Partvertices[x] = Vector3.Transform(item.Partvertices[x], toPivot);
				_loDsCollissionVerts[0][counter].AddRange(vBuffer.Select(x => x.Position));
				_loDsCollissionIndices[0][counter].AddRange(item.Indices);
				counter += 1;
			}

			var vList =
				vBuffer.Select(x => x.Position);
			// Recomputed after the shift, so the culling box now has its floor at Y 0 around the
			// origin.
			_cullingBox = BoundingBox.CreateFromPoints(vList);

			// 32-bit indices, so vertex counts above 65535 can be addressed.
			_indexBuffer = new IndexBuffer(GameCore.Game.GraphicsDevice, IndexElementSize.ThirtyTwoBits,
				indicesList.Count, BufferUsage.WriteOnly);
			_indexBuffer.SetData(indicesList.ToArray());

			GpuVertexBuffer = new VertexBuffer(GameCore.Game.GraphicsDevice, _vertexDecl,
				vertList.Count, BufferUsage.WriteOnly);
			GpuVertexBuffer.SetData(vBuffer);

			if (!UseBvhCollision)
			{
				// Moving the model by the pivot puts the re-centred mesh back where the unshifted
				// geometry was; with BVH collision on, Translation is left unchanged.
				Translation = pivot;
			}
		}

		public override object Clone()
		{
			// A clone made without arguments is a linked copy that follows later edits of this
			// peg.
			return Clone(true);
		}

		public override object Clone(bool isReference)
		{
			var clone = new Peg();
			if (isReference)
			{
				// A reference clone joins this peg's link tree and, below, shares the same
				// ShapeDefinitions list. A non-reference clone is unlinked and gets its own copy
				// of each definition.
				clone.AttachTo(this);
			}

			clone.ModelDescription = (DataDescription)ModelDescription.Clone();

			clone.Name = this.Name + @"_Clone";
			clone.WorldTransform = WorldTransform;
			// Fields are assigned directly, so no setter rebuilds or propagates during copying;
			// the one build happens in Initialize at the end.
			clone._useBvhCollision = this.UseBvhCollision;
			clone._topBevel = this.TopBevel;
			clone._topBevelInset = this.TopBevelInset;
			clone._topBevelOffset = this.TopBevelOffset;
			clone._segments = this.Segments;
			clone._radius = this._radius;
			clone._height = this._height;
			clone._hasWedge = this._hasWedge;
			clone._wedgeOffset = this.WedgeOffset;
			clone._wedgeHeightScale = this.WedgeHeightScale;
			clone._wedgeRadius = this.WedgeRadius;
			if (isReference)
			{
				clone.ShapeDefinitions = ShapeDefinitions;
			}
			else
			{
				clone.ShapeDefinitions = new List<ShapeDefinition>();
				foreach (var item in ShapeDefinitions)
				{
					clone.ShapeDefinitions.Add(item.Clone());
				}
			}
			clone.Rebuild = true;
			clone.Initialize();
			return clone;
		}

		private void ReferenceChangedEvent(object sender)
		{
			// Ignores anything that is not a Peg and ignores the peg that started the change,
			// which already rebuilt in its own setter before propagating.
			if (!(sender is Peg source)) return;
			if (ReferenceEquals(source, this)) return;
			// The description is cloned, so linked pegs do not share one DataDescription instance,
			// but ShapeDefinitions below is shared as the same list.
			ModelDescription = (DataDescription)source.ModelDescription.Clone();
			_useBvhCollision = source._useBvhCollision;
			_topBevel = source._topBevel;
			_topBevelInset = source._topBevelInset;
			_topBevelOffset = source._topBevelOffset;
			_segments = source._segments;
			_radius = source._radius;
			_height = source._height;
			_hasWedge = source._hasWedge;
			_wedgeOffset = source._wedgeOffset;
			_wedgeHeightScale = source._wedgeHeightScale;
			_wedgeRadius = source._wedgeRadius;
			ShapeDefinitions = source.ShapeDefinitions;
			UpdateDrawableReferences();
		}

		/// <summary>
		///  Called after the model has been loaded and had data associated with it
		/// </summary>
		protected override void SetupCollisionData()
		{
			// BVH collision is generated only when the flag is set and model data already exists;
			// otherwise this does nothing.
			if (_useBvhCollision)
				if (ModelData != null)
					this.GenerateBulletBVHCollission();

		}

		protected override void Init(GraphicsDevice device)
		{
			base.Init(device);

			// The vertex declaration is created once per peg and reused by every later rebuild.
			if (_vertexDecl == null)
			{
				_device = device;
				_vertexDecl = new VertexDeclaration(PinballShared.ShaftVertexFormat.VertexDeclaration.GetVertexElements());
			}

			if (Rebuild)
			{
				var counterX = 0;
			
				// Copies each vertex into the key at the same index of the three curves, X into
				// CurveX, Y into CurveY and Z into CurveZ.
				foreach (var item in Vertices)
				{
					CurveX.Keys[counterX].Value = item.X;
					CurveY.Keys[counterX].Value = item.Y;
					CurveZ.Keys[counterX].Value = item.Z;
					counterX += 1;
				}
			}

			// Geometry is regenerated only on a rebuild or when no buffer exists yet; otherwise
			// SetupModelData wraps the existing buffers again.
			if (GpuVertexBuffer == null || Rebuild)
			{
				BuildGuide();
			}

			SetupModelData();
			SetupLocalBoneTransforms();
			// Collision data is set up only on a rebuild.
			if (Rebuild)
			{
				SetupCollisionData();
			}

			modelData.MeshBoundingBox = _cullingBox;
			BindModel(modelData);
		}

		public override object CreateObject(SerializableDictionary<object, object> serializeBag, IResourceManager resourceManager, SceneRoots sceneRoots)
		{
			var model = new Peg();
			// Description, Name, Radius and Height are optional in the bag. Every other key read
			// below is required, and a missing one makes the lookup throw.
			if (serializeBag.ContainsKey("Description"))
			{
				model.ModelDescription = (DataDescription)serializeBag["Description"];
			}

			if (serializeBag.ContainsKey("Name"))
			{
				model.Name = (string)serializeBag["Name"];
			}
			// Saved values go straight into fields, so none of the setters' clamps apply to loaded
			// data.
			model.WorldTransform = (Matrix)serializeBag["WorldTransform"];
			model._useBvhCollision = (bool)serializeBag["UseBVH"];
			model._topBevel = (bool)serializeBag["bevel"];
			model._topBevelInset = (float)serializeBag["bevinset"];
			model._topBevelOffset = (float)serializeBag["bevoffset"];
			model._segments = (int)serializeBag["segments"];
			model._hasWedge = (bool)serializeBag["hasWedge"];
			model._wedgeOffset = (float)serializeBag["wedgeOffset"];
			model._wedgeHeightScale = (float)serializeBag["WedgeHeightScale"];
			model._wedgeRadius = (float)serializeBag["WedgeRadius"];
			model.ShapeDefinitions = (List<ShapeDefinition>)serializeBag["ShapeDefinitions"];

			if (serializeBag.ContainsKey("Radius"))
			{
				model._radius = (float)serializeBag["Radius"];
			}
			if (serializeBag.ContainsKey("Height"))
			{
				model._height = (float)serializeBag["Height"];
			}
			model.Rebuild = true;
			model.Initialize();
			// Set again after Initialize because BuildGuide assigns Translation when BVH collision
			// is off, so the saved placement takes precedence over the pivot.
			model.WorldTransform = (Matrix)serializeBag["WorldTransform"];
			if (serializeBag.ContainsKey("Description"))
			{
				model.ModelDescription = (DataDescription)serializeBag["Description"];
			}

			var id = (ushort)serializeBag["ID"];
			// The saved ID is passed by ref through FixID, and the value it returns becomes the
			// model's ID.
			model.ID = IDGenerator.FixID(ref id, model);

			sceneRoots.WorldRoot.AddChild(model);

			return model;
		}

		public override bool SerializeOjects(out SerializableDictionary<object, object> serializeBag,
			out Type[] xmlTypes)
		{
			// Spawned pegs are not saved: both out values are null and false is returned.
			if (IsSpawned)
			{
				xmlTypes = null;
				serializeBag = null;
				return false;
			}	

			serializeBag = new SerializableDictionary<object, object>();

			if (ModelDescription != null)
			{
				// Only the description's runtime type is reported as an extra XML type; with no
				// description xmlTypes is null.
				xmlTypes = new Type[1];
				xmlTypes[0] = ModelDescription.GetType();
				serializeBag.Add("Description", ModelDescription);
			}
			else
			{
				xmlTypes =null;
			}

			serializeBag.Add("ID", ID);
			serializeBag.Add("WorldTransform", WorldTransform);
			serializeBag.Add("Name", Name);
			// Each key here must match the key CreateObject reads; renaming one on only one side
			// breaks loading.
			serializeBag.Add("UseBVH", UseBvhCollision);
			serializeBag.Add("bevel", TopBevel);
			serializeBag.Add("bevinset", TopBevelInset);
			serializeBag.Add("bevoffset", TopBevelOffset);
			serializeBag.Add("segments", Segments);
			serializeBag.Add("hasWedge", HasWedge);
			serializeBag.Add("wedgeOffset", WedgeOffset);
			serializeBag.Add("WedgeHeightScale", WedgeHeightScale);
			serializeBag.Add("WedgeRadius", WedgeRadius);
			// The list itself is stored, not a copy, so changes made before the bag is written
			// show up in the saved data.
			serializeBag.Add("ShapeDefinitions", ShapeDefinitions);
			serializeBag.Add("Radius", Radius);
			serializeBag.Add("Height", Height);
			return true;
		}
		#region peg shape components
		[Category("Shape Settings")]
		[Browsable(true)]
		[Bindable(true)]
		[Description("Shape Definitions")]
		public List<ShapeDefinition> ShapeDefinitions
		{
			get => _shapeDef;
			// Assigning a new list does not rebuild; the new shapes appear at the next Initialize
			// with Rebuild set.
			set => _shapeDef = value;
		}

		private void ShapeDefinitionPropertyChanged(object sender, PropertyChangedArguments e)
		{
			// Because every peg is subscribed to the static event, the first handler to run marks
			// it handled and propagates through its own link tree; later handlers skip
			// propagation.
			if (!e.Handled)
			{
				e.Handled = true;
				OnReferenceChangedEvent(this);
			}
			// Runs in every subscribed peg whether or not the event was already handled, so each
			// peg rebuilds on any shape definition change.
			UpdateDrawableReferences();
		}

		#endregion

	}
}
