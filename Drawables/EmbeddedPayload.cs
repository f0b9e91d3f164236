using System;

// PolyMesh reads its constants and strings from a payload embedded in the original assembly.
// That payload is not part of this source and is not rebuilt: every lookup throws, so PolyMesh
// cannot be constructed.
namespace AssemblyLoading
{
    public static class EmbeddedPayloadOne
    {
        public static int GetInt(int offset)
        {
            throw Missing();
        }

        public static float GetFloat(int offset)
        {
            throw Missing();
        }

        internal static NotSupportedException Missing()
        {
            return new NotSupportedException("The embedded payload is not part of this source.");
        }
    }

    public static class EmbeddedPayloadTwo
    {
        public static string GetString(int offset)
        {
            throw EmbeddedPayloadOne.Missing();
        }
    }
}
