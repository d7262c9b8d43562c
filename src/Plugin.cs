/*
 * Holds the selection rules and the plugin entry point. SelectionPolicy replays a humanoid's
 * equipment roll from an EquipmentTable and searches for a seed whose result, tallied in
 * EquipmentResult, fits the skeleton mode. SpiritCaller picks a Spirit Caller species through
 * SpiritSelectionPolicy, counting live spirits plus pending reservations, and a StartAttack prefix
 * refuses the cast when nothing can be chosen. SpiritFollowDistance rewrites the stop distance in
 * BaseAI.Follow for the local player's spirits. Plugin binds the settings, verifies and applies
 * the patches, and switches the mod off when that fails.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SkeletonChoice;

/// <summary>
/// Kind decides what EquipmentResult counts; Slot is the item type number, which lets Evaluate
/// accept one chance item per type.
/// </summary>
internal sealed class EquipmentItem
{
    internal readonly EquipmentKind Kind;
    internal readonly int Slot;

    internal EquipmentItem(EquipmentKind kind, int slot = 0)
    {
        Kind = kind;
        Slot = slot;
    }
}

/// <summary>
/// A chance entry; Evaluate adds Item only when the drawn value is greater than Chance.
/// </summary>
internal sealed class ChanceItem
{
    internal EquipmentItem Item;
    internal float Chance;
}

/// <summary>
/// Each list starts empty, and an empty list takes no draw in Evaluate.
/// </summary>
internal sealed class EquipmentTable
{
    internal EquipmentItem[] Defaults = Array.Empty<EquipmentItem>();
    internal EquipmentItem[] Shields = Array.Empty<EquipmentItem>();
    internal EquipmentItem[] Weapons = Array.Empty<EquipmentItem>();
    internal EquipmentItem[] Armor = Array.Empty<EquipmentItem>();
    internal EquipmentItem[][] Sets = Array.Empty<EquipmentItem[]>();
    internal ChanceItem[] Items = Array.Empty<ChanceItem>();
}

/// <summary>
/// Tally of weapons and shields from one simulated roll; null entries and items of kind Other leave
/// it unchanged.
/// </summary>
internal struct EquipmentResult
{
    internal int Bows;
    internal int Swords;
    internal int Shields;
    internal int OtherWeapons;

    internal void Add(EquipmentItem item)
    {
        if (item == null)
            return;

        switch (item.Kind)
        {
            case EquipmentKind.Bow:
                ++Bows;
                break;
            case EquipmentKind.Sword:
                ++Swords;
                break;
            case EquipmentKind.Shield:
                ++Shields;
                break;
            case EquipmentKind.OtherWeapon:
                ++OtherWeapons;
                break;
        }
    }

    /// <summary>
    /// Example: bow plus shield fails Archer because Shields is 1. Sword plus shield passes
    /// ShieldWarrior but fails Warrior, which needs no shield. A mode not listed never matches.
    /// </summary>
    internal bool Matches(SummonMode mode)
    {
        switch (mode)
        {
            case SummonMode.Random:
                return true;
            case SummonMode.Archer:
                return Bows > 0 && Swords == 0 && OtherWeapons == 0 && Shields == 0;
            case SummonMode.Warrior:
                return Swords > 0 && Bows == 0 && OtherWeapons == 0 && Shields == 0;
            case SummonMode.ShieldWarrior:
                return Swords > 0 && Bows == 0 && OtherWeapons == 0 && Shields > 0;
            default:
                return false;
        }
    }
}

internal static class SelectionPolicy
{
    /// <summary>
    /// Defaults take no draw. Shields, weapons and armor then take one Index draw each, and the
    /// sets take one more, each only when its list is non-empty. Finally each chance entry that has
    /// an item takes one Value draw. Any change to this order changes which seed matches.
    /// </summary>
    internal static EquipmentResult Evaluate(EquipmentTable table, ISeedRandom random)
    {
        EquipmentResult result = new EquipmentResult();
        foreach (EquipmentItem item in table.Defaults)
            result.Add(item);

        AddRandom(table.Shields, random, ref result);
        AddRandom(table.Weapons, random, ref result);
        AddRandom(table.Armor, random, ref result);

        if (table.Sets.Length > 0)
        {
            foreach (EquipmentItem item in table.Sets[random.Index(table.Sets.Length)])
                result.Add(item);
        }

        // Only the first passing chance item of each item type is counted; a later one of the same
        // type still uses up its draw but is skipped.
        HashSet<int> seenSlots = new HashSet<int>();
        foreach (ChanceItem entry in table.Items)
        {
            if (entry.Item != null && random.Value() > entry.Chance && seenSlots.Add(entry.Item.Slot))
                result.Add(entry.Item);
        }

        return result;
    }

    private static void AddRandom(EquipmentItem[] items, ISeedRandom random, ref EquipmentResult result)
    {
        if (items.Length > 0)
            result.Add(items[random.Index(items.Length)]);
    }

    /// <summary>
    /// Random returns true at once with the original seed. Otherwise seeds are stepped from
    /// originalSeed by a fixed stride. After all attempts fail, the method returns false with
    /// selectedSeed left at originalSeed and the generator at the last seed tried.
    /// </summary>
    internal static bool TryChoose(EquipmentTable table, SummonMode mode, int originalSeed, ISeedRandom random, out int selectedSeed, int attempts = 4096)
    {
        selectedSeed = originalSeed;
        if (mode == SummonMode.Random)
            return true;

        for (int attempt = 0; attempt < attempts; ++attempt)
        {
            // Attempt 0 is originalSeed itself; for seed 100, attempt 1 gives unchecked(100 -
            // 0x61C88647), wrapping on overflow. A zero candidate is skipped.
            int candidate = unchecked(originalSeed - 0x61C88647 * attempt);
            if (candidate == 0)
                continue;

            random.Initialize(candidate);
            if (Evaluate(table, random).Matches(mode))
            {
                selectedSeed = candidate;
                return true;
            }
        }

        return false;
    }
}

internal static class SpiritSelectionPolicy
{
    /// <summary>
    /// Both codes are negative, so neither can be mistaken for a candidate index: Vanilla keeps the
    /// game's choice, and Unavailable means nothing can be summoned.
    /// </summary>
    internal const int Vanilla = -2;
    internal const int Unavailable = -1;

    // Missing chooses the preferred species below its cast limit with lowest count.
    internal static int Choose(SpiritMode mode, IReadOnlyList<SpiritMode> candidates, IReadOnlyDictionary<SpiritMode, int> occupied, int capacity)
    {
        // A named species returns the index of its first entry in candidates whatever the counts,
        // or Unavailable if the list holds none of it.
        if (mode == SpiritMode.Random)
            return Vanilla;

        int selected = Unavailable;
        // Starting at capacity means only a species with fewer than capacity spirits can be
        // chosen. Example: with capacity 2 and Bear 2, Moose 1, Wolf 0, Wolf is picked; with every
        // species at 2 the result is Unavailable.
        int selectedCount = capacity;
        for (int i = 0; i < candidates.Count; ++i)
        {
            SpiritMode candidate = candidates[i];
            // Values outside the Bear-to-Boar range are not species, so they are passed over.
            if (candidate is < SpiritMode.Bear or > SpiritMode.Boar)
                continue;

            if (mode != SpiritMode.Missing)
            {
                if (candidate == mode)
                    return i;
            }
            else
            {
                int count = occupied.TryGetValue(candidate, out int existing) ? existing : 0;
                // On equal counts the smaller species value wins, so ties follow the enum order
                // rather than the list order.
                if (count < selectedCount || (selected >= 0 && count == selectedCount && candidate < candidates[selected]))
                {
                    selected = i;
                    selectedCount = count;
                }
            }
        }

        return selected;
    }

    internal static void Add(IDictionary<SpiritMode, int> occupied, SpiritMode species)
    {
        occupied[species] = occupied.TryGetValue(species, out int count) ? count + 1 : 1;
    }
}

/// <summary>
/// Awake binds the settings and applies the patches, Update drives SummonIndicator every frame, and
/// OnDestroy undoes both.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInIncompatibility("local.valheim.skeletonselector")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "Belbevel.SkeletonChoice";
    public const string PluginName = "Summon Choise";
    public const string PluginVersion = "1.0.0";

    /// <summary>
    /// Set in Awake and cleared in OnDestroy; the hooks check it for null before reading settings.
    /// </summary>
    internal static Plugin Instance;

    private Harmony harmony;
    private ConfigEntry<bool> modEnabled;
    private ConfigEntry<SummonMode> mode;
    private ConfigEntry<bool> debug;
    private ConfigEntry<bool> showSummonBuff;
    private ConfigEntry<SpiritMode> spirit;
    private ConfigEntry<bool> showSpiritBuff;
    private ConfigEntry<int> spiritFollowDistance;

    internal ManualLogSource Log => Logger;
    internal bool ModEnabled => modEnabled.Value;
    /// <summary>
    /// A value that is not a defined member, such as a number written into the config file, falls
    /// back to Random; SelectedSpirit falls back to Missing in the same way.
    /// </summary>
    internal SummonMode SelectedMode => Enum.IsDefined(typeof(SummonMode), mode.Value) ? mode.Value : SummonMode.Random;
    internal bool DebugLogging => debug.Value;
    internal bool ShowSummonBuff => showSummonBuff.Value;
    internal SpiritMode SelectedSpirit => Enum.IsDefined(typeof(SpiritMode), spirit.Value) ? spirit.Value : SpiritMode.Missing;
    internal bool ShowSpiritBuff => showSpiritBuff.Value;
    internal int SpiritFollowDistanceMeters => spiritFollowDistance.Value;

    private void Awake()
    {
        Instance = this;
        // Saving stays off while binding, so the file is written once, after the legacy keys have
        // been dropped.
        Config.SaveOnConfigSet = false;
        modEnabled = Config.Bind("1 - General", "Enabled", true, "Enable summon selection, spirit follow distance, and status indicators.");
        mode = Config.Bind("1 - General", "Skeleton type", SummonMode.Random, "Random: vanilla selection. Warrior: sword without a shield. Archer: bow without a shield. ShieldWarrior: sword and shield. Applies to future summons and persists across restarts.");
        showSummonBuff = Config.Bind("2 - Display", "Show summon buff", true, "Show a status icon with your active loaded skeleton count. Excludes skeletons that are dead, unloading, unsummoning, or beyond their vanilla follow-distance limit.");
        spirit = Config.Bind("1 - General", "Spirit Caller type", SpiritMode.Missing, "Missing: fill spirit slots in rounds (Bear, Moose, Wolf, Boar), up to the staff's limit per species. Random: vanilla selection. Select a species to summon only that spirit.");
        // GetStopDistance treats any value of 3 or less as the game's distance, so the lower end
        // of this range means no override.
        spiritFollowDistance = Config.Bind("1 - General", "Spirit follow distance", 6, new ConfigDescription("Distance in meters at which your Spirit Caller spirits stop following you outside combat. 3 uses the game's usual distance.", new AcceptableValueRange<int>(3, 10)));
        showSpiritBuff = Config.Bind("2 - Display", "Show spirit buff", true, "Show a separate status icon with your active Spirit Caller summon count.");
        debug = Config.Bind("3 - Diagnostics", "Log summons", false, "Log equipment selection for every summon.");
        RemoveLegacySetting("2 - Interface", "Menu key");
        RemoveLegacySetting("2 - Interface", "Show hint");
        Config.SaveOnConfigSet = true;
        Config.Save();

        try
        {
            // Verification runs before any patching; if it or PatchAll throws, the catch removes
            // whatever was applied.
            SummonHooks.VerifyHooks();
            harmony = new Harmony(PluginGuid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded. Dead Raiser and Spirit Caller hooks verified.");
        }
        catch (Exception exception)
        {
            if (harmony != null)
                harmony.UnpatchSelf();

            // Saving on set is back on, so this writes Enabled = false to the config file, and the
            // mod stays off on later loads until the setting is changed.
            modEnabled.Value = false;
            Logger.LogError(PluginName + " disabled: summoning hooks are incompatible. " + exception);
        }
    }

    private void RemoveLegacySetting(string section, string key)
    {
        // Binding a key that exists only in the file claims it, and Remove then keeps it out of
        // the next save.
        ConfigDefinition definition = new ConfigDefinition(section, key);
        Config.Bind(definition, "", new ConfigDescription(""));
        Config.Remove(definition);
    }

    private void Update()
    {
        SummonIndicator.Update();
    }

    private void OnDestroy()
    {
        // Clears the indicator, removes the patches, then drops the cached cast state; Instance is
        // reset only if it still refers to this plugin.
        SummonIndicator.Clear();
        if (harmony != null)
            harmony.UnpatchSelf();
        SummonHooks.Clear();

        if (Instance == this)
            Instance = null;
    }
}

// A prepared Spirit Caller cast.
internal sealed class SpiritCast
{
    /// <summary>
    /// Prefabs holds the one chosen prefab, or stays null when the game's choice is kept. Expires
    /// is the Time.time after which the reservation stops counting.
    /// </summary>
    internal GameObject[] Prefabs;
    internal SpiritMode Species;
    internal SpawnAbility Ability;
    internal Player Caster;
    internal float Expires;
}

// Prepares cast-time spirit selection and pending reservations.
internal static class SpiritCaller
{
    internal const string Staff = "StaffSpiritCaller";

    /// <summary>
    /// Keyed by the stable hash of each spirit prefab name, so a prefab's name and a ZDO's prefab
    /// hash look up the same species.
    /// </summary>
    private static readonly Dictionary<int, SpiritMode> types = new Dictionary<int, SpiritMode>
    {
        { "Bjorn_spiritcaller".GetStableHashCode(), SpiritMode.Bear },
        { "Moose_spiritcaller".GetStableHashCode(), SpiritMode.Moose },
        { "Wolf_spiritcaller".GetStableHashCode(), SpiritMode.Wolf },
        { "Boar_spiritcaller".GetStableHashCode(), SpiritMode.Boar }
    };

    /// <summary>
    /// Reservations for casts whose spirit has not spawned yet; Occupied prunes stale ones, and
    /// Release removes one at spawn.
    /// </summary>
    private static readonly List<SpiritCast> pending = new List<SpiritCast>();

    internal static bool IsStaff(ItemDrop.ItemData item)
    {
        return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == Staff;
    }

    internal static bool TryGetSpecies(int prefabHash, out SpiritMode species)
    {
        return types.TryGetValue(prefabHash, out species);
    }

    /// <summary>
    /// Parallel to prefabs: position i holds the species of prefab i, and a null or unknown prefab
    /// keeps the default value.
    /// </summary>
    private static SpiritMode[] Candidates(GameObject[] prefabs)
    {
        if (prefabs == null)
            return Array.Empty<SpiritMode>();

        SpiritMode[] candidates = new SpiritMode[prefabs.Length];
        for (int i = 0; i < prefabs.Length; ++i)
        {
            if (prefabs[i] != null)
                TryGetSpecies(prefabs[i].name.GetStableHashCode(), out candidates[i]);
        }

        return candidates;
    }

    private static Dictionary<SpiritMode, int> Occupied(Player caster)
    {
        Dictionary<SpiritMode, int> occupied = new Dictionary<SpiritMode, int>();
        // Starts from the live counts that SummonIndicator.CollectSpirits fills in for this
        // caster.
        SummonIndicator.CollectSpirits(caster, occupied);

        // Normal cast entries are reservations only while their projectile is pending.
        for (int i = pending.Count - 1; i >= 0; --i)
        {
            SpiritCast cast = pending[i];
            // A destroyed ability compares equal to null under Unity's object equality. Entries of
            // other casters and expired entries are removed from the list, not just skipped.
            if (cast.Ability == null || cast.Caster != caster || Time.time > cast.Expires)
                pending.RemoveAt(i);
            else
                SpiritSelectionPolicy.Add(occupied, cast.Species);
        }

        return occupied;
    }

    private static int Capacity(SpawnAbility ability, ItemDrop.ItemData weapon)
    {
        // Example: a quality 3 staff with weapon-level scaling allows three spirits of each
        // species.
        if (!ability.m_setMaxInstancesFromWeaponLevel)
            return 1;

        return Mathf.Max(1, weapon.m_quality);
    }

    internal static bool Prepare(SpawnAbility ability, Player caster, ItemDrop.ItemData weapon, SpiritMode mode, out SpiritCast cast)
    {
        // Returns true with cast null when the ability lists no known species, leaving the cast to
        // the game. Returns false after telling the player when Choose finds nothing. Otherwise
        // returns true with a cast, which in Random mode has no Prefabs.
        cast = null;
        SpiritMode[] candidates = Candidates(ability.m_spawnPrefab);
        if (!Array.Exists(candidates, x => x >= SpiritMode.Bear && x <= SpiritMode.Boar))
            return true;

        // Only Missing needs counts, because only Missing balances species against each other.
        Dictionary<SpiritMode, int> occupied = mode == SpiritMode.Missing ? Occupied(caster) : null;
        int capacity = Capacity(ability, weapon);
        int selected = SpiritSelectionPolicy.Choose(mode, candidates, occupied, capacity);
        if (selected == SpiritSelectionPolicy.Unavailable)
        {
            Notify(caster, mode);
            return false;
        }

        cast = new SpiritCast { Ability = ability, Caster = caster };
        if (selected == SpiritSelectionPolicy.Vanilla)
            return true;

        // Nearby spawner capacity still wins; otherwise another species may fill the slot.
        if (occupied != null && ability.m_maxSpawned > 0)
        {
            // The copy keeps candidates intact for reading the chosen species below.
            SpiritMode[] available = (SpiritMode[])candidates.Clone();
            for (int i = 0; i < available.Length; ++i)
            {
                // Each species entry whose prefab already has m_maxSpawned instances near the
                // caster is overwritten with Missing before Choose runs again; if that pass finds
                // nothing, the first choice stays.
                if (available[i] >= SpiritMode.Bear && SpawnSystem.GetNrOfInstances(ability.m_spawnPrefab[i], caster.transform.position) >= ability.m_maxSpawned)
                    available[i] = SpiritMode.Missing;
            }
            int alternative = SpiritSelectionPolicy.Choose(mode, available, occupied, capacity);
            if (alternative >= 0)
                selected = alternative;
        }

        cast.Prefabs = new[] { ability.m_spawnPrefab[selected] };
        cast.Species = candidates[selected];
        // Example: an initial delay of 1 and a pre-spawn delay of 0.5 give Time.time + 16.5.
        cast.Expires = Time.time + Mathf.Max(0f, ability.m_initialSpawnDelay) + Mathf.Max(0f, ability.m_preSpawnDelay) + 15f;
        // Adding the cast here makes the next Occupied count this spirit before it exists.
        pending.Add(cast);
        return true;
    }

    private static void Notify(Player caster, SpiritMode mode)
    {
        caster.Message(MessageHud.MessageType.Center, mode == SpiritMode.Missing ? "All spirit slots for this staff are filled or reserved." : "The selected spirit is not available for this staff.");
    }

    internal static void Release(SpiritCast cast)
    {
        if (cast != null)
            pending.Remove(cast);
    }

    internal static void Clear()
    {
        pending.Clear();
    }

    // Blocks the primary attack when no spirit can be summoned; secondary attacks stay vanilla.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static class GuardFullRoster
    {
        /// <summary>
        /// Runs Choose on the same inputs as Prepare but reserves nothing. Returning false skips
        /// StartAttack, and __result false reports that no attack began.
        /// </summary>
        private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            Plugin plugin = Plugin.Instance;
            Player local = Player.m_localPlayer;
            if (secondaryAttack || plugin == null || !plugin.ModEnabled || local == null || __instance != local)
                return true;

            SpiritMode mode = plugin.SelectedSpirit;
            if (mode == SpiritMode.Random)
                return true;

            ItemDrop.ItemData weapon = local.GetCurrentWeapon();
            if (!IsStaff(weapon))
                return true;

            // No cast exists yet, so the ability is read from the weapon's projectile prefab.
            GameObject projectile = weapon.m_shared.m_attack.m_attackProjectile;
            SpawnAbility ability = projectile != null ? projectile.GetComponent<SpawnAbility>() : null;
            if (ability == null)
                return true;

            SpiritMode[] candidates = Candidates(ability.m_spawnPrefab);
            if (!Array.Exists(candidates, x => x >= SpiritMode.Bear && x <= SpiritMode.Boar))
                return true;

            Dictionary<SpiritMode, int> occupied = mode == SpiritMode.Missing ? Occupied(local) : null;
            int selected = SpiritSelectionPolicy.Choose(mode, candidates, occupied, Capacity(ability, weapon));
            if (selected != SpiritSelectionPolicy.Unavailable)
                return true;

            Notify(local, mode);
            __result = false;
            return false;
        }
    }
}

// Opt-in follow-distance override only for the local player's valid Spirit Caller spirits.
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.Follow))]
internal static class SpiritFollowDistance
{
    /// <summary>
    /// The transpiler looks for exactly one load of this constant, and GetStopDistance returns it
    /// whenever the override does not apply.
    /// </summary>
    private const float VanillaDistance = 3f;

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = new List<CodeInstruction>(instructions);
        int index = code.FindIndex(IsStopDistance);
        // No load of 3, or several, means the spot cannot be told apart, so the method is left
        // unchanged with a warning.
        if (index < 0 || index != code.FindLastIndex(IsStopDistance))
        {
            Plugin.Instance.Log.LogWarning("Spirit follow distance unavailable: the game's follow method has changed.");
            return code;
        }

        CodeInstruction original = code[index];
        // The constant becomes this (the BaseAI) plus the method's first argument, followed by the
        // call, so GetStopDistance's result takes the constant's place on the stack. Labels and
        // blocks are copied so that branches which landed on the constant land on the first new
        // instruction.
        CodeInstruction targetInstance = new CodeInstruction(OpCodes.Ldarg_0);
        targetInstance.labels.AddRange(original.labels);
        targetInstance.blocks.AddRange(original.blocks);
        code[index] = targetInstance;
        code.Insert(index + 1, new CodeInstruction(OpCodes.Ldarg_1));
        code.Insert(index + 2, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SpiritFollowDistance), nameof(GetStopDistance))));
        return code;
    }

    private static bool IsStopDistance(CodeInstruction instruction)
    {
        return instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float distance && distance == VanillaDistance;
    }

    private static float GetStopDistance(BaseAI ai, GameObject followTarget)
    {
        Plugin plugin = Plugin.Instance;
        Player local = Player.m_localPlayer;
        // The configured distance applies only to a MonsterAI owned here that follows the local
        // player, whose ZDO prefab is a known spirit and whose stored summoner is that player;
        // every other case gets 3.
        if (plugin == null || !plugin.ModEnabled || local == null || followTarget != local.gameObject || !(ai is MonsterAI))
            return VanillaDistance;

        int configured = plugin.SpiritFollowDistanceMeters;
        if (configured <= VanillaDistance)
            return VanillaDistance;

        ZNetView view = ai.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner())
            return VanillaDistance;

        ZDO zdo = view.GetZDO();
        if (zdo == null || !SpiritCaller.TryGetSpecies(zdo.GetPrefab(), out _))
            return VanillaDistance;

        long localId = local.GetPlayerID();
        if (localId == 0 || zdo.GetLong(SummonIndicator.SummonerKey) != localId)
            return VanillaDistance;

        return configured;
    }
}
