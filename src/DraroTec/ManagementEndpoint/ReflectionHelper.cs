/*
 * Finds and creates classes by reflection over loaded assemblies. The parameterless overloads loop
 * over the assemblies loaded in the current AppDomain at the time of the call and concatenate the
 * per-assembly results, so an assembly loaded later is not seen. Per assembly, the candidate types
 * come from GetLoadableTypes. The Instantiate methods pass each found type to InstantiateType and
 * drop any that come back null. Each Instantiate call builds new objects; nothing is cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DraroTec.ManagementEndpoint
{
    public static class ReflectionHelper
    {
        public static List<Type> GetTypesThatImplement<T>()
        {
            var types = new List<Type>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                types.AddRange(GetTypesThatImplement<T>(assembly));
            }

            return types;
        }

        public static List<Type> GetTypesThatImplement<T>(Assembly assembly)
        {
            var types = new List<Type>();
            try
            {
                foreach (var type in GetLoadableTypes(assembly))
                {
                    // IsNotPublic is true only for top-level non-public types, so nested classes
                    // of any visibility still pass this check.
                    if (type.IsClass && !type.IsNotPublic)
                    {
                        var interfaces = type.GetInterfaces();
                        // GetInterfaces also returns interfaces inherited through base classes, so
                        // a subclass of an implementer matches too; abstract classes are kept here
                        // and only dropped in InstantiateType.
                        if (Array.IndexOf(interfaces, typeof(T)) >= 0)
                            types.Add(type);
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }

            // Also reached after a failure partway through the loop; the types collected before it
            // are returned and the rest are skipped.
            return types;
        }

        public static List<Type> GetTypesThatAreSubclassesOf<T>()
        {
            var types = new List<Type>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                types.AddRange(GetTypesThatAreSubclassesOf<T>(assembly));
            }

            return types;
        }

        public static List<Type> GetTypesThatAreSubclassesOf<T>(Assembly assembly)
        {
            var types = new List<Type>();
            try
            {
                foreach (var type in GetLoadableTypes(assembly))
                {
                    // IsSubclassOf is strict: T itself is excluded, and for an interface T it
                    // returns false, so interfaces go through GetTypesThatImplement.
                    if (type.IsClass && !type.IsNotPublic && type.IsSubclassOf(typeof(T)))
                        types.Add(type);
                }
            }
            catch (Exception)
            {
                // ignored
            }

            return types;
        }

        // The types of an assembly that load, when some of them fail to
        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Types holds null in the slots of types that failed to load; filtering them keeps
                // one bad dependency from hiding the whole assembly.
                return ex.Types.Where(type => type != null);
            }
        }

        public static List<T> InstantiateAllClassesThatImplement<T>()
        {
            var instances = new List<T>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                instances.AddRange(InstantiateAllClassesThatImplement<T>(assembly));
            }

            return instances;
        }

        public static List<T> InstantiateAllClassesThatImplement<T>(Assembly assembly)
        {
            var instances = new List<T>();
            foreach (var type in GetTypesThatImplement<T>(assembly))
            {
                var instance = InstantiateType<T>(type);
                if (instance != null)
                    instances.Add(instance);
            }

            return instances;
        }

        public static List<T> InstantiateAllClassesThatAreSubclassesOf<T>()
        {
            var instances = new List<T>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                instances.AddRange(InstantiateAllClassesThatAreSubclassesOf<T>(assembly));
            }

            return instances;
        }

        public static List<T> InstantiateAllClassesThatAreSubclassesOf<T>(Assembly assembly)
        {
            var instances = new List<T>();
            foreach (var type in GetTypesThatAreSubclassesOf<T>(assembly))
            {
                var instance = InstantiateType<T>(type);
                if (instance != null)
                    instances.Add(instance);
            }

            return instances;
        }

        public static T InstantiateType<T>(Type type)
        {
            try
            {
                // Abstract types cannot be created, so they are skipped before Activator throws.
                if (type.IsAbstract)
                    return default;

                // Needs a public parameterless constructor; a missing one, a throwing constructor
                // or a failed cast all land in the catch and yield default, which is null for
                // reference types.
                return (T)Activator.CreateInstance(type);
            }
            catch (Exception)
            {
                return default;
            }
        }

        public static Type FindTypeByName(List<Type> types, string name)
        {
            return FindTypeByName(types, name, false);
        }

        public static Type FindTypeByName(List<Type> types, string name, bool caseInsensitive)
        {
            // Compares the simple Name only, not the namespace, and returns the first match in
            // list order, or null when none matches; ToLower uses the current culture.
            return types.Find(type =>
            {
                var typeName = caseInsensitive ? type.Name.ToLower() : type.Name;
                var searchName = caseInsensitive ? name.ToLower() : name;
                return typeName == searchName;
            });
        }
    }
}
