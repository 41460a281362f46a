// Stand-in for the game's ObjectDB, Recipe and Piece.Requirement: the item prefabs and the recipes
// of the game. The game's own item data is not to be had here, so the host program defines the
// items and recipes it needs with AddItem and AddRecipe.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);

    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i != null && Utils.StableHash(i.name) == hash);

    /// <summary>
    /// Stand-in only: defines an item prefab <paramref name="prefabName"/> whose shared name is
    /// <paramref name="itemName"/> (such as "$item_sword_bronze"). Its data can be set further on
    /// the prefab's ItemDrop.
    /// </summary>
    public GameObject AddItem(string prefabName, string itemName, ItemDrop.ItemData.ItemType type, int maxStackSize = 1)
    {
        var prefab = new GameObject(prefabName);
        prefab.transform.SetParent(transform, false);
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = itemName, m_itemType = type, m_maxStackSize = maxStackSize };
        drop.m_itemData.m_dropPrefab = prefab;
        m_items.Add(prefab);
        return prefab;
    }

    /// <summary>Stand-in only: a recipe making the item prefab <paramref name="itemPrefab"/> from the given item prefabs.</summary>
    public Recipe AddRecipe(string itemPrefab, params string[] resourcePrefabs)
    {
        var recipe = new Recipe
        {
            m_item = GetItemPrefab(itemPrefab)?.GetComponent<ItemDrop>(),
            m_resources = resourcePrefabs.Select(r => new Piece.Requirement { m_resItem = GetItemPrefab(r)?.GetComponent<ItemDrop>(), m_amount = 1 }).ToArray(),
        };
        m_recipes.Add(recipe);
        return recipe;
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}
