/*
 * Loads plug-in adapters from assemblies named Zenrerio.TiaAdapter.*.dll in one folder into the
 * default load context. It creates an instance of each concrete type that implements
 * ITiaCapabilityAdapter and returns them sorted by AdapterId. Assemblies that fail to load are
 * skipped, but a duplicate AdapterId across all assemblies aborts the whole load.
 */
using System.Reflection;
using System.Runtime.Loader;

namespace Zenrerio.TiaWorker;

public static class TiaCapabilityAdapterLoader
{
    public static IReadOnlyList<ITiaCapabilityAdapter> Load(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return Array.Empty<ITiaCapabilityAdapter>();
        }

        var adapters = new List<ITiaCapabilityAdapter>();
        foreach (var assemblyPath in Directory.EnumerateFiles(
            directory,
            "Zenrerio.TiaAdapter.*.dll",
            SearchOption.TopDirectoryOnly))
        {
            Assembly assembly;
            try
            {
                // LoadFromAssemblyPath requires an absolute path, which is why the full path is
                // resolved first.
                assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(assemblyPath));
            }
            catch (Exception exception) when (
                exception is BadImageFormatException or FileLoadException or FileNotFoundException)
            {
                continue;
            }

            // Abstract types and interfaces are excluded because they cannot be instantiated.
            var adapterTypes = SafeTypes(assembly).Where(type => !type.IsAbstract &&
                !type.IsInterface &&
                typeof(ITiaCapabilityAdapter).IsAssignableFrom(type));
            foreach (var type in adapterTypes)
            {
                // This needs a parameterless constructor. A missing constructor, or one that
                // throws, makes the whole Load call throw.
                if (Activator.CreateInstance(type) is ITiaCapabilityAdapter adapter)
                {
                    adapters.Add(adapter);
                }
            }
        }

        // IDs are compared ordinally, so IDs that differ only in case count as distinct.
        var duplicate = adapters
            .GroupBy(adapter => adapter.AdapterId, StringComparer.Ordinal)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        {
            throw new InvalidOperationException($"Duplicate TIA adapter ID {duplicate.Key}.");
        }

        return adapters.OrderBy(adapter => adapter.AdapterId, StringComparer.Ordinal).ToArray();
    }

    private static IEnumerable<Type> SafeTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            // Types that failed to load appear as nulls in the array, and OfType drops them so the
            // loadable types are still used.
            return exception.Types.OfType<Type>();
        }
    }
}
