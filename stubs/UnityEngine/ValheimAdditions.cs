// Stand-in for Unity's Transform.IsChildOf, added beside the coordinator's Transform (which is not
// partial) as an extension method that callers use with the same syntax.
namespace UnityEngine
{
    public static class TransformHierarchyExtensions
    {
        /// <summary>True when the transform is the parent itself or lies anywhere below it.</summary>
        public static bool IsChildOf(this Transform transform, Transform parent)
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                if (current == parent)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
