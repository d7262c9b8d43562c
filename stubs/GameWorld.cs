// Stand-in for the game's prefabs, its local player, casting and frames.
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

public static class GameWorld
{
    public const float FrameSeconds = 0.1f;

    public static readonly GameObject Skeleton = SkeletonPrefab();
    public static readonly GameObject DeadRaiser = Staff("StaffSkeleton", false, Skeleton);
    public static readonly GameObject SpiritCaller = Staff("StaffSpiritCaller", true, Summon<Character>("Bjorn_spiritcaller"), Summon<Character>("Moose_spiritcaller"), Summon<Character>("Wolf_spiritcaller"), Summon<Character>("Boar_spiritcaller"));

    // Prefabs are inactive, so they stay out of the world.
    private static GameObject Prefab(string name)
    {
        GameObject prefab = new GameObject(name);
        prefab.SetActive(false);
        return prefab;
    }

    private static GameObject Item(string name, ItemType type, SkillType skill = SkillType.None)
    {
        GameObject prefab = Prefab(name);
        ItemDrop.ItemData item = prefab.AddComponent<ItemDrop>().m_itemData;
        item.m_dropPrefab = prefab;
        item.m_shared.m_itemType = type;
        item.m_shared.m_skillType = skill;
        return prefab;
    }

    private static GameObject Staff(string name, bool maxInstancesFromWeaponLevel, params GameObject[] spawns)
    {
        GameObject staff = Item(name, ItemType.TwoHandedWeapon);
        GameObject projectile = Prefab(name + "_projectile");
        SpawnAbility ability = projectile.AddComponent<SpawnAbility>();
        ability.m_spawnPrefab = spawns;
        ability.m_setMaxInstancesFromWeaponLevel = maxInstancesFromWeaponLevel;
        ability.m_initialSpawnDelay = 1f;
        ability.m_preSpawnDelay = 0.5f;
        staff.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile = projectile;
        return staff;
    }

    private static GameObject Summon<T>(string name) where T : Character, new()
    {
        GameObject prefab = Prefab(name);
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<T>();
        prefab.AddComponent<MonsterAI>().m_unsummonDistance = 50f;
        return prefab;
    }

    private static GameObject SkeletonPrefab()
    {
        GameObject prefab = Summon<Humanoid>("Skeleton_Friendly");
        GameObject armor = Item("ArmorLeatherChest", ItemType.Chest);
        Humanoid skeleton = prefab.GetComponent<Humanoid>();
        skeleton.m_randomWeapon = new[] { Item("SwordBronze", ItemType.OneHandedWeapon, SkillType.Swords), Item("Club", ItemType.OneHandedWeapon, SkillType.Clubs), Item("Bow", ItemType.Bow, SkillType.Bows) };
        skeleton.m_randomSets = new[] { new Humanoid.ItemSet { m_items = new[] { Item("ShieldWood", ItemType.Shield), armor } }, new Humanoid.ItemSet { m_items = new[] { armor } } };
        skeleton.m_randomItems = new[] { new Humanoid.RandomItem { m_prefab = Item("HelmetLeather", ItemType.Helmet), m_chance = 0.5f } };
        return prefab;
    }

    public static Player SpawnPlayer(long playerId)
    {
        GameObject gameObject = new GameObject("Player");
        gameObject.AddComponent<ZNetView>();
        Player player = gameObject.AddComponent<Player>();
        player.m_playerID = playerId;
        Player.m_localPlayer = player;
        return player;
    }

    public static bool Cast(Player player, GameObject staff, int quality)
    {
        player.m_rightItem = new ItemDrop.ItemData { m_dropPrefab = staff, m_quality = quality, m_shared = staff.GetComponent<ItemDrop>().m_itemData.m_shared };
        bool attacked = player.StartAttack(null, false);
        Run(2f);
        return attacked;
    }

    public static void Run(float seconds)
    {
        for (int frame = 0; frame < Mathf.Max(1, (int)(seconds / FrameSeconds + 0.5f)); ++frame)
            Frame.Step(FrameSeconds);
    }
}
