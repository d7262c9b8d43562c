// Stand-in for the game's classes that the plugin patches and reads. Not the game itself.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public static class StringExtensionMethods
{
    // The same on every run, unlike string.GetHashCode.
    public static int GetStableHashCode(this string text)
    {
        return text.Aggregate(17, (hash, character) => unchecked(hash * 31 + character));
    }
}

public sealed class ZDO(int prefab)
{
    private static long lastUid;
    private readonly Dictionary<string, long> longs = new Dictionary<string, long>();

    public readonly long m_uid = ++lastUid;

    public int GetPrefab()
    {
        return prefab;
    }

    public long GetLong(string name)
    {
        return longs.GetValueOrDefault(name);
    }

    public void Set(string name, long value)
    {
        longs[name] = value;
    }
}

public sealed class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO(gameObject.name.GetStableHashCode());
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    // One process holds the whole world, so it owns every object that is loaded.
    public bool IsOwner()
    {
        return IsValid();
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }
}

public static class Skills
{
    public enum SkillType
    {
        None,
        Swords,
        Clubs,
        Bows
    }
}

public sealed class Attack
{
    public GameObject m_attackProjectile;
}

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public sealed class ItemData
    {
        public GameObject m_dropPrefab;
        public int m_quality;
        public SharedData m_shared = new SharedData();

        public enum ItemType
        {
            OneHandedWeapon,
            TwoHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest
        }

        public sealed class SharedData
        {
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public Attack m_attack = new Attack();
        }
    }
}

public class StatusEffect
{
    public string m_name;

    public virtual string GetIconText()
    {
        return "";
    }
}

public static class MessageHud
{
    public enum MessageType
    {
        Center
    }
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public float m_health = 100f;
    protected ZNetView m_nview;

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    private void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public float GetHealth()
    {
        return m_health;
    }

    public bool IsDead()
    {
        return m_health <= 0f;
    }
}

public class Humanoid : Character
{
    public sealed class ItemSet
    {
        public GameObject[] m_items = Array.Empty<GameObject>();
    }

    public sealed class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance;
    }

    public GameObject[] m_defaultItems = Array.Empty<GameObject>();
    public GameObject[] m_randomWeapon = Array.Empty<GameObject>();
    public GameObject[] m_randomArmor = Array.Empty<GameObject>();
    public GameObject[] m_randomShield = Array.Empty<GameObject>();
    public ItemSet[] m_randomSets = Array.Empty<ItemSet>();
    public RandomItem[] m_randomItems = Array.Empty<RandomItem>();
    public ItemDrop.ItemData m_rightItem;
    public List<ItemDrop.ItemData> m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new List<ItemDrop.ItemData>();
        GiveDefaultItems();
    }

    // The equipment roll, seeded by the object's id: the defaults, one shield, weapon, armour and set,
    // then each chance item, the first of each item type only.
    public void GiveDefaultItems()
    {
        Random.InitState((int)m_nview.GetZDO().m_uid);
        foreach (GameObject item in m_defaultItems)
            Give(item);

        GiveRandom(m_randomShield);
        GiveRandom(m_randomWeapon);
        GiveRandom(m_randomArmor);
        if (m_randomSets.Length > 0)
        {
            foreach (GameObject item in m_randomSets[Random.Range(0, m_randomSets.Length)].m_items)
                Give(item);
        }

        HashSet<ItemDrop.ItemData.ItemType> types = new HashSet<ItemDrop.ItemData.ItemType>();
        foreach (RandomItem item in m_randomItems)
        {
            if (item.m_prefab != null && Random.value > item.m_chance && types.Add(item.m_prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType))
                Give(item.m_prefab);
        }
    }

    private void GiveRandom(GameObject[] items)
    {
        if (items.Length > 0)
            Give(items[Random.Range(0, items.Length)]);
    }

    private void Give(GameObject item)
    {
        if (item != null)
            m_inventory.Add(item.GetComponent<ItemDrop>().m_itemData);
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        return m_rightItem;
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack.m_attackProjectile == null)
            return false;

        GameObject projectile = Object.Instantiate(weapon.m_shared.m_attack.m_attackProjectile, transform.position);
        projectile.GetComponent<SpawnAbility>().Setup(this, weapon);
        return true;
    }
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;

    public long m_playerID;
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public void Message(MessageHud.MessageType type, string text)
    {
        Console.WriteLine(type + ": " + text);
    }
}

public static class SpawnSystem
{
    // Asked without a range, which counts every loaded instance.
    public static int GetNrOfInstances(GameObject prefab, Vector3 center)
    {
        return Character.GetAllCharacters().FindAll(character => character.gameObject.name == prefab.name).Count;
    }
}

public sealed class SpawnAbility : MonoBehaviour
{
    private const string SummonerKey = "summoner";

    public GameObject[] m_spawnPrefab = Array.Empty<GameObject>();
    public bool m_setMaxInstancesFromWeaponLevel;
    public int m_maxSpawned;
    public float m_initialSpawnDelay;
    public float m_preSpawnDelay;

    private Character m_owner;
    private float m_spawnTime = -1f;

    public void Setup(Character owner, ItemDrop.ItemData item)
    {
        m_owner = owner;
        m_spawnTime = Time.time + m_initialSpawnDelay + m_preSpawnDelay;
    }

    private void Update()
    {
        if (m_spawnTime >= 0f && Time.time >= m_spawnTime)
        {
            Spawn();
            Destroy(gameObject);
        }
    }

    public void Spawn()
    {
        GameObject summon = Instantiate(m_spawnPrefab[Random.Range(0, m_spawnPrefab.Length)], transform.position);
        if (m_owner is Player player)
            summon.GetComponent<ZNetView>().GetZDO().Set(SummonerKey, player.GetPlayerID());

        summon.GetComponent<MonsterAI>().m_follow = m_owner.gameObject;
    }
}

public class BaseAI : MonoBehaviour
{
    public float m_speed = 6f;

    public void Follow(GameObject go, float dt)
    {
        float distance = Vector3.Distance(go.transform.position, transform.position);
        float stopDistance = 3f;
        if (distance > stopDistance)
            transform.position = Vector3.MoveTowards(transform.position, go.transform.position, Math.Min(m_speed * dt, distance - stopDistance));
    }
}

// A summon unsummons a second after its target gets beyond the unsummon distance.
public sealed class MonsterAI : BaseAI
{
    public float m_unsummonDistance;
    public GameObject m_follow;

    private float m_unsummonTime = -1f;

    public bool IsUnsummoning()
    {
        return m_unsummonTime >= 0f;
    }

    private void Update()
    {
        if (IsUnsummoning())
        {
            if (Time.time >= m_unsummonTime)
                Destroy(gameObject);
        }
        else if (m_follow != null && Vector3.Distance(m_follow.transform.position, transform.position) > m_unsummonDistance)
            m_unsummonTime = Time.time + 1f;
        else if (m_follow != null)
            Follow(m_follow, Time.deltaTime);
    }
}
