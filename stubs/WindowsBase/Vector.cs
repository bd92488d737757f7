// Stand-in for System.Windows.Vector of Microsoft's WindowsBase: Mono's Vector.AngleBetween returns the unsigned angle,
// so the hinge angle could never pass 180 degrees. Here it is the signed angle that turns vector1 into vector2,
// counterclockwise positive, in degrees, as FlipAngleCompute expects (it adds 360 to a negative angle).
namespace System.Windows
{
    public struct Vector
    {
        readonly double _x;
        readonly double _y;

        public Vector(double x, double y)
        {
            _x = x;
            _y = y;
        }

        public static double AngleBetween(Vector vector1, Vector vector2)
        {
            double sin = vector1._x * vector2._y - vector1._y * vector2._x;
            double cos = vector1._x * vector2._x + vector1._y * vector2._y;
            return Math.Atan2(sin, cos) * (180 / Math.PI);
        }
    }
}
