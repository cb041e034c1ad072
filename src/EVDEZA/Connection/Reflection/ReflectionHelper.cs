using System;
using Microsoft.Win32;
using System.Reflection;


namespace EVDEZA.Connection.Reflection
{
    public class ReflectionHelper
    {
        /// <summary>
        /// The first match in assembly load order wins. Returns null when no loaded assembly
        /// defines the type.
        /// </summary>
        public static Type Locate(string typeName)
        {
            // Go through all assemblies loaded in the current domain
            // and search for the one with the required type
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(typeName, false);
                if (type != null) return type;
            }
            return null;
        }
    }
}
