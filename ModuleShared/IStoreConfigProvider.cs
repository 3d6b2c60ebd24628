/*
 * Contract for store settings: the supported stores, per-store key-value settings, a download
 * location per store id and an active mod loader name.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
namespace ModuleShared;

public interface IStoreConfigProvider {

    SupportedStores StoresSupported { get; }

    Dictionary<string, string> StoreSpecificSettings { get; }

    /// <summary>
    /// Returns defaultValue when the settings dictionary is null, empty or lacks the key; otherwise
    /// it returns the stored value, even if that value is null.
    /// </summary>
    public string GetStoreSetting(string key, string defaultValue = "") {
        if(StoreSpecificSettings != null && StoreSpecificSettings.Count > 0 && StoreSpecificSettings.TryGetValue(key, out string value)) {
            return value;
        }
        return defaultValue;
    }

    string ActiveModLoaderName { get; }

    string GetStoreDownloadLocation(string storeId);
}
