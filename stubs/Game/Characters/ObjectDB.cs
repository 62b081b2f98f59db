// Stand-in for the game (not the real game): the catalogue of item prefabs, recipes and status
// effects (ObjectDB), filled by whoever builds the world.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    internal List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The item prefab with this name.
    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject go in m_items)
            if (go != null && go.name == name) return go;
        return null;
    }

    // The recipe that makes an item of this kind.
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe r in m_recipes)
            if (r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return r;
        return null;
    }
}
