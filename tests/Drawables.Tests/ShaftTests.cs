/*
 * Exercises the Shaft drawable, a mesh built along curves through key points. Tests check vertex
 * counts per shape kind, part counts, BVH collision bodies added to the physics world, where wires
 * lie, rebuilds on change, clamping, key edits, save/restore and cloning. Shafts are made by
 * Build.Shaft from either Build.FourPoints or Straight, four points spaced one unit apart along X.
 * Most checks read ModelData after the build, and assigning a setting rebuilds it.
 */
using System;
using System.Linq;
using BulletPhysics;
using EngineCoreData;
using Interfaces;
using Microsoft.Xna.Framework;
using Xunit;

namespace Drawables.Tests
{
    [Collection("Engine")]
    public class ShaftTests
    {
        /// <summary>
        /// A guide over the four shared points, for tests where the shape does not matter.
        /// </summary>
        private static Shaft Guide()
        {
            return Build.Shaft(Shaft.ShapeType.Guide, Build.FourPoints);
        }

        /// <summary>
        /// Four points one unit apart along X, so the curve's centre is at x = 1.5, the Translation
        /// expected after an edit.
        /// </summary>
        private static readonly Vector3[] Straight = { Vector3.Zero, Vector3.UnitX, 2 * Vector3.UnitX, 3 * Vector3.UnitX };

        private static void AssertNear(Vector3 expected, Vector3 actual)
        {
            // A 1e-4 tolerance absorbs float error from sampling the curve.
            Assert.True(Vector3.Distance(expected, actual) < 1e-4f, $"expected {expected}, got {actual}");
        }

        private static void AssertCentred(BoundingBox box)
        {
            // Passes when the box's midpoint is within 1e-4 of the origin.
            Assert.True(Vector3.Distance(Vector3.Zero, (box.Min + box.Max) / 2) < 1e-4f);
        }

        // Vertices per profile: square guide 4 points, ramp 10, rubber band 5 (the round profile
        // ends on its first point) along 10 keys (two added per span), wire ramp six 5-point wires
        // plus two cross rings.
        [Theory]
        [InlineData(Shaft.ShapeType.Guide, 3 * 39 * 6)]
        [InlineData(Shaft.ShapeType.Ramp, 9 * 39 * 6)]
        [InlineData(Shaft.ShapeType.RubberBand, 4 * 99 * 6)]
        [InlineData(Shaft.ShapeType.WireRamp, 6 * 40 * 5 + 2 * 180 * 5)]
        public void EachShapeBuildsBuffersPartsAndBvhCollision(Shaft.ShapeType shape, int vertexCount)
        {
            var shaft = Build.Shaft(shape, Build.FourPoints);

            var parts = Build.Parts(shaft);
            Assert.Single(parts);
            // The Guide row works out to 3 x 39 x 6 = 702 vertices.
            Assert.Equal(vertexCount, parts[0].VertexBuffer.VertexCount);
            Assert.True(parts[0].IndexBuffer.IndexCount > 0);
            Assert.Single(shaft.ModelData.MeshPartsBoundingBoxes[0]);
            var box = shaft.ModelData.MeshBoundingBox;
            Assert.True(box.Max.X > box.Min.X && box.Max.Y > box.Min.Y);
            AssertCentred(box);
            // A freshly built shaft is centred and its Translation stays zero.
            Assert.Equal(Vector3.Zero, shaft.Translation);

            Assert.True(shaft.UseBvhCollision);
            Assert.Single(shaft.ModelData.OptimizedBvhs[0]);
            var arrays = shaft.ModelData.TriangleIndexVertexArrays[0];
            // The collision data uses the render mesh's triangles: one triangle per three indices.
            Assert.Equal(parts[0].IndexBuffer.IndexCount / 3, arrays.Single().NumTriangles);
            var body = Assert.Single(shaft.BulletCollide);
            Assert.Equal(0.3f, body.Restitution);
            // The body is also added to the simulation's dynamics world.
            Assert.Contains(body, BasicSimulation.DynamicsWorld.Bodies);
        }

        [Fact]
        public void RampStartCoverIsASecondPart()
        {
            var ramp = Build.Shaft(Shaft.ShapeType.Ramp, Build.FourPoints);

            // Turning on the cover adds a second part with its own bounding box.
            ramp.RampStartCover = true;

            Assert.Equal(2, Build.Parts(ramp).Count);
            Assert.Equal(2, ramp.ModelData.MeshPartsBoundingBoxes[0].Count);
        }

        [Fact]
        public void WireRampWiresLieAtSixOffsets()
        {
            var wireRamp = Build.Shaft(Shaft.ShapeType.WireRamp, Straight);

            var vertices = wireRamp.ModelData.TriangleIndexVertexArrays[0][0].Vertices;
            // The first 5 x 4 x Steps vertices belong to the first wire, so this stride finds each
            // wire's start.
            int perWire = 5 * 4 * wireRamp.Steps;
            // Averages each wire's first four vertices as its start position.
            var starts = Enumerable.Range(0, 6).Select(w => vertices.Skip(w * perWire).Take(4).Aggregate(Vector3.Zero, (a, b) => a + b) / 4).ToList();
            for (int i = 0; i < 6; i++)
                for (int j = i + 1; j < 6; j++)
                    Assert.True(Vector3.Distance(starts[i], starts[j]) > 0.5f, $"wires {i} and {j} overlap");
            // Each wire's ring closes on its first point.
            AssertNear(vertices[0], vertices[4]);
        }

        /// <summary>
        /// Pairs a Shaft property name with a value to assign; the rebuild test runs once per
        /// entry.
        /// </summary>
        public static TheoryData<string, object> Settings => new TheoryData<string, object>
        {
            { nameof(Shaft.StartScale), new Vector3(2) },
            { nameof(Shaft.EndScale), new Vector3(2) },
            { nameof(Shaft.WireScale), new Vector3(2) },
            { nameof(Shaft.Steps), 5 },
            { nameof(Shaft.RampStartCover), true },
            { nameof(Shaft.RampStartCoverOffset), 0.05f },
            { nameof(Shaft.RampStartCoverRange), 0.5f },
        };

        [Theory]
        [MemberData(nameof(Settings))]
        public void SettingRebuildsOnlyWhenItChanges(string name, object value)
        {
            Build.AssertRebuildsOnlyOnChange(Guide(), name, value);
        }

        [Fact]
        public void ShapeAlwaysRebuildsAndAnEditMovesTheOffsetIntoTranslation()
        {
            var shaft = Build.Shaft(Shaft.ShapeType.Guide, Straight);
            var buffer = Build.Parts(shaft)[0].VertexBuffer;

            // Assigning the same Shape still rebuilds, as the new buffer shows.
            shaft.Shape = Shaft.ShapeType.Guide;

            Assert.NotSame(buffer, Build.Parts(shaft)[0].VertexBuffer);
            // After the Shape edit, UseBvhCollision reads false.
            Assert.False(shaft.UseBvhCollision);
            AssertCentred(shaft.ModelData.MeshBoundingBox);
            // The mesh stays centred and the straight curve's centre (1.5, 0, 0) moves into
            // Translation.
            Assert.True(Vector3.Distance(new Vector3(1.5f, 0, 0), shaft.Translation) < 1e-4f);
        }

        [Fact]
        public void RebuildWaitsForTheLocksAndFreesThemWhenItFails()
        {
            var shaft = Guide();

            Build.AssertWaitsForPageFlip(() => shaft.StartScale = new Vector3(2));

            // More points than keys: the rebuild throws.
            shaft.Vertices.AddRange(new Vector3[5]);
            // The rebuild throws, and the helper checks that the locks are freed anyway.
            Build.AssertFailedRebuildFreesTheLocks(() => shaft.EndScale = new Vector3(2));
        }

        [Fact]
        public void StepsAndCoverOffsetAreClamped()
        {
            var shaft = Guide();

            // Steps is raised from 0 to 1 and the cover offset is lowered from 2 to 1.
            shaft.Steps = 0;
            shaft.RampStartCoverOffset = 2;

            Assert.Equal(1, shaft.Steps);
            // With Steps at 1 the guide gives 3 x 3 x 6 = 54 vertices.
            Assert.Equal(3 * 3 * 6, Build.Parts(shaft)[0].VertexBuffer.VertexCount);
            Assert.Equal(1, shaft.RampStartCoverOffset);
        }

        [Fact]
        public void KeyEditRebuildsFromTheNewKeys()
        {
            // Works on a shaft restored from a guide's bag.
            Assert.True(Guide().SerializeOjects(out var bag, out _));
            var shaft = Restore(bag, new SceneRoots { WorldRoot = new SceneNode() });
            var height = shaft.ModelData.MeshBoundingBox.Max.Y;
            int changes = 0;
            // Counts change events raised by the third key.
            shaft.Keys[2].PropertyChanged += (s, e) => changes++;

            shaft.Keys[2].Y = 3;

            // One event per edit, and the edit is written into CurveY.
            Assert.Equal(1, changes);
            Assert.Equal(3, shaft.CurveY.Keys[2].Value);
            Assert.True(shaft.ModelData.MeshBoundingBox.Max.Y > height + 1);

            // Moving key 1 to position 5 re-sorts the keys by Position. Positions become 0, 2, 3,
            // 5 and CurveX becomes 0, 2, 3, 1, with the moved key's value now last.
            shaft.Keys[1].Position = 5;

            Assert.Equal(new[] { 0f, 2, 3, 5 }, shaft.Keys.Select(k => k.Position));
            Assert.Equal(new[] { 0f, 2, 3, 1 }, shaft.CurveX.Keys.Select(k => k.Value));
            // Vertices are rewritten from the keys in their new order.
            Assert.Equal(shaft.Keys.Select(k => new Vector3(k.X, k.Y, k.Z)), shaft.Vertices);
        }

        private static Shaft Restore(SerializableDictionary<object, object> bag, SceneRoots roots)
        {
            // CreateObject on a fresh Shaft builds a new shaft from the bag and attaches it under
            // roots.
            return (Shaft)new Shaft().CreateObject(bag, GameCore.ResourceManager, roots);
        }

        [Fact]
        public void SavedShaftRestoresWithAUniqueId()
        {
            var shaft = Build.Shaft(Shaft.ShapeType.Ramp, Build.FourPoints);
            shaft.Name = "ramp";
            shaft.StartScale = new Vector3(0.5f);
            shaft.Steps = 6;
            var roots = new SceneRoots { WorldRoot = new SceneNode() };

            Assert.True(shaft.SerializeOjects(out var bag, out _));
            var first = Restore(bag, roots);
            var second = Restore(bag, roots);

            // Each restore adds its shaft to WorldRoot in the order restored.
            Assert.Equal(new[] { first, second }, roots.WorldRoot.Children);
            Assert.Equal(Shaft.ShapeType.Ramp, first.Shape);
            Assert.Equal("ramp", first.Name);
            Assert.Equal(new Vector3(0.5f), first.StartScale);
            Assert.Equal(6, first.Steps);
            Assert.Equal(shaft.CurveY.Keys.Select(k => k.Value), first.CurveY.Keys.Select(k => k.Value));
            Assert.Equal(Build.Parts(shaft)[0].VertexBuffer.VertexCount, Build.Parts(first)[0].VertexBuffer.VertexCount);
            Assert.Equal(shaft.ModelData.MeshBoundingBox, first.ModelData.MeshBoundingBox);
            // Two restores of the same bag still get different IDs.
            Assert.NotEqual(first.ID, second.ID);
        }

        [Fact]
        public void SpawnedShaftIsNotSaved()
        {
            Build.AssertSpawnedIsNotSaved(Guide());
        }

        [Fact]
        public void CloneIsABuiltCopy()
        {
            var shaft = Build.Shaft(Shaft.ShapeType.RubberBand, Build.FourPoints);
            shaft.Name = "band";
            shaft.EndScale = new Vector3(2);
            shaft.WireScale = new Vector3(3);
            shaft.RampStartCover = true;
            shaft.RampStartCoverOffset = 0.2f;
            shaft.RampStartCoverRange = 0.6f;

            var clone = (Shaft)shaft.Clone();

            // The clone's name is the source's name with the suffix appended.
            Assert.Equal("bandCLONE_NAME_SUFFIX", clone.Name);
            Assert.Equal(Shaft.ShapeType.RubberBand, clone.Shape);
            Assert.Equal(new Vector3(2), clone.EndScale);
            Assert.Equal(new Vector3(3), clone.WireScale);
            Assert.True(clone.RampStartCover);
            Assert.Equal(0.2f, clone.RampStartCoverOffset);
            Assert.Equal(0.6f, clone.RampStartCoverRange);
            Assert.Equal(shaft.CurveX.Keys.Select(k => k.Value), clone.CurveX.Keys.Select(k => k.Value));
            Assert.Equal(Build.Parts(shaft)[0].VertexBuffer.VertexCount, Build.Parts(clone)[0].VertexBuffer.VertexCount);
            Assert.Equal(shaft.ModelData.MeshBoundingBox, clone.ModelData.MeshBoundingBox);

            // The clone has its own keys, so this edit leaves the source's third key at 0.5.
            clone.Keys[2].Y = 5;

            Assert.Equal(0.5f, shaft.CurveY.Keys[2].Value);
        }
    }
}
