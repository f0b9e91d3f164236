using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


namespace PinballShared
{
    /// <summary>
    /// Field order must match the offsets in VertexElements: Position 0, Normal 12, the two texture
    /// coordinates 24 and 32, Tangent 40, BiNormal 52, Color 64, 68 bytes in all.
    /// </summary>
    public struct ShaftVertexFormat : IVertexType
    {
        public Vector3 Position;
        public Vector3 Normal;             // Normals are only really used for lighting
        public Vector2 TextureCoordinate0; // The "uv" coordinate of the vertex
        public Vector2 TextureCoordinate1; // The "uv" coordinate of the vertex
        public Vector3 Tangent;
        public Vector3 BiNormal;
        public Color Color0;

        // Constructor for our custom vertex format.
        public ShaftVertexFormat(Vector3 position, Vector3 normal, Vector2 texturecoordinate0)
        {
            Normal = normal;
            Position = position;
            TextureCoordinate0 = texturecoordinate0;
            // The second texture coordinate set starts as a copy of the first.
            TextureCoordinate1 = texturecoordinate0;
            // Tangent and binormal start as zero vectors.
            Tangent = new Vector3();
            BiNormal = new Vector3();
            Color0 = Color.White;
            // Alpha 0x80 is 128 of 255, so the white is about half opaque.
            Color0.A = 0x80;
        }

        // Defines the size in bytes of our vertex structure.
        public static int SizeInBytes { get { return sizeof(float) * 2 * 3 + sizeof(float) * 2 * 2 + sizeof(float) * 3 * 2 + sizeof(float); } }

        // The VertexElements struct describes this vertex: the Position field holds our position, the Normal field holds our normal
        // and the TextureCoordinate field holds our texture coordinates. 

        public static readonly VertexElement[] VertexElements =
        { 
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
		    new VertexElement(sizeof(float)*3, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
            new VertexElement(sizeof(float)*3+sizeof(float)*3, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
            new VertexElement(sizeof(float)*8, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate,1 ),
            new VertexElement(sizeof(float)*8+sizeof(float)*2, VertexElementFormat.Vector3, VertexElementUsage.Tangent, 0),
            new VertexElement(sizeof(float)*8+sizeof(float)*5, VertexElementFormat.Vector3, VertexElementUsage.Binormal, 0),
            new VertexElement(sizeof(float)*8+sizeof(float)*8, VertexElementFormat.Color, VertexElementUsage.Color, 0),

        };

        public static VertexDeclaration VertexDeclaration
        {
            get
            {
                // A new declaration is built on every access.
                return new VertexDeclaration(VertexElements);
            }
        }

        /// <summary>
        /// MonoGame reads the layout through IVertexType when this struct is passed as vertex data.
        /// </summary>
        VertexDeclaration IVertexType.VertexDeclaration
        {
            get { return ShaftVertexFormat.VertexDeclaration; }
        }

    }
}
