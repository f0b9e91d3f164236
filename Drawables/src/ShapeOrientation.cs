/*
 * Two distinct orientations exist; ZX aliases XZ and Object aliases XY.
 */
namespace Drawables
{
    public enum ShapeOrientation
    {
        XY,
        XZ,
        ZX = XZ,
        Object = XY,
    }
}
