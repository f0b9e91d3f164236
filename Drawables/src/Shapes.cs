/*
 * Builds profile point lists for the Shape type: a circle sampled around the origin, and peg, nut
 * and spacer outlines with fixed dimensions scaled by radius and height factors. Each method
 * places its points in the XY plane or moves the second coordinate into Z. It then passes the
 * list, an orientation and a curve tangent mode to the Shape constructor. The peg, nut and spacer
 * methods apply the caller's matrix to every point once the list is complete, so their fixed
 * dimensions are in local space, while the circle takes no transform. The methods share no state
 * and can be called in any order.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Drawables {
    /// <summary>
    /// Define basic shapes for extrusion (Circle, Peg, Nut, Spacer)
    /// </summary>
    public static class Shapes {
        /// <summary>
        /// Generates a circle shape with specified amounts of segments
        /// </summary>
        public static Shape CreateCircleShape(int segments = 9, ShapeOrientation shapeOrientation = ShapeOrientation.XY, CurveTangent curveTangent = CurveTangent.Smooth, float radius = 0.1f) {
            List<Vector3> points = new List<Vector3>();
            // segmentAngle divides a full turn evenly, so segments = 4 gives π/2. A segments value
            // of zero means the loop never runs and the point list stays empty.
            var segmentAngle = MathHelper.TwoPi / segments;
            // Counting from 1 to segments puts the last point at angle 2π, which is where angle
            // zero would be, so no point is repeated. For segments = 4 and radius 0.1 the XY
            // points are roughly (0, 0.1), (-0.1, 0), (0, -0.1) and (0.1, 0).
            for (int i = 1; i <= segments; i += 1) {
                float angle = i * segmentAngle;
                float valX = (float)(Math.Cos(angle)) * radius;
                float valY = (float)(Math.Sin(angle)) * radius;
                // Any orientation other than XY puts the sine term in Z, which gives a circle in
                // the XZ plane.
                if (shapeOrientation == ShapeOrientation.XY) {
                    points.Add(new Vector3(valX, valY, 0));
                }
                else
                {
                    points.Add(new Vector3(valX, 0, valY));
                }
            }
            return new Shape(shapeOrientation, curveTangent, points);
        }

        /// <summary>
        /// Generates a shape for a Peg Entity
        /// </summary>
        public static Shape CreatePegShape(Matrix transform, float radiusScale = 1.0f, float heightScale = 1.0f, bool hasTopBevel = false, float topBevelOffset = 0.98f, float topBevelInset = 0.8f, bool hasWedge = false, float wedgeRadiusScale = 0.8f, float wedgeHeightScale = 0.2f, float wedgeOffset = 0.7f, ShapeOrientation shapeOrientation = ShapeOrientation.XY) {
            List<Vector3> points = new List<Vector3>();
            // All four radii start from the same base, so the profile only narrows where the bevel
            // inset changes secondRadius.
            float firstRadius = 0.0085f * radiusScale;
            float firstHeight = 0.0220f * heightScale;
            float secondRadius = 0.0085f * radiusScale;
            float secondHeight = 0.030f * heightScale;
            float thirdRadius = 0.0085f * radiusScale;
            float thirdHeight = 0.0265f * heightScale;
            float fourthRadius = 0.0085f * radiusScale;
            float fourthHeight = 0.0300f * heightScale;
            // This captures the unbevelled radius before the top bevel inset below shrinks secondRadius,
            // so the wedge nub keeps the full radius.
            float nubRadius = secondRadius;
            // The nub's inner points use wedgeRadiusScale of the full radius and sit at
            // wedgeOffset of firstHeight. With defaults that is 0.0085 × 0.8 = 0.0068 and 0.022 ×
            // 0.7 = 0.0154.
            float nubInnerRadius = nubRadius * wedgeRadiusScale;
            float nubHeight = firstHeight * wedgeOffset;
            List<Vector3> wedgeNub = new List<Vector3>();
            wedgeNub.Add(new Vector3(nubRadius, nubHeight, 0.00f));
            // The drops below nubHeight scale with wedgeHeightScale rather than heightScale, and
            // the ±0.0085 Z spread ignores radiusScale. With defaults the four nub heights are
            // 0.0154, 0.0152, 0.0152 and 0.0150.
            wedgeNub.Add(new Vector3(nubInnerRadius, nubHeight - wedgeHeightScale * 0.00100f, -0.00850f));
            wedgeNub.Add(new Vector3(nubInnerRadius, nubHeight - wedgeHeightScale * 0.00100f, 0.00850f));
            wedgeNub.Add(new Vector3(nubRadius, nubHeight - wedgeHeightScale * 0.00200f, 0.00f));
            // bottomRadius is saved here because the bevel inset below changes secondRadius.
            var bottomRadius = secondRadius;
            // topRadius is used as a height: the bevel point sits at topBevelOffset of
            // secondHeight, which is 0.030 × 0.98 = 0.0294 with defaults.
            var topRadius = secondHeight * topBevelOffset;
            if (hasTopBevel) {
                // With the default inset the bevelled top shrinks from 0.0085 to 0.0068, and the
                // next point returns to the full bottomRadius.
                secondRadius *= topBevelInset;
            }
            if (shapeOrientation == ShapeOrientation.XY) {
                if (hasTopBevel) {
                    // Each point is (radius, height, 0), so X carries the radius and Y the height.
                    // With default bevel values the heights run 0.022, 0.030, 0.0294, 0.0265,
                    // 0.030.
                    points.AddRange(new[]{new Vector3(firstRadius, firstHeight, 0.00f),
                                              new Vector3(secondRadius, secondHeight, 0.00f),
                                              new Vector3(bottomRadius, topRadius, 0.00f),
                                              new Vector3(thirdRadius, thirdHeight, 0.00f),
                                              new Vector3(fourthRadius, fourthHeight, 0.00f)});
                }
                else {
                    points.AddRange(new[]{new Vector3(firstRadius, firstHeight, 0.00f),
                                              new Vector3(secondRadius, secondHeight, 0.00f),
                                              new Vector3(thirdRadius, thirdHeight, 0.00f),
                                              new Vector3(fourthRadius, fourthHeight, 0.00f)});
                }
                // The wedge nub is inserted only in this XY branch; the ZX branch below builds no
                // nub even when hasWedge is set.
                if (hasWedge) {
                    if (hasTopBevel) {
                        // The nub is inserted after the third point when bevelled and after the
                        // second otherwise. Either way it lands directly after the point at secondHeight.
                        points.InsertRange(3, wedgeNub);
                    }
                    else {
                        points.InsertRange(2, wedgeNub);
                    }
                }
            }
            else if (shapeOrientation == ShapeOrientation.ZX) {
                if (hasTopBevel) {
                    // This is the same profile as the XY branch, with the height moved from Y to
                    // Z.
                    points.AddRange(new[]{new Vector3(firstRadius, 0.00f, firstHeight),
                                              new Vector3(secondRadius, 0.00f, secondHeight),
                                              new Vector3(bottomRadius, 0.00f, topRadius),
                                              new Vector3(thirdRadius, 0.00f, thirdHeight),
                                              new Vector3(fourthRadius, 0.00f, fourthHeight)});
                }
                else {
                    points.AddRange(new[]{new Vector3(firstRadius, 0.00f, firstHeight),
                                              new Vector3(secondRadius, 0.00f, secondHeight),
                                              new Vector3(thirdRadius, 0.00f, thirdHeight),
                                              new Vector3(fourthRadius, 0.00f, fourthHeight)});
                }
            }
            // The transform runs after any nub insertion, so the nub points move along with the
            // rest of the profile.
            for (int i = 0; i < points.Count; i += 1)
            {
                points[i] = Vector3.Transform(points[i], transform);
            }
            // Peg profiles always use Flat tangents, since the method takes no tangent parameter.
            // An orientation other than XY or ZX reaches here with an empty list.
            return new Shape(shapeOrientation, CurveTangent.Flat, points);
        }

        /// <summary>
        /// Generates a shape for the peg entity's NUT pipe
        /// </summary>
        public static Shape CreateNutShape(Matrix transform, float radiusScale = 1.0f, float heightScale = 1.0f, ShapeOrientation shapeOrientation = ShapeOrientation.XY) {
            List<Vector3> points = new List<Vector3>();
            var firstRadius = 0.0085f * radiusScale;
            var firstHeight = 0.0300f * heightScale;
            var secondRadius = 0.0085f * radiusScale;
            var secondHeight = 0.0350f * heightScale;
            var thirdRadius = 0.0085f * radiusScale;
            var thirdHeight = 0.0400f * heightScale;
            if (shapeOrientation == ShapeOrientation.XY) {
                // The outline climbs through the three heights, mirrors them below zero in reverse
                // order, then repeats the first point to close the loop, giving seven points. With
                // default scales the Y values are 0.030, 0.035, 0.040, -0.040, -0.035, -0.030,
                // 0.030.
                points.AddRange(new[]{
                    new Vector3(firstRadius,firstHeight,0.00f), new Vector3(secondRadius,secondHeight,0.00f), new Vector3(thirdRadius,thirdHeight,0.00f),
                    new Vector3(thirdRadius,-thirdHeight,0.00f),new Vector3(secondRadius,-secondHeight,0.00f),new Vector3(firstRadius,-firstHeight,0.00f), new Vector3(firstRadius,firstHeight,0.00f)});
                for (int i = 0; i < points.Count; i++)
                {
                    points[i] = Vector3.Transform(points[i], transform);
                }
            }
            else if (shapeOrientation == ShapeOrientation.ZX)
            {
                // This is the same closed seven-point outline with the height in Z instead of Y.
                points.AddRange(new[]{
                    new Vector3(firstRadius,0.00f,firstHeight),
                    new Vector3(secondRadius,0.00f,secondHeight),
                    new Vector3(thirdRadius,0.00f,thirdHeight),
                    new Vector3(thirdRadius,0.00f,-thirdHeight),
                    new Vector3(secondRadius,0.00f,-secondHeight),
                    new Vector3(firstRadius,0.00f,-firstHeight),
                    new Vector3(firstRadius,0.00f,firstHeight)});
                for (int i = 0; i < points.Count; i++)
                {
                    points[i] = Vector3.Transform(points[i], transform);
                }
            }
            // Nut outlines use Linear tangents. An orientation matching neither branch returns a
            // shape with no points.
            return new Shape(shapeOrientation, CurveTangent.Linear, points);
        }

        /// <summary>
        /// Generates a shape for the Peg entity's spacer pipe
        /// </summary>
        public static Shape CreateSpacerShape(Matrix transform, float radiusScale = 1.0f, float heightScale = 1.0f, ShapeOrientation shapeOrientation = ShapeOrientation.XY) {
            List<Vector3> points = new List<Vector3>();
            var firstRadius = 0.0085f * radiusScale;
            var firstHeight = 0.018f * heightScale;
            var secondRadius = 0.0085f * radiusScale;
            var secondHeight = 0.0300f * heightScale;
            if (shapeOrientation == ShapeOrientation.XY) {
                // Five points: two heights going up, the same two mirrored below zero, then the
                // first point again to close the outline. Defaults give heights 0.018, 0.030,
                // -0.030, -0.018, 0.018.
                points.AddRange(new[]{
                    new Vector3(firstRadius, firstHeight, 0.00f), new Vector3(secondRadius, secondHeight, 0.00f), new Vector3(secondRadius, -secondHeight, 0.00f),
                    new Vector3(firstRadius, -firstHeight, 0.00f), new Vector3(firstRadius, firstHeight, 0.00f)});
                for (int i = 0; i < points.Count; i++)
                {
                    points[i] = Vector3.Transform(points[i], transform);
                }
            }
            else if (shapeOrientation == ShapeOrientation.ZX)
            {
                // This is the same closed five-point outline with the height in Z instead of Y.
                points.AddRange(new[]{
                    new Vector3(firstRadius, 0.00f, firstHeight),
                    new Vector3(secondRadius, 0.00f, secondHeight),
                    new Vector3(secondRadius, 0.00f, -secondHeight),
                    new Vector3(firstRadius, 0.00f, -firstHeight),
                    new Vector3(firstRadius, 0.00f, firstHeight)});
                for (int i = 0; i < points.Count; i++)
                {
                    points[i] = Vector3.Transform(points[i], transform);
                }
            }
            // As with the nut, the spacer uses Linear tangents, and an unmatched orientation gives
            // an empty point list.
            return new Shape(shapeOrientation, CurveTangent.Linear, points);
        }
    }
}
