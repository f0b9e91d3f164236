using Microsoft.Xna.Framework;
using Xunit;

namespace Drawables.Tests
{
    [Collection("Engine")]
    public class ShaftTests
    {
        [Fact]
        public void GuideFromFourPointsHasBuffersAndCullingBox()
        {
            var shaft = Build.Shaft(Shaft.ShapeType.Guide, Build.FourPoints);

            var part = Build.Parts(shaft)[0];
            Assert.True(part.VertexBuffer.VertexCount > 0);
            Assert.True(part.IndexBuffer.IndexCount > 0);
            var box = shaft.ModelData.MeshBoundingBox;
            Assert.True(box.Max.X > box.Min.X && box.Max.Y > box.Min.Y);
        }
    }
}
