/*
 * Holds the program's version string as a compile-time constant.
 */
namespace ValnoVo
{
    public static class Consts
    {
        public const string Version = "1.0.0";
    }
}
