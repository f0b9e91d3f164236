/*
 * Builds the drawing and collision data for a shaft model, and defines an editable shape
 * description. Each ShaftModelData constructor makes one material entry per mesh part, loads the
 * "Shaft" effect material for it, gives it a property bag from ClonePropertyBag, and appends it to
 * MaterialParts. BuildOptimizedBvhs turns nested per-model, per-part vertex and index lists into
 * Bullet triangle arrays and BVH shapes. It stores them in two nested lists indexed the same way.
 * ShapeDefinition holds a shape type, width, height and offset, and reports changes through one
 * static event shared by every instance.
 */
#region Using directives

using System;
using System.Collections.Generic;
using BulletXNA;
using static EngineCoreData.GameCore;
using EngineCoreData.Resource;
using Interfaces;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BulletXNA.BulletCollision;

#endregion

namespace Drawables
{
    public class ShaftModelData : ModelData
    {
        readonly VertexBuffer _vertexBuffer;

        /// <summary>
        /// Single-part form. It passes 0 in the last three numeric constructor slots, where the
        /// list form passes mesh.ParentBone.Index and the part's list position.
        /// </summary>
        public ShaftModelData(IDrawableNode owner, ModelMesh mesh, ModelMeshPart part, VertexBuffer vertexBuffer, IndexBuffer indexBuffer, int numVertices, int numPrimitives)
        {
            // Only the vertex buffer is kept; the index buffer and the counts are not stored by
            // this class.
            _vertexBuffer = vertexBuffer;
            _hasMaterialSpecs = true;

            EngineCoreData.Resource.ModelPartsMaterialData mat = new EngineCoreData.Resource.ModelPartsMaterialData(owner, mesh,
                                                                                               string.Empty,
                                                                                               "Shaftmodel",
                                                                                               part,
                                                                                               0,
                                                                                               0,
                                                                                               0);

            mat.EffectMaterialResource = ResourceManager.LoadEffectMaterial("Shaft");
            // The part gets the bag returned by ClonePropertyBag rather than the effect material's
            // own PropertyBag, so later edits go to that returned bag.
            IEffectMaterialPropertyBag propertyBag = mat.EffectMaterialResource.EffectMaterial.PropertyBag.ClonePropertyBag();
            mat.MaterialPropertyBag = propertyBag;

            List<string> common = new List<string>();
            // Both loops run over the same bag, since MaterialPropertyBag was set to propertyBag just
            // above, so every key matches itself and the copy below writes each value back onto
            // itself.
            foreach (string key in mat.MaterialPropertyBag.PropertyList.Keys)
            {
                foreach (string matKey in propertyBag.PropertyList.Keys)
                {
                    if (key == matKey)
                    {
                        common.Add(key);
                    }
                }
            }

            for (int i = 0; i < common.Count; i++)
            {
                propertyBag.PropertyList[common[i]] = mat.MaterialPropertyBag.PropertyList[common[i]];
            }

            mat.MaterialPropertyBag = propertyBag;
            // MaterialParts is inherited; this form adds exactly one entry.
            MaterialParts.Add(mat);
        }

        /// <summary>
        /// Adds one material entry per part, in list order. An empty list adds nothing to
        /// MaterialParts.
        /// </summary>
        public ShaftModelData(IDrawableNode owner, ModelMesh mesh, List<ModelMeshPart> parts, VertexBuffer vertexBuffer, IndexBuffer indexBuffer, int numVertices, int numPrimitives)
        {
            _hasMaterialSpecs = true;

            _vertexBuffer = vertexBuffer;

            foreach (ModelMeshPart part in parts)
            {
                EngineCoreData.Resource.ModelPartsMaterialData mat = new EngineCoreData.Resource.ModelPartsMaterialData(owner, mesh,
                                                                                               string.Empty,
                                                                                               "Shaftmodel",
                                                                                               part,
                                                                                               0,
                                                                                               mesh.ParentBone.Index,
                                                                                               parts.IndexOf(part));

               mat.EffectMaterialResource = ResourceManager.LoadEffectMaterial("Shaft");

               IEffectMaterialPropertyBag propertyBag = mat.EffectMaterialResource.EffectMaterial.PropertyBag.ClonePropertyBag();
                mat.MaterialPropertyBag = propertyBag;

                // Same key matching as the single-part form, done separately for each part's own
                // bag.
                List<string> common = new List<string>();
                foreach (string key in mat.MaterialPropertyBag.PropertyList.Keys)
                {
                    foreach (string matKey in propertyBag.PropertyList.Keys)
                    {
                        if (key == matKey)
                        {
                            common.Add(key);
                        }
                    }
                }

                for (int i = 0; i < common.Count; i++)
                {
                    propertyBag.PropertyList[common[i]] = mat.MaterialPropertyBag.PropertyList[common[i]];
                }

                mat.MaterialPropertyBag = propertyBag;
                MaterialParts.Add(mat);
            }


        }

        /// <summary>
        /// Index i walks models and j walks parts, so meshPartsIndiceData must have at least as
        /// many entries at both levels as meshPartsVertexData, or the list indexers throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public void BuildOptimizedBvhs(List<List<List<Vector3>>> meshPartsVertexData, List<List<List<int>>> meshPartsIndiceData)
        {
            // Both lists are replaced on every call, so earlier results are dropped rather than
            // appended to.
            OptimizedBvhs = new List<List<OptimizedBvh>>();
            TriangleIndexVertexArrays = new List<List<TriangleIndexVertexArray>>();
            for (int i = 0; i < meshPartsVertexData.Count; i++)
            {
                List<List<Vector3>> modelVertices = meshPartsVertexData[i];
                List<List<int>> modelIndices = meshPartsIndiceData[i];
                OptimizedBvhs.Add(new List<OptimizedBvh>());
                TriangleIndexVertexArrays.Add(new List<TriangleIndexVertexArray>());
                for (int j = 0; j < modelVertices.Count; j++)
                {
                    // Copies go into new lists, so the triangle array holds its own lists and not
                    // the caller's.
                    List<int> indices = new List<int>();
                    List<Vector3> vertices = new List<Vector3>();
                    foreach (int index in modelIndices[j])
                    {
                        indices.Add(index);
                    }

                    foreach (Vector3 vertex in modelVertices[j])
                    {
                        vertices.Add(vertex);
                    }

                    // The triangle count uses integer division: 36 indices give 12 triangles, and
                    // 37 also give 12. The strides are three ints (12 bytes) per triangle and
                    // three floats (12 bytes) per vertex.
                    var triangles = new TriangleIndexVertexArray(indices.Count / 3, indices, sizeof(int) * 3, vertices.Count, vertices, sizeof(float) * 3);
                    // In Bullet the two flags request quantized AABB compression and building the
                    // BVH immediately.
                    var meshShape = new BvhTriangleMeshShape(triangles, true, true);

                    //We need to clear the collision leafnodes and quantized nodes or we will can not clone and destroy this shape
                    // and it will cause an exception in the leafnodelist enumerator.
                    ((QuantizedBvh)meshShape.GetOptimizedBvh()).MLeafNodes.Clear();
                    ((QuantizedBvh)meshShape.GetOptimizedBvh()).MQuantizedLeafNodes.Clear();
                    ((QuantizedBvh)meshShape.GetOptimizedBvh()).MContiguousNodes.Clear();
                    // OptimizedBvhs[i][j] and TriangleIndexVertexArrays[i][j] are added together,
                    // so they always describe the same part.
                    OptimizedBvhs[i].Add(meshShape.GetOptimizedBvh());
                    TriangleIndexVertexArrays[i].Add(triangles);
                }
            }
        }

        /// <summary>
        /// Always false for this model type.
        /// </summary>
        public bool OptimizedForMobile { get { return false; } }

    }

    /// <summary>
    /// Handled starts false; OnPropertyChanged creates a fresh instance for each raise and never
    /// reads it back.
    /// </summary>
    public class PropertyChangedArguments
    {
        public bool Handled { get; set; }
    }

    [Serializable]
    public class ShapeDefinition : IListChangedNotify
    {

        public enum ShapeType
        {
            Nut,
            Spacer,
            ScrewT3,
            ScrewT4,
            ScrewSmall,
            Screw_5mm,
            Screw_6mm,
            Screw_7mm,
            Screw_8mm,
            StarPost1,
            StarPost2,
            StarPost3,
            StarPost4,
            NurbRectThin,
            Nurb30Blind,
            NurbRect,
            NurbRectBlind,
            NurbTile,
            NurbBevel,
            NutThick,
            NutThin,
            NutTile,
            NutBeveled,
            NutToothedR1,
            NutToothedR2,
        };

        /// <summary>
        /// Defaults to the first enum member, Nut.
        /// </summary>
        private ShapeType _shape;

        /// <summary>
        /// A new shape starts at width 1.0, height 0.2 and offset 0.
        /// </summary>
        private float _width = 1.0f;
        private float _height = 0.2f;
        private float _offset;

        public delegate void PopertyChangedDelegate(object sender, PropertyChangedArguments args);
        /// <summary>
        /// Static, so one subscription hears changes from every ShapeDefinition; handlers tell
        /// instances apart by the sender argument.
        /// </summary>
        public static event PopertyChangedDelegate PropertyChanged;

        protected static void OnPropertyChanged(object sender)
        {
            // With no subscribers, raising the event does nothing.
            if (PropertyChanged != null)
            {
                PropertyChanged(sender, new PropertyChangedArguments());
            }
        }

        /// <summary>
        /// Fields are copied directly, bypassing the setters, so cloning raises no PropertyChanged
        /// event.
        /// </summary>
        public ShapeDefinition Clone()
        {
            ShapeDefinition shapeDefinition = new ShapeDefinition();
            shapeDefinition._height = _height;
            shapeDefinition._offset = _offset;
            shapeDefinition._width = _width;
            shapeDefinition._shape = _shape;

            return shapeDefinition;
        }

        #region Properties

        [System.ComponentModel.Bindable(true)]
        [System.ComponentModel.Category("Shape Settings")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.Description("Shape Type")]
        public ShapeType Shape
        {
            get
            {
                return _shape;
            }
            set
            {
                // The old value is kept so that assigning the current shape again raises nothing.
                ShapeType oldShape = _shape;
                _shape = value;

                if(oldShape != _shape)
                    OnPropertyChanged(this);
            }
        }

        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.Description("Shape Offset")]
        [System.ComponentModel.Category("Shape Settings")]
        [Interfaces.Attributes.SliderVisibility(true, 0.0f, 1.0f, 0.1f)]
        [System.ComponentModel.Bindable(true)]
        public float Offset
        {
            get
            {
                return _offset;
            }
            set
            {
                float oldOffset = _offset;
                _offset = value;

                // The comparison is exact: setting 0.1f twice raises once. NaN never equals
                // itself, so assigning NaN raises the event every time.
                if (oldOffset != _offset)
                    OnPropertyChanged(this);
            }
        }

        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.Category("Shape Settings")]
        [Interfaces.Attributes.SliderVisibility(true, 0.0f, 1.0f, 0.1f)]
        [System.ComponentModel.Description("Width")]
        [System.ComponentModel.Bindable(true)]
        public float Width
        {
            get
            {
                return _width;
            }
            set
            {
                float oldWidth = _width;
                _width = value;

                if (oldWidth != _width)
                    OnPropertyChanged(this);
            }
        }

        [System.ComponentModel.Category("Shape Settings")]
        [System.ComponentModel.Browsable(true)]
        [Interfaces.Attributes.SliderVisibility(true, 0.0f, 1.0f, 0.1f)]
        [System.ComponentModel.Description("Height")]
        [System.ComponentModel.Bindable(true)]
        public float Height
        {
            get
            {
                return _height;
            }
            set
            {
                float oldHeight = _height;
                _height = value;

                if (oldHeight != _height)
                    OnPropertyChanged(this);
            }
        }

        #endregion


        /// <summary>
        /// Raises the event whether or not anything changed. It passes this as the sender and
        /// ignores the sender argument.
        /// </summary>
        public void Notify(object sender)
        {
            OnPropertyChanged(this);
        }
    }
}
