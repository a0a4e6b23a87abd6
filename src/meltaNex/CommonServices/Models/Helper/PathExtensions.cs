using System.IO;

namespace IXVIVAN.meltaNex.CommonServices.Models.Helper
{
    internal static class PathExtensions
    {
        /// <summary>
        /// True if the path holds a character that Path.GetInvalidPathChars() names.
        /// </summary>
        internal static bool HasPathInvalidChars(this string path)
        {
            return path.IndexOfAny(Path.GetInvalidPathChars()) >= 0;
        }
    }
}
