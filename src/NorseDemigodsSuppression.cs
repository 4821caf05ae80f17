using System;
using System.Reflection;

namespace Lorvirix.EpicLootRaritySets
{
    internal static class NorseDemigodsSuppression
    {
        /// <summary>
        /// Finds a loaded type by its full name (nested types with '+') in any loaded assembly.
        /// Null when the Norse Demigods mod is not loaded. Not cached, so a mod loaded later is
        /// still found.
        /// </summary>
        internal static Type FindNorseType(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return null;
            }

            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    Type type = assembly.GetType(fullName, false);
                    if (type != null)
                    {
                        return type;
                    }
                }
                catch
                {
                }
            }

            return null;
        }
    }
}
