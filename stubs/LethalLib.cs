// Stand-in for the LethalLib modding library (LethalLib.Modules): network prefabs kept out of the
// running scene, and a shop list of items and prices that the host reads.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        private static GameObject container;

        /// <summary>The prefab sits under an inactive object, so its scripts never wake or update.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            if (container == null) { container = new GameObject("NetworkPrefabs"); container.SetActive(false); }
            var prefab = new GameObject(name);
            prefab.transform.SetParent(container.transform, false);
            prefab.AddComponent<NetworkObject>();
            return prefab;
        }
    }

    public static class Items
    {
        public static readonly List<(Item Item, int Price)> ShopItems = new List<(Item, int)>();

        public static void RegisterShopItem(Item shopItem, int price) { ShopItems.Add((shopItem, price)); }
    }
}
