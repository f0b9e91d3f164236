using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Interfaces;


namespace PinballShared.Helpers
{
    public class RayHelper
	{
		public RayHelper()
		{
		}

        /// <summary>
        /// Depths 0 and 1 unproject onto the near and far planes. The identity world matrix leaves
        /// both points in world space.
        /// </summary>
        public static Ray GetPickRay(Vector2 pos, ObjectCreationParms parms)
        {
            Vector3 nearPoint = new Vector3(pos, 0);
            Vector3 farPoint = new Vector3(pos, 1);
            nearPoint = parms.vp.Unproject(nearPoint, parms.projMat, parms.viewMat, Matrix.Identity);
            farPoint = parms.vp.Unproject(farPoint, parms.projMat, parms.viewMat, Matrix.Identity);
            // The direction is normalized so that distances along the ray are in world units.
            Ray r = new Ray(nearPoint, Vector3.Normalize(farPoint - nearPoint));
            return r;
        }

        //http://stackoverflow.com/questions/11297192/xna-3d-space-with-2d-coordinates-calculating-2d-worldunit-scale-based-on-perspec
        public float GetScreenWorldUnitRelation(Vector3 worldPoint, ObjectCreationParms parms)
        {
            //the view matrix is the invert world matrix of the camera
            Matrix invertViewMatrix = Matrix.Invert(parms.viewMat);

            //to get the real world position of the camera we can use the translation vector of the view matrix
            Vector3 cameraWorldPosition = invertViewMatrix.Translation;

            //calculate the distance the camera is from the world point
            var distance = Vector3.Subtract(cameraWorldPosition, worldPoint).Length();

            //get the 2D length difference between two seperated points on the screen
            //left and right most, top and bottom most etc. 
            Vector2 minvp = new Vector2(parms.vp.X, parms.vp.Y);
            Vector2 maxvp = new Vector2(parms.vp.X + parms.vp.Width, parms.vp.Y + parms.vp.Height);

            var r1 = GetPickRay(minvp, parms);
            var r2 = GetPickRay(maxvp, parms);

            //in-game world points
            var w1 = r1.Position + distance * r1.Direction;
            var w2 = r2.Position + distance * r2.Direction;

            var vector3Length = Vector3.Subtract(w1, w2).Length();
            var vector2Length = Vector2.Subtract(minvp, maxvp).Length();

            // This gives world units per pixel across the viewport diagonal. For example, an
            // 800x600 viewport spans 1000 pixels, so a 50-unit world span gives 0.05. A zero-size
            // viewport divides by zero.
            var relation = vector3Length / vector2Length;
            return relation;
        }
    }
}
