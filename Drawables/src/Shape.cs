/*
 * Holds one shape's orientation, tangent mode and point list. The constructor copies the given
 * points into a new list with ToList, so later changes to the source sequence do not affect the
 * shape, while the Points setter stores whatever list it is given.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Drawables
{
    public class Shape
    {
        public Shape(ShapeOrientation orientation, CurveTangent curvetangent, IEnumerable<Vector3> points)
        {
            Orientation = orientation;
            CurveTangent = curvetangent;
            Points = points.ToList();

        }
         private ShapeOrientation _orientation;

         public ShapeOrientation Orientation
         {
             get { return _orientation; }
             set { _orientation = value; }
         }
         private List<Vector3> _points;

         public List<Vector3> Points
         {
             get { return _points; }
             set { _points = value; }
         }

         private CurveTangent _curveTangent;

         public CurveTangent CurveTangent
         {
             get { return _curveTangent; }
             set { _curveTangent = value; }
         }
         
    }
}
