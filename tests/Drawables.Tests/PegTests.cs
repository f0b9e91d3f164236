/*
 * Exercises the Peg drawable through xUnit. Each test builds a peg from a list of shape kinds,
 * then checks the generated mesh's vertex counts, parts and bounding boxes. Other tests cover
 * which setting changes cause a rebuild, value clamping, linked and independent clones, rebuilds
 * caused by a shape definition's change, and save/restore through a serialized bag. Every peg
 * comes from the Peg helper, which adds the definitions before calling Initialize, so the first
 * build already contains them. The tests share the "Engine" collection, so xUnit runs them one at
 * a time with the other classes in it.
 */
using System;
using System.Linq;
using EngineCoreData;
using Interfaces;
using Microsoft.Xna.Framework;
using Xunit;

namespace Drawables.Tests
{
    [Collection("Engine")]
    public class PegTests
    {
        /// <summary>
        /// Adds one ShapeDefinition per shape, all at Offset 0.5, before Initialize. With no
        /// arguments it gives a bare peg whose mesh is only the lathed profile.
        /// </summary>
        private static Peg Peg(params ShapeDefinition.ShapeType[] parts)
        {
            var peg = new Peg();
            foreach (var shape in parts)
                peg.ShapeDefinitions.Add(new ShapeDefinition { Shape = shape, Offset = 0.5f });
            peg.Initialize();
            return peg;
        }

        private static int VertexCount(Peg peg)
        {
            // Only part 0's buffer is read, because the tests below find every piece's vertices in
            // it: a peg with a nut gives 128 + 168 = 296.
            return Build.Parts(peg)[0].VertexBuffer.VertexCount;
        }

        // The peg profile: 4 points lathed into 32 segments.
        private const int PegVertices = 4 * 32;

        [Fact]
        public void PegRestsOnItsBaseWithOnePartPerPiece()
        {
            // Mixes lathed kinds (nut, spacer) with an imported kind (NutThin), so one build
            // covers both paths.
            var peg = Peg(ShapeDefinition.ShapeType.Nut, ShapeDefinition.ShapeType.Spacer, ShapeDefinition.ShapeType.NutThin);

            // Nut: 7 points x 24 rings, spacer 5 x 24, the imported placeholder 4.
            Assert.Equal(PegVertices + 168 + 120 + 4, VertexCount(peg));
            // Each piece is its own part next to the peg's: 1 + 3 = 4, matching the four per-part
            // boxes checked next.
            Assert.Equal(4, Build.Parts(peg).Count);
            Assert.Equal(4, peg.ModelData.MeshPartsBoundingBoxes[0].Count);
            var box = peg.ModelData.MeshBoundingBox;
            // The mesh is shifted so its lowest point sits at Y 0 and it is centred on X; the
            // shift is kept in Translation instead.
            Assert.Equal(0, box.Min.Y, 5);
            Assert.Equal(0, (box.Min.X + box.Max.X) / 2, 5);
            // The lowest point, the peg profile's first at 0.022 x Height, went into Translation.
            Assert.Equal(0.022f * peg.Height, peg.Translation.Y, 5);
            // This peg was built without UseBvhCollision set and has no collision body.
            Assert.Empty(peg.BulletCollide);
        }

        // Vertices each kind adds and the X size of its piece: nut and spacer are lathed, the
        // imported kinds are the 2 x 2 placeholder scaled by Width (x -0.3 for the nurbs), the
        // screws and star posts add nothing.
        [Theory]
        [InlineData(ShapeDefinition.ShapeType.Nut, 168, 0.017f)]
        [InlineData(ShapeDefinition.ShapeType.Spacer, 120, 0.017f)]
        [InlineData(ShapeDefinition.ShapeType.NurbRectThin, 4, 0.6f)]
        [InlineData(ShapeDefinition.ShapeType.Nurb30Blind, 4, 0.6f)]
        [InlineData(ShapeDefinition.ShapeType.NurbRect, 4, 0.6f)]
        [InlineData(ShapeDefinition.ShapeType.NurbRectBlind, 4, 0.6f)]
        [InlineData(ShapeDefinition.ShapeType.NurbTile, 4, 0.6f)]
        [InlineData(ShapeDefinition.ShapeType.NurbBevel, 4, 0.6f)]
        [InlineData(ShapeDefinition.ShapeType.NutThick, 4, 0.6f)]
        [InlineData(ShapeDefinition.ShapeType.NutThin, 4, 2f)]
        [InlineData(ShapeDefinition.ShapeType.NutTile, 4, 2f)]
        [InlineData(ShapeDefinition.ShapeType.NutBeveled, 4, 2f)]
        [InlineData(ShapeDefinition.ShapeType.NutToothedR1, 4, 2f)]
        [InlineData(ShapeDefinition.ShapeType.NutToothedR2, 4, 2f)]
        [InlineData(ShapeDefinition.ShapeType.ScrewT3, 0, 0f)]
        [InlineData(ShapeDefinition.ShapeType.StarPost4, 0, 0f)]
        public void EachShapeDefinitionAddsItsPiece(ShapeDefinition.ShapeType shape, int vertices, float size)
        {
            var peg = Peg(shape);

            Assert.Equal(PegVertices + vertices, VertexCount(peg));
            // Screws and star posts add no part, so only the peg's own part remains and the piece
            // checks are skipped.
            Assert.Equal(vertices == 0 ? 1 : 2, Build.Parts(peg).Count);
            if (vertices == 0)
                return;
            // The box after the peg's own is the single piece's box.
            var piece = peg.ModelData.MeshPartsBoundingBoxes[0][1];
            Assert.Equal(size, piece.Max.X - piece.Min.X, 3);
            // Placed at Offset x Height, above the peg's base at 0.022 x Height.
            float centre = (vertices == 4 ? piece.Min.Y : (piece.Min.Y + piece.Max.Y) / 2);
            Assert.Equal((0.5f - 0.022f) * peg.Height, centre, 4);
        }

        /// <summary>
        /// Pairs a Peg property name with a value to assign; the rebuild test runs once per entry.
        /// </summary>
        public static TheoryData<string, object> Settings => new TheoryData<string, object>
        {
            { nameof(Drawables.Peg.Segments), 16 },
            { nameof(Drawables.Peg.Radius), 0.5f },
            { nameof(Drawables.Peg.Height), 0.3f },
            { nameof(Drawables.Peg.TopBevel), true },
            { nameof(Drawables.Peg.TopBevelOffset), 0.9f },
            { nameof(Drawables.Peg.TopBevelInset), 0.9f },
            { nameof(Drawables.Peg.HasWedge), true },
            { nameof(Drawables.Peg.WedgeRadius), 0.5f },
            { nameof(Drawables.Peg.WedgeHeightScale), 0.5f },
            { nameof(Drawables.Peg.WedgeOffset), 0.9f },
        };

        [Theory]
        [MemberData(nameof(Settings))]
        public void SettingRebuildsOnlyWhenItChanges(string name, object value)
        {
            var peg = Peg();
            // Turned on first, so the rebuilds under test also run with BVH collision enabled.
            peg.UseBvhCollision = true;

            Build.AssertRebuildsOnlyOnChange(peg, name, value);
        }

        [Fact]
        public void RebuildWaitsForTheLocksAndFreesThemWhenItFails()
        {
            var peg = Peg();

            // A Radius change is a rebuild, and the helper checks that it waits on the page flip.
            Build.AssertWaitsForPageFlip(() => peg.Radius = 0.5f);

            // A point without a curve key: the rebuild throws.
            peg.Vertices.Add(Vector3.Zero);
            Build.AssertFailedRebuildFreesTheLocks(() => peg.Radius = 0.6f);
            // The peg is disposed after the failed rebuild so it does not outlive the test.
            peg.Dispose();
        }

        [Fact]
        public void SegmentsAndRadiusAreClamped()
        {
            var peg = Peg();

            // Both values are below their minimums and are raised on assignment.
            peg.Segments = 1;
            peg.Radius = 0;

            Assert.Equal(2, peg.Segments);
            // 4 profile points x 2 segments = 8 vertices, which shows the rebuild used the clamped
            // value.
            Assert.Equal(4 * 2, VertexCount(peg));
            Assert.Equal(0.005f, peg.Radius);
        }

        [Fact]
        public void LinkedCopiesFollowAnEditAnywhereInTheChain()
        {
            var source = Peg(ShapeDefinition.ShapeType.Nut);
            // Clone() with no argument links like Clone(true): both copies follow an edit.
            // Clone(false) keeps its own 32 segments.
            var linked = (Peg)source.Clone();
            var linkedOfLinked = (Peg)linked.Clone(true);
            var independent = (Peg)source.Clone(false);
            var buffer = Build.Parts(source)[0].VertexBuffer;

            // The edit is made at the far end of the chain, yet it reaches the source and the
            // middle copy.
            linkedOfLinked.Segments = 8;

            Assert.Equal(8, source.Segments);
            Assert.Equal(8, linked.Segments);
            // The rebuild replaced the source's vertex buffer instead of refilling it.
            Assert.NotSame(buffer, Build.Parts(source)[0].VertexBuffer);
            Assert.Equal(4 * 8 + 168, VertexCount(source));
            Assert.Equal(32, independent.Segments);
            // Linked copies share one ShapeDefinitions list, while the independent copy gets new
            // definitions with the same Shape.
            Assert.Same(source.ShapeDefinitions, linked.ShapeDefinitions);
            Assert.NotSame(source.ShapeDefinitions[0], independent.ShapeDefinitions[0]);
            Assert.Equal(ShapeDefinition.ShapeType.Nut, independent.ShapeDefinitions[0].Shape);

            // The copies' rebuilds leave the edited peg's BVH setting as it was set.
            source.UseBvhCollision = true;
            Assert.True(source.UseBvhCollision);

            // A disposed copy is left alone; its own copy still follows the source.
            var data = linked.ModelData;
            linked.Dispose();
            source.Segments = 12;
            Assert.Same(data, linked.ModelData);
            Assert.Equal(12, linkedOfLinked.Segments);
            Assert.Equal(4 * 12 + 168, VertexCount(linkedOfLinked));
        }

        [Fact]
        public void ChangedShapeDefinitionRebuildsThePegs()
        {
            var peg = Peg(ShapeDefinition.ShapeType.Nut);
            var definition = peg.ShapeDefinitions[0];
            object changed = null;
            // PropertyChanged is a static event, so the handler is removed in finally to keep it
            // from firing in later tests if the assignment throws.
            ShapeDefinition.PopertyChangedDelegate handler = (sender, args) => changed = sender;
            ShapeDefinition.PropertyChanged += handler;
            try
            {
                definition.Shape = ShapeDefinition.ShapeType.Spacer;
            }
            finally
            {
                ShapeDefinition.PropertyChanged -= handler;
            }

            Assert.Same(definition, changed);
            // Nut replaced by spacer: 128 + 120 vertices.
            Assert.Equal(PegVertices + 120, VertexCount(peg));

            // A disposed peg is no longer rebuilt by any definition's change.
            var data = peg.ModelData;
            peg.Dispose();
            // A change to another peg's definition must not reach the disposed peg, so its
            // ModelData stays the same object.
            Peg(ShapeDefinition.ShapeType.Nut).ShapeDefinitions[0].Offset = 0.2f;
            Assert.Same(data, peg.ModelData);
        }

        private static Peg Restore(SerializableDictionary<object, object> bag, SceneRoots roots)
        {
            // CreateObject on a fresh Peg builds a new peg from the bag and attaches it under
            // roots.
            return (Peg)new Peg().CreateObject(bag, GameCore.ResourceManager, roots);
        }

        [Fact]
        public void SavedPegRestoresWithAUniqueId()
        {
            var peg = Peg(ShapeDefinition.ShapeType.Spacer);
            peg.Name = "post";
            peg.Radius = 0.5f;
            peg.HasWedge = true;
            var roots = new SceneRoots { WorldRoot = new SceneNode() };

            // SerializeOjects must report success and fill the bag that both restores read.
            Assert.True(peg.SerializeOjects(out var bag, out _));
            var first = Restore(bag, roots);
            var second = Restore(bag, roots);

            // Each restore adds its peg to WorldRoot in the order restored.
            Assert.Equal(new[] { first, second }, roots.WorldRoot.Children);
            Assert.Equal("post", first.Name);
            Assert.Equal(0.5f, first.Radius);
            Assert.True(first.HasWedge);
            Assert.Equal(ShapeDefinition.ShapeType.Spacer, first.ShapeDefinitions.Single().Shape);
            Assert.Equal(VertexCount(peg), VertexCount(first));
            Assert.Equal(peg.ModelData.MeshBoundingBox, first.ModelData.MeshBoundingBox);
            // Two restores of the same bag still get different IDs.
            Assert.NotEqual(first.ID, second.ID);

            // With these entries gone, the restore falls back to Radius 0.12 and Height 0.15.
            bag.Remove("Radius");
            bag.Remove("Height");
            var defaults = Restore(bag, roots);
            Assert.Equal(0.12f, defaults.Radius);
            Assert.Equal(0.15f, defaults.Height);
        }

        [Fact]
        public void SpawnedPegIsNotSaved()
        {
            // Shares the spawned-objects check with the other drawables' tests.
            Build.AssertSpawnedIsNotSaved(Peg());
        }
    }
}
