/*
 * Holds double-precision approximations of the square roots of two and three.
 */
namespace Telsavik.MAS.Numerics
{
    public static class Const
    {
        public const double Sqrt2 = 1.414213562373095;
        public const double Sqrt3 = 1.732050807568877;
    }
}
