// Stand-in for the game's own content (its prefabs, items and pieces; there is no art here). The
// content is the bundle text file content/vanilla next to this assembly (format: see
// UnityEngine/AssetBundle.cs): the local player prefab, the items and crafting stations that the
// plug-in names, and a few effect prefabs whose placeholder materials carry the game's material names.
// FillWorld hands it to the world as the game does: networked prefabs to ZNetScene, items to ObjectDB,
// the player prefab to Game.
using System.IO;
using System.Linq;
using UnityEngine;

public static class GameContent
{
    public const string BundleName = "vanilla";

    /// <summary>Where the content file is: content/vanilla beside the Game assembly.</summary>
    public static string FilePath =>
        Path.Combine(Path.GetDirectoryName(typeof(GameContent).Assembly.Location) ?? ".", "content", BundleName);

    /// <summary>Reads the game's content once; later calls return the bundle already loaded.</summary>
    public static AssetBundle Load()
    {
        AssetBundle loaded = AssetBundle.GetAllLoadedAssetBundles().FirstOrDefault(b => b.name == BundleName);
        if (loaded != null) return loaded;
        if (!File.Exists(FilePath)) throw new FileNotFoundException("The game's content file is missing (Game.csproj copies content/vanilla to the output).", FilePath);
        return AssetBundle.LoadFromFile(FilePath);
    }

    /// <summary>
    /// Puts the content into the world: every prefab with a ZNetView into scene.m_prefabs (the others,
    /// effects, into scene.m_nonNetViewPrefabs), every prefab with an ItemDrop into db.m_items, and the
    /// "Player" prefab into game.m_playerPrefab. Call it before ZNetScene.Awake and ObjectDB.Awake (as
    /// the game's scene holds its prefabs before it wakes); called later, it refreshes their lookups too.
    /// Any of the three may be null.
    /// </summary>
    public static void FillWorld(ZNetScene scene, ObjectDB db, Game game)
    {
        AssetBundle bundle = Load();
        foreach (GameObject prefab in bundle.LoadAllAssets<GameObject>())
        {
            if (scene != null)
            {
                var list = prefab.GetComponent<ZNetView>() != null ? scene.m_prefabs : scene.m_nonNetViewPrefabs;
                if (!list.Contains(prefab)) list.Add(prefab);
                if (ZNetScene.instance == scene) scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
            if (db != null && prefab.GetComponent<ItemDrop>() != null && !db.m_items.Contains(prefab)) db.m_items.Add(prefab);
        }
        if (db != null && ObjectDB.instance == db) db.UpdateRegisters();
        if (game != null) game.m_playerPrefab = bundle.LoadAsset<GameObject>("Player");
    }
}
