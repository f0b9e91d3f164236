using System;
using System.ComponentModel;
using Interfaces;
using Microsoft.Xna.Framework;

namespace Editor.Controls3D
{
    public delegate void TranformChangedDelegate(object caller);

    /// <summary>
    /// The transform the editor's axis handle drags.
    /// </summary>
    public class Transform
    {
        private Vector3 _translation;

        public event TranformChangedDelegate TransformChanged;

        public Vector3 Translation
        {
            get { return _translation; }
            set
            {
                _translation = value;
                TransformChanged?.Invoke(this);
            }
        }
    }

    // The editor's 3D view and its axis handle belong to the editor, the caller of this library;
    // they hold only what the library reads and writes.
    public class ModelViewerControl
    {
        public AxisManipulator AxisManipulator { get; set; }
    }

    public class AxisManipulator
    {
        public Transform Transform { get; set; }
    }
}

namespace Xna.Tools
{
    /// <summary>
    /// A MonoGame curve that is also the engine's ICurve.
    /// </summary>
    public class ExtendedCurve : Curve, ICurve
    {
        public new ExtendedCurve Clone()
        {
            var clone = new ExtendedCurve { PreLoop = PreLoop, PostLoop = PostLoop };
            foreach (var key in Keys)
                clone.Keys.Add(key.Clone());
            return clone;
        }
    }

    public static class CurveExtensions
    {
        /// <summary>
        /// Gives every key smooth tangents.
        /// </summary>
        public static void ComputeTangents(this Curve curve)
        {
            curve.ComputeTangents(CurveTangent.Smooth);
        }
    }
}

namespace CovertEngineGUI
{
    using Xna.Tools;

    /// <summary>
    /// The property grid's row for one control point: the same key index in the X, Y and Z curves.
    /// A MonoGame CurveKey's position is fixed, so a new position replaces the three keys in their
    /// curves. Every edit raises PropertyChanged.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class CurveKeyHolder
    {
        private readonly ExtendedCurve[] _curves;
        private readonly CurveKey[] _keys;

        public CurveKeyHolder(CurveKey x, CurveKey y, CurveKey z, ExtendedCurve curveX, ExtendedCurve curveY, ExtendedCurve curveZ)
        {
            _keys = new[] { x, y, z };
            _curves = new[] { curveX, curveY, curveZ };
        }

        public event EventHandler PropertyChanged;

        public float Position
        {
            get { return _keys[0].Position; }
            set
            {
                for (int i = 0; i < 3; i++)
                {
                    var old = _keys[i];
                    _curves[i].Keys.Remove(old);
                    _keys[i] = new CurveKey(value, old.Value, old.TangentIn, old.TangentOut, old.Continuity);
                    _curves[i].Keys.Add(_keys[i]);
                }
                OnPropertyChanged();
            }
        }

        public float X
        {
            get { return _keys[0].Value; }
            set { SetValue(0, value); }
        }

        public float Y
        {
            get { return _keys[1].Value; }
            set { SetValue(1, value); }
        }

        public float Z
        {
            get { return _keys[2].Value; }
            set { SetValue(2, value); }
        }

        private void SetValue(int axis, float value)
        {
            _keys[axis].Value = value;
            OnPropertyChanged();
        }

        private void OnPropertyChanged()
        {
            PropertyChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
