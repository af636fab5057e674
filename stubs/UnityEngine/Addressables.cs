// Stand-in for Unity's Addressables: the game's own assets by address, built from the game data
// table stubs/Data/addressables.json.
using System;
using System.IO;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        static AssetTable table;
        public static AssetTable Table => table ??= new AssetTable(Path.Combine(AppContext.BaseDirectory, "Data", "addressables.json"));

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            var asset = Table.Load((string)key);
            if (asset is GameObject g && typeof(Component).IsAssignableFrom(typeof(T))) asset = g.GetComponent(typeof(T));
            if (asset == null) Debug.LogError($"Addressables: no asset at {key}");
            return new AsyncOperationHandle<T>(asset as T);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        readonly T result;
        public AsyncOperationHandle(T result) { this.result = result; }
        public T Result => result;
        public T WaitForCompletion() => result;
        /// <summary>The load is already done, so a handler runs at once.</summary>
    }
}
