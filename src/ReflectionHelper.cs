using System;
using System.Reflection;

namespace SoulOut
{
    /// <summary>
    /// Runtime type resolution and reflection helpers kept in one place.
    /// </summary>
    internal static class ReflectionHelper
    {
        // Searches every loaded assembly for a type whose simple Name matches.
        // Assemblies whose types cannot be loaded are skipped.
        public static Type FindTypeByName(string name)
        {
            // A null or empty name returns null without scanning any assembly.
            if (string.IsNullOrEmpty(name)) return null;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                // A throwing GetTypes skips the whole assembly, including any of its types that
                // did load.
                try { types = asm.GetTypes(); }
                catch { continue; }
                for (int i = 0; i < types.Length; i++)
                {
                    if (types[i] == null) continue;
                    // Only the simple Name is compared, so the first match in assembly order wins
                    // when two namespaces share a name.
                    if (types[i].Name == name) return types[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Searches the class hierarchy (up to 12 levels), not just the
        /// member's own declaring type.
        /// </summary>
        public static FieldInfo FindFieldRecursive(Type t, string name, BindingFlags flags)
        {
            Type cur = t;
            int guard = 0;
            // At most 12 types are checked: t and up to 11 ancestors.
            while (cur != null && guard++ < 12)
            {
                FieldInfo f = cur.GetField(name, flags);
                if (f != null) return f;
                cur = cur.BaseType;
            }
            return null;
        }
    }
}
