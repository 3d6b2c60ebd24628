using System.IO.Compression;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Unity;

namespace ModuleShared
{
    /// <summary>
    /// Features in ObjectStore take priority over the container.
    /// </summary>
    public class EmbeddedFeatureManager : IFeatureManager
    {
        /// <summary>
        /// Backing container used to resolve features that are not held in this
        /// manager's own store. <see cref="RequestFeature{T}"/> first checks its own
        /// stash; on miss it queries the host container.
        /// </summary>
        private readonly IUnityContainer sourceContainer;
        private readonly System.Collections.Generic.Dictionary<Type, object> ObjectStore;

        public EmbeddedFeatureManager(IUnityContainer sourceContainer = null) {
            this.sourceContainer = sourceContainer;
            ObjectStore          = new Dictionary<Type, object>();
        }

        public bool GetFeatureIsAvailable<T>() where T : class {
            if (ObjectStore.ContainsKey(typeof(T))) return true;
            return sourceContainer?.IsRegistered<T>() == true;
        }

        /// <summary>
        /// Embedded mode never loads plugins at runtime, so this
        /// is a no-op that returns false.
        /// </summary>
        public Task<bool> PostLoadPluginAsync(IApplicationWrapper app, string PluginName, bool LoadWebContent = true) =>
            Task.FromResult(false);

        public void RegisterFeature<T>(T Obj) where T : class {
            // TryAdd keeps the first object registered for a type and ignores later ones without
            // error. The key is T as declared at the call, so an object registered as an interface
            // is not found by its concrete type.
            ObjectStore.TryAdd(typeof(T), Obj);
        }

        public T RequestFeature<T>() where T : class {
            if (!ObjectStore.ContainsKey(typeof(T))) {
                // Fall back to the host container for features that were not
                // registered with this manager. Managers constructed without a
                // container only see their own ObjectStore.
                if (sourceContainer?.IsRegistered<T>() != true) return default;
                // Not cached in ObjectStore, so instance lifetime depends on the container
                // registration.
                return sourceContainer.Resolve<T>();
            }

            return (T)ObjectStore[typeof(T)];
        }
    }
}
