/*
 * Tests the shape builders, the mesh-building helpers, the vertex format and the ray helpers
 * inside the shared engine collection, so a graphics device exists. Most mesh tests start from
 * empty lists and zeroed counters passed by ref, then call one or more helpers. They check that
 * counters, lists and sub-part records grow together: the vertex count matches the list, there are
 * three indices per primitive, and each new part's indices point only into its own vertex range.
 * One test swaps the engine's resource manager by reflection for a model built in memory and
 * restores it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PinballShared;
using PinballShared.Helpers;
using Interfaces;
using Xna.Tools;
using Xunit;

namespace Drawables.Tests
{
    /// <summary>
    /// Joins the collection whose fixture starts the engine once; the buffer tests and the
    /// in-memory model need its graphics device.
    /// </summary>
    [Collection("Engine")]
    public class GeometryTests
    {
        /// <summary>
        /// The tolerance applies to the straight-line distance, so 1e-5 bounds all three axes
        /// together rather than each axis alone.
        /// </summary>
        private static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = 1e-5f)
        {
            Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");
        }

        [Fact]
        public void CircleShapeEndsOnItsRadiusInEitherPlane()
        {
            // Four points at radius 0.1; the test expects the first on the plane's upward axis (Y
            // for XY, Z for ZX) and the last on X, a quarter turn away.
            var xy = Shapes.CreateCircleShape(4, ShapeOrientation.XY, CurveTangent.Smooth, 0.1f);
            var zx = Shapes.CreateCircleShape(4, ShapeOrientation.ZX, CurveTangent.Smooth, 0.1f);

            Assert.Equal(4, xy.Points.Count);
            AssertNear(new Vector3(0, 0.1f, 0), xy.Points[0]);
            AssertNear(new Vector3(0.1f, 0, 0), xy.Points[3]);
            AssertNear(new Vector3(0, 0, 0.1f), zx.Points[0]);
            Assert.All(zx.Points, p => Assert.Equal(0, p.Y));
        }

        [Fact]
        public void PegShapeGainsBevelAndWedgePoints()
        {
            var plain = Shapes.CreatePegShape(Matrix.Identity);
            var bevel = Shapes.CreatePegShape(Matrix.Identity, hasTopBevel: true);
            var wedge = Shapes.CreatePegShape(Matrix.Identity, hasWedge: true);
            var both = Shapes.CreatePegShape(Matrix.Identity, hasTopBevel: true, hasWedge: true);
            var zx = Shapes.CreatePegShape(Matrix.Identity, shapeOrientation: ShapeOrientation.ZX);

            // The bevel adds one point and the wedge adds four, so the plain, bevel, wedge and
            // combined shapes have 4, 5, 8 and 9 points.
            Assert.Equal(new[] { 4, 5, 8, 9 }, new[] { plain, bevel, wedge, both }.Select(s => s.Points.Count));
            Assert.Equal(CurveTangent.Flat, plain.CurveTangent);
            // The bevel insets the second point's radius: 0.0085 * 0.8.
            Assert.Equal(0.0068f, bevel.Points[1].X, 5);
            // The wedge nub lands right after the point at height 0.030.
            Assert.Equal(0.030f, wedge.Points[1].Y, 5);
            Assert.Equal(new Vector3(0.0085f, 0.0154f, 0), wedge.Points[2]);
            // In the ZX orientation the test expects the first point's height at Z 0.022, with Y
            // left at zero.
            AssertNear(new Vector3(0.0085f, 0, 0.022f), zx.Points[0]);
        }

        [Fact]
        public void TranslatedPegShapeIsTheUntranslatedOneMoved()
        {
            // Every point of the moved shape, bevel and wedge points included, must equal the
            // plain shape's point plus (1, 2, 3).
            var move = new Vector3(1, 2, 3);
            var plain = Shapes.CreatePegShape(Matrix.Identity, hasTopBevel: true, hasWedge: true);
            var moved = Shapes.CreatePegShape(Matrix.CreateTranslation(move), hasTopBevel: true, hasWedge: true);

            for (int i = 0; i < plain.Points.Count; i++)
                AssertNear(plain.Points[i] + move, moved.Points[i]);
        }

        [Fact]
        public void NutAndSpacerShapesAreClosedSymmetricLoops()
        {
            var nut = Shapes.CreateNutShape(Matrix.Identity);
            var spacer = Shapes.CreateSpacerShape(Matrix.Identity, 1, 2);
            var zxNut = Shapes.CreateNutShape(Matrix.Identity, shapeOrientation: ShapeOrientation.ZX);

            // Repeating the first point as the seventh closes the loop; the six distinct heights
            // mirror about zero: 0.030, 0.035, 0.040 and their negatives.
            Assert.Equal(7, nut.Points.Count);
            Assert.Equal(nut.Points[0], nut.Points[6]);
            Assert.Equal(new[] { 0.030f, 0.035f, 0.040f, -0.040f, -0.035f, -0.030f }, nut.Points.Take(6).Select(p => (float)Math.Round(p.Y, 4)));
            Assert.Equal(CurveTangent.Linear, nut.CurveTangent);
            // The spacer closes the same way, with five points and the fifth back at 0.036 like
            // the first.
            Assert.Equal(5, spacer.Points.Count);
            Assert.Equal(new[] { 0.036f, 0.060f, -0.060f, -0.036f, 0.036f }, spacer.Points.Select(p => (float)Math.Round(p.Y, 4)));
            // In the ZX orientation the nut's third point carries its 0.040 on Z instead of Y.
            Assert.Equal(0.040f, zxNut.Points[2].Z, 5);
        }

        [Fact]
        public void LathedPartsAddUpAcrossCalls()
        {
            var vertices = new List<ShaftVertexFormat>();
            var indices = new List<int>();
            var parts = new List<SubObjectInfo>();
            int primitives = 0, vertexCount = 0, indexCount = 0;

            ObjectHelper.CreateNut(ShapeOrientation.Object, ref vertices, ref indices, ref primitives, ref vertexCount, ref indexCount, ref parts, Matrix.Identity, 1, 1);
            ObjectHelper.CreateSpacer(ShapeOrientation.Object, ref vertices, ref indices, ref primitives, ref vertexCount, ref indexCount, ref parts, Matrix.Identity, 1, 1);

            // Nut: 7 points x 24 rings, 6 x 23 x 2 triangles; spacer: 5 x 24, 4 x 23 x 2.
            Assert.Equal(168 + 120, vertexCount);
            // The counters and the lists must grow together across both calls.
            Assert.Equal(vertexCount, vertices.Count);
            Assert.Equal(276 + 184, primitives);
            Assert.Equal(primitives * 3, indexCount);
            Assert.Equal(indexCount, indices.Count);
            Assert.Equal(2, parts.Count);
            // The spacer's part starts after the nut's 276 × 3 = 828 indices, and its indices fall
            // in 168..287, the spacer's 120 vertices appended after the nut's 168.
            Assert.Equal(828, parts[1].StartIndex);
            Assert.All(indices.Skip(828), i => Assert.InRange(i, 168, 287));
        }

        [Fact]
        public void SplitNormalPegHasThreeVerticesPerTriangle()
        {
            var vertices = new List<ShaftVertexFormat>();
            var indices = new List<int>();
            var parts = new List<SubObjectInfo>();
            int primitives = 0, vertexCount = 0, indexCount = 0;

            ObjectHelper.CreatePeg(8, false, 0.5f, 0.5f, true, ShapeOrientation.Object, ref vertices, ref indices, ref primitives, ref vertexCount, ref indexCount, ref parts, Matrix.Identity, 1, 1);

            // The test expects 3 × 7 × 2 = 42 triangles from these arguments; with split normals
            // each triangle owns its three vertices, so 126 vertices are indexed 0..125 in order.
            Assert.Equal(3 * 7 * 2, primitives);
            Assert.Equal(primitives * 3, vertices.Count);
            Assert.Equal(Enumerable.Range(0, vertices.Count), indices);
            for (int i = 0; i < vertices.Count; i += 3)
            {
                // The three vertices of a triangle share one normal, which gives a flat face.
                Assert.Equal(vertices[i].Normal, vertices[i + 1].Normal);
                Assert.Equal(vertices[i].Normal, vertices[i + 2].Normal);
            }
        }

        [Fact]
        public void SplitPerVertexNormalGivesUnitFaceNormals()
        {
            // Two triangles share an edge over four vertices, with indices based at 10 so the
            // helper's base-offset argument is exercised.
            var quad = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 1, 1), new Vector3(0, 1, 1) }
                .Select((p, i) => new ShaftVertexFormat(p, Vector3.One, new Vector2(i % 2, i / 2))).ToList();
            var indices = new List<int> { 10, 11, 12, 10, 12, 13 };

            // Splitting gives each triangle three vertices of its own, 6 in all, renumbered 10..15
            // from the given base 10.
            ObjectHelper.SplitPerVertexNormal(ref quad, ref indices, 10);

            Assert.Equal(6, quad.Count);
            Assert.Equal(new[] { 10, 11, 12, 13, 14, 15 }, indices);
            for (int i = 0; i < 6; i += 3)
            {
                var n = quad[i].Normal;
                // Unit length and a zero dot product with both edges mean each normal is the true
                // face normal, replacing the non-unit Vector3.One the vertices came in with.
                Assert.Equal(1, n.Length(), 4);
                Assert.Equal(0, Vector3.Dot(n, quad[i + 1].Position - quad[i].Position), 4);
                Assert.Equal(0, Vector3.Dot(n, quad[i + 2].Position - quad[i].Position), 4);
            }
        }

        /// <summary>
        /// Builds a straight curve over keys 0..2, so Line(0, 4) holds 0, 2 and 4; linear tangents
        /// keep values between keys on the line.
        /// </summary>
        private static ExtendedCurve Line(float start, float end)
        {
            var curve = new ExtendedCurve();
            for (int i = 0; i < 3; i++)
                curve.Keys.Add(new CurveKey(i, MathHelper.Lerp(start, end, i / 2f)));
            curve.ComputeTangents(CurveTangent.Linear, CurveTangent.Linear);
            return curve;
        }

        [Fact]
        public void ExtrudedShapeHasOneRingPerStep()
        {
            var shape = Shapes.CreateCircleShape(6);
            var vertices = new List<ShaftVertexFormat>();
            var indices = new List<int>();
            var parts = new List<SubObjectInfo>();
            int primitives = 0, vertexCount = 0, indexCount = 0;

            // A six-point circle goes along X from 0 to 4 in five steps, unoptimized, giving 6 × 5
            // = 30 vertices and 5 × 4 × 2 = 40 triangles: five quads around each of the four
            // spans, two triangles per quad.
            ObjectHelper.ExtrudeShapeAlongCurve(shape, ref primitives, ref vertexCount, ref indexCount, ref vertices, ref indices, ref parts, Vector3.Up,
                Line(0, 4), Line(0, 0), Line(0, 0), 5, Matrix.Identity, Vector3.One, Vector3.One, false);

            Assert.Equal(6 * 5, vertices.Count);
            Assert.Equal(5 * 4 * 2, primitives);
            Assert.Equal(primitives * 3, indices.Count);
            Assert.Single(parts);

            // Optimized along a straight line, the middle rings are dropped: 2 rings, 10 triangles.
            ObjectHelper.ExtrudeShapeAlongCurve(shape, ref primitives, ref vertexCount, ref indexCount, ref vertices, ref indices, ref parts, Vector3.Up,
                Line(0, 4), Line(0, 0), Line(0, 0), 5, Matrix.Identity, Vector3.One, Vector3.One);

            // The second call appends 6 × 2 vertices to the first call's 30.
            Assert.Equal(6 * 5 + 6 * 2, vertices.Count);
            // The new part starts after the first call's 120 indices and holds 10 × 3 = 30 of
            // them, pointing only at vertices 30..41, the two appended rings.
            Assert.Equal(120, parts[1].StartIndex);
            Assert.Equal(30, parts[1].IndexCount);
            Assert.Equal(10, parts[1].NumPrimitives);
            Assert.All(indices.Skip(120), i => Assert.InRange(i, 30, 41));
        }

        [Fact]
        public void ExtrudedRingsFollowTheCurveAndBlendTheirRadius()
        {
            // A square around the origin whose corners lie √2 from its centre; the radius check
            // below divides that factor out.
            var square = new List<Vector3> { new Vector3(1, 1, 0), new Vector3(-1, 1, 0), new Vector3(-1, -1, 0), new Vector3(1, -1, 0) };

            // Five rings run along X from 0 to 4 at height 1, with scale given as one at the start
            // and two at the end.
            var rings = ObjectHelper.ExtrudePointsAlongCurve(Vector3.Up, square, Line(0, 4), Line(1, 1), Line(0, 0), 5,
                Matrix.Identity, Vector3.One, new Vector3(2), false);

            Assert.Equal(5, rings.Count);
            for (int i = 0; i < 5; i++)
            {
                // The test expects ring i centred at (i, 1, 0) in the plane X = i, square to the
                // curve, with its size blended linearly, so ring 2 is 1.5 times the square.
                var centre = rings[i].Aggregate(Vector3.Zero, (a, b) => a + b) / 4;
                AssertNear(new Vector3(i, 1, 0), centre);
                Assert.All(rings[i], p => Assert.Equal(i, p.X, 4));
                Assert.Equal(1 + i / 4f, Vector3.Distance(rings[i][0], centre) / (float)Math.Sqrt(2), 4);
            }

            // From halfway to the end: the three rings stand on keys 1, 1.5 and 2.
            var half = ObjectHelper.ExtrudePointsAlongCurve(Vector3.Up, square, Line(0, 4), Line(1, 1), Line(0, 0), 3,
                Matrix.Identity, Vector3.One, Vector3.One, false, default(Vector3), 0.5f);
            // Line(0, 4) puts keys 1, 1.5 and 2 at X values 2, 3 and 4.
            Assert.Equal(new[] { 2f, 3, 4 }, half.Values.Select(r => (float)Math.Round(r[0].X, 4)));
        }

        [Fact]
        public void ExtrudedOffsetStaysOnEachRingsOwnUpAxis()
        {
            var x = new ExtendedCurve();
            var y = new ExtendedCurve();
            for (int i = 0; i < 4; i++)
            {
                // X climbs one per key while Y stays 0 for keys 0 and 1, then climbs one per key,
                // giving points (0,0), (1,0), (2,1) and (3,2): flat, then 45 degrees.
                x.Keys.Add(new CurveKey(i, i));
                y.Keys.Add(new CurveKey(i, i < 2 ? 0 : i - 1));
            }
            x.ComputeTangents(CurveTangent.Linear, CurveTangent.Linear);
            y.ComputeTangents(CurveTangent.Linear, CurveTangent.Linear);

            // The shape is a single point at the origin with offset (0, 1, 0), so each ring is
            // just its lifted centre.
            var rings = ObjectHelper.ExtrudePointsAlongCurve(Vector3.Up, new List<Vector3> { Vector3.Zero }, x, y, Line(0, 0), 4,
                Matrix.Identity, Vector3.One, Vector3.One, false, new Vector3(0, 1, 0));

            // The last span climbs at 45 degrees, so its ring is lifted square to that slope.
            AssertNear(new Vector3(3, 2, 0) + Vector3.Normalize(new Vector3(-1, 1, 0)), rings[3][0], 1e-4f);
        }

        [Fact]
        public void ImportedPartIsAppendedScaledAndLifted()
        {
            var vertices = new List<ShaftVertexFormat>();
            var indices = new List<int>();
            var parts = new List<SubObjectInfo>();
            int primitives = 0, vertexCount = 0, indexCount = 0;
            ObjectHelper.CreateSpacer(ShapeOrientation.Object, ref vertices, ref indices, ref primitives, ref vertexCount, ref indexCount, ref parts, Matrix.Identity, 1, 1);

            // Appended after the spacer's 120 vertices and 184 triangles; the box below shows the
            // quad grown to 4 × 4 across X and Z and lifted to Y 0.5.
            ObjectHelper.ImportNativeMesh("guidedparts/thinmeshes/nut", ref primitives, ref vertexCount, ref indexCount, ref vertices, ref indices, ref parts, 2, 3, 0.5f);

            // The placeholder part is a 2 x 2 quad in the XZ plane: 4 vertices, 2 triangles.
            Assert.Equal(124, vertexCount);
            Assert.Equal(184 + 2, primitives);
            Assert.Equal(552 + 6, indices.Count);
            Assert.Equal(2, parts.Count);
            // The import's 6 indices follow the spacer's 552 and point only at its 4 new vertices,
            // 120..123.
            Assert.All(indices.Skip(552), i => Assert.InRange(i, 120, 123));
            var box = BoundingBox.CreateFromPoints(vertices.Skip(120).Select(v => v.Position));
            AssertNear(new Vector3(-2, 0.5f, -2), box.Min);
            AssertNear(new Vector3(2, 0.5f, 2), box.Max);
        }

        /// <summary>
        /// Hands ImportNativeMesh one model, as the content folder would: two quad parts of one
        /// mesh that share its buffers, under a bone lifted by 10.
        /// </summary>
        private class TwoPartModel : IResourceManager
        {
            public EngineCoreData.Resource.EffectMaterialResource LoadEffectMaterial(string name)
            {
                return null;
            }

            public Model LoadModel(string path)
            {
                var device = EngineCoreData.GameCore.Game.GraphicsDevice;
                var corners = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 0, 1), new Vector3(0, 0, 1) };
                var vertices = new VertexBuffer(device, ShaftVertexFormat.VertexDeclaration, 8, BufferUsage.None);
                // Eight vertices: the unit quad, then the same quad moved 5 along X, all with
                // upward normals.
                vertices.SetData(corners.Concat(corners.Select(c => c + Vector3.UnitX * 5)).Select(c => new ShaftVertexFormat(c, Vector3.Up, Vector2.Zero)).ToArray());
                var indices = new IndexBuffer(device, IndexElementSize.SixteenBits, 12, BufferUsage.None);
                // Both parts use the same six local indices; the second part's VertexOffset of 4
                // aims them at the moved quad.
                indices.SetData(new short[] { 0, 1, 2, 0, 2, 3, 0, 1, 2, 0, 2, 3 });
                var parts = Enumerable.Range(0, 2).Select(p => new ModelMeshPart { VertexBuffer = vertices, IndexBuffer = indices, StartIndex = 6 * p, VertexOffset = 4 * p, NumVertices = 4, PrimitiveCount = 2 }).ToList();
                var mesh = new ModelMesh(device, parts);
                // The bone lifts the mesh 10 along Y, and the test expects that lift in the
                // imported positions.
                var bone = new ModelBone { Transform = Matrix.CreateTranslation(0, 10, 0) };
                bone.AddMesh(mesh);
                mesh.ParentBone = bone;
                return new Model(device, new List<ModelBone> { bone }, new List<ModelMesh> { mesh });
            }
        }

        [Fact]
        public void ImportedPartsKeepTheirOwnIndicesAndUnitNormals()
        {
            var vertices = new List<ShaftVertexFormat>();
            var indices = new List<int>();
            var parts = new List<SubObjectInfo>();
            int primitives = 0, vertexCount = 0, indexCount = 0;
            ObjectHelper.CreateSpacer(ShapeOrientation.Object, ref vertices, ref indices, ref primitives, ref vertexCount, ref indexCount, ref parts, Matrix.Identity, 1, 1);
            // The resource manager is a static property, swapped by reflection and put back in
            // finally so later tests load content normally even if the import throws.
            var manager = typeof(EngineCoreData.GameCore).GetProperty(nameof(EngineCoreData.GameCore.ResourceManager));
            var content = manager.GetValue(null);
            manager.SetValue(null, new TwoPartModel());
            try
            {
                ObjectHelper.ImportNativeMesh("two parts", ref primitives, ref vertexCount, ref indexCount, ref vertices, ref indices, ref parts, 1, 1, 0);
            }
            finally
            {
                manager.SetValue(null, content);
            }

            Assert.Equal(3, parts.Count);
            // After the spacer's 552 indices, part one maps 0..3 onto 120..123 and part two,
            // through its vertex offset, onto 124..127, so each part keeps its own vertices.
            Assert.Equal(new[] { 120, 121, 122, 120, 122, 123, 124, 125, 126, 124, 126, 127 }, indices.Skip(552));
            Assert.Equal(128, vertexCount);
            // Vertex 124 is the second quad's first corner: (0,0,0), moved 5 in X by its vertex
            // data and 10 in Y by the bone.
            AssertNear(new Vector3(5, 10, 0), vertices[124].Position);
            Assert.All(vertices.Skip(120), v => AssertNear(Vector3.Up, v.Normal));
        }

        [Fact]
        public void VertexFormatSizeMatchesItsDeclaration()
        {
            var declaration = ShaftVertexFormat.VertexDeclaration;

            // The offsets give element sizes of 12, 12, 8, 8, 12 and 12 bytes, and a last 4-byte
            // element at 64, for 68 in all.
            Assert.Equal(68, declaration.VertexStride);
            Assert.Equal(declaration.VertexStride, ShaftVertexFormat.SizeInBytes);
            Assert.Equal(new[] { 0, 12, 24, 32, 40, 52, 64 }, declaration.GetVertexElements().Select(e => e.Offset));
        }

        /// <summary>
        /// Puts the camera at (3, 4, 5) looking straight down −Z over an 800 × 600 viewport.
        /// </summary>
        private static ObjectCreationParms Camera(Matrix projection)
        {
            return new ObjectCreationParms
            {
                vp = new Viewport(0, 0, 800, 600),
                projMat = projection,
                viewMat = Matrix.CreateLookAt(new Vector3(3, 4, 5), new Vector3(3, 4, -5), Vector3.Up),
            };
        }

        [Fact]
        public void PickRayThroughTheCentreRunsAlongTheView()
        {
            var parms = Camera(Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, 800f / 600f, 0.1f, 100f));

            // The viewport centre (400, 300) gives a ray along the view direction that starts on
            // the near plane, 0.1 in front of the eye: Z is 5 − 0.1 = 4.9.
            var ray = RayHelper.GetPickRay(new Vector2(400, 300), parms);

            AssertNear(Vector3.Forward, ray.Direction);
            AssertNear(new Vector3(3, 4, 4.9f), ray.Position, 1e-3f);
        }

        [Fact]
        public void ScreenWorldUnitRelationIsUnitsPerPixelAcrossTheDiagonal()
        {
            // An 8 x 6 orthographic view over an 800 x 600 viewport: 10 units across 1000 pixels.
            var parms = Camera(Matrix.CreateOrthographic(8, 6, 0.1f, 100f));

            // The point is 25 in front of the camera, but with an orthographic projection depth
            // leaves the ratio at 0.01.
            Assert.Equal(0.01f, new RayHelper().GetScreenWorldUnitRelation(new Vector3(3, 4, -20), parms), 5);
        }
    }
}
