/*
 * Steers the Dead Raiser's skeleton equipment toward the configured skeleton type, and carries
 * Spirit Caller choices through to the spawn. When the local player casts, the SpawnAbility.Setup
 * postfix stores a CastRequest keyed by the ability. The Spawn prefix removes that request and
 * makes it current, and the Spawn postfix clears it again. While a request is current, the
 * rewritten GiveDefaultItems sends its seeding through InitRoll. InitRoll searches for a seed
 * whose simulated roll gives the wanted weapons, then seeds the game's generator with it.
 * VerifyHooks has to pass before patching, because the transpiler rewrites exactly one InitState
 * call.
 */
using HarmonyLib;
using System.Reflection.Emit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

namespace SkeletonChoice
{
    /// <summary>
    /// State of one cast from Setup to Spawn. Spirit is filled only for Spirit Caller casts.
    /// SelectedCount counts the rolls in this cast for which a matching seed was found.
    /// </summary>
    internal sealed class CastRequest
    {
        internal readonly SummonMode Mode;
        internal readonly Player Caster;

        internal SpiritCast Spirit;
        internal int SelectedCount;

        internal CastRequest(SummonMode mode, Player caster)
        {
            Mode = mode;
            Caster = caster;
        }
    }

    /// <summary>
    /// Lets SelectionPolicy replay draws: Initialize restarts the sequence, Index returns a
    /// position from 0 to count - 1, and Value returns the draw that is compared with a chance.
    /// </summary>
    internal interface ISeedRandom
    {
        void Initialize(int seed);
        int Index(int count);
        float Value();
    }

    // The game's own generator, so a seed chosen here gives the same draws in the game's roll.
    internal sealed class UnitySeedRandom : ISeedRandom
    {
        public void Initialize(int seed)
        {
            UnityEngine.Random.InitState(seed);
        }

        public int Index(int count)
        {
            return UnityEngine.Random.Range(0, count);
        }

        public float Value()
        {
            return UnityEngine.Random.value;
        }
    }

    // A cast by the local player keeps its CastRequest until its ability spawns; the skeleton's
    // equipment roll is then seeded to match the request's mode.
    internal static class SummonHooks
    {
        internal const string DeadRaiser = "StaffSkeleton";

        private static readonly MethodInfo initState = AccessTools.Method(typeof(UnityEngine.Random), nameof(UnityEngine.Random.InitState));
        private static readonly MethodInfo roll = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.GiveDefaultItems));
        private static readonly ISeedRandom random = new UnitySeedRandom();
        /// <summary>
        /// Requests waiting for their ability's Spawn, keyed by the SpawnAbility that the cast set
        /// up; Spawn removes the entry, so each request is used at most once.
        /// </summary>
        private static readonly Dictionary<SpawnAbility, CastRequest> requests = new Dictionary<SpawnAbility, CastRequest>();
        // The request of the ability that is spawning now; null between spawns.
        private static CastRequest current;

        /// <summary>
        /// Throws, and Plugin.Awake then disables the mod, when any class marked [HarmonyPatch] in
        /// this assembly names a method that cannot be found. It also throws when GiveDefaultItems
        /// does not hold exactly one Random.InitState call, which is the single call that
        /// EquipmentRoll rewrites.
        /// </summary>
        internal static void VerifyHooks()
        {
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(SummonHooks).Assembly))
            {
                HarmonyMethod target = type.GetCustomAttribute<HarmonyPatch>()?.info;
                if (target != null && AccessTools.Method(target.declaringType, target.methodName) == null)
                    throw new MissingMethodException(target.declaringType.Name, target.methodName);
            }

            int calls = PatchProcessor.GetOriginalInstructions(roll).Count(instruction => instruction.Calls(initState));
            if (calls != 1)
                throw new InvalidOperationException("The equipment roll holds " + calls + " Random.InitState calls instead of one.");
        }

        internal static void Clear()
        {
            requests.Clear();
            current = null;
            SpiritCaller.Clear();
        }

        // Takes the place of the roll's Random.InitState(seed).
        private static void InitRoll(int seed, Humanoid humanoid)
        {
            // Spirit Caller requests always hold their Spirit, so only Dead Raiser casts pass.
            CastRequest request = current;
            // Any roll other than a Dead Raiser cast in a chosen mode seeds the generator exactly
            // as the unpatched call would.
            if (request == null || request.Spirit != null || request.Mode == SummonMode.Random)
            {
                UnityEngine.Random.InitState(seed);
                return;
            }

            // Tries up to 4096 derived seeds against a table built from this humanoid; when none
            // matches, selectedSeed stays equal to seed, so the roll is the game's own.
            bool matched = SelectionPolicy.TryChoose(Table(humanoid), request.Mode, seed, random, out int selectedSeed);
            // TryChoose leaves the generator at the last seed it tried.
            random.Initialize(selectedSeed);
            // One cast can roll several humanoids; this counter is reported in the debug log
            // below.
            if (matched)
                ++request.SelectedCount;

            Plugin plugin = Plugin.Instance;
            if (plugin != null && plugin.DebugLogging)
                plugin.Log.LogInfo("Skeleton type " + request.Mode + ": seed " + seed + " -> " + selectedSeed + (matched ? ", matched " : ", no match ") + request.SelectedCount + " in this cast");
        }

        /// <summary>
        /// Copies the humanoid's equipment lists into EquipmentItems so the roll can be simulated.
        /// Null prefabs stay null, which keeps each array length and therefore each index draw the
        /// same.
        /// </summary>
        private static EquipmentTable Table(Humanoid humanoid)
        {
            return new EquipmentTable
            {
                Defaults = Items(humanoid.m_defaultItems),
                Shields = Items(humanoid.m_randomShield),
                Weapons = Items(humanoid.m_randomWeapon),
                Armor = Items(humanoid.m_randomArmor),
                Sets = Array.ConvertAll(humanoid.m_randomSets, set => Items(set.m_items)),
                Items = Array.ConvertAll(humanoid.m_randomItems, entry => new ChanceItem { Item = Item(entry.m_prefab), Chance = entry.m_chance })
            };
        }

        private static EquipmentItem[] Items(GameObject[] prefabs)
        {
            return Array.ConvertAll(prefabs, Item);
        }

        // An empty entry still takes its draw. The game gives one chance item of each item type.
        private static EquipmentItem Item(GameObject prefab)
        {
            if (prefab == null)
                return null;

            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            ItemType type = shared.m_itemType;
            // Example: a one- or two-handed weapon with the Swords skill becomes Sword, and one
            // with any other skill becomes OtherWeapon. Armor and other types become Other, which
            // EquipmentResult does not count. The item type number becomes the slot that limits
            // chance items to one per type.
            EquipmentKind kind = type == ItemType.Bow ? EquipmentKind.Bow
                : type == ItemType.Shield ? EquipmentKind.Shield
                : type != ItemType.OneHandedWeapon && type != ItemType.TwoHandedWeapon ? EquipmentKind.Other
                : shared.m_skillType == Skills.SkillType.Swords ? EquipmentKind.Sword : EquipmentKind.OtherWeapon;
            return new EquipmentItem(kind, (int)type);
        }

        /// <summary>
        /// Records a request only for the local player's casts while the mod is enabled, and only
        /// for Spirit Caller casts with a known spirit or for Dead Raiser casts.
        /// </summary>
        [HarmonyPatch(typeof(SpawnAbility), nameof(SpawnAbility.Setup))]
        private static class Cast
        {
            private static void Postfix(SpawnAbility __instance, Character owner, ItemDrop.ItemData item)
            {
                Plugin plugin = Plugin.Instance;
                Player player = Player.m_localPlayer;
                if (plugin == null || !plugin.ModEnabled || player == null || owner != player)
                    return;

                CastRequest request = new CastRequest(plugin.SelectedMode, player);
                if (SpiritCaller.IsStaff(item))
                {
                    if (!SpiritCaller.Prepare(__instance, player, item, plugin.SelectedSpirit, out request.Spirit))
                    {
                        // Prepare has told the player; without its projectile the cast spawns nothing.
                        UnityEngine.Object.Destroy(__instance.gameObject);
                        return;
                    }

                    // A null Spirit means no known spirit to steer.
                    if (request.Spirit != null)
                        requests[__instance] = request;
                }
                else if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == DeadRaiser)
                    requests[__instance] = request;
            }
        }

        [HarmonyPatch(typeof(SpawnAbility), nameof(SpawnAbility.Spawn))]
        private static class Spawn
        {
            private static void Prefix(SpawnAbility __instance, out CastRequest __state)
            {
                // An ability without a request spawns as usual and leaves __state null, which the
                // postfix checks for.
                if (!requests.Remove(__instance, out __state))
                    return;

                current = __state;
                // Narrows the spawn list to the one chosen prefab; a Random-mode spirit request
                // has no Prefabs and keeps the game's list.
                if (__state.Spirit != null && __state.Spirit.Prefabs != null)
                    __instance.m_spawnPrefab = __state.Spirit.Prefabs;
            }

            private static void Postfix(CastRequest __state)
            {
                if (__state == null)
                    return;

                // Closes the window in which InitRoll acts and frees the spirit reservation that
                // Prepare made.
                current = null;
                SpiritCaller.Release(__state.Spirit);
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GiveDefaultItems))]
        private static class EquipmentRoll
        {
            // VerifyHooks has made sure of the one InitState call: the humanoid joins the seed on the
            // stack and the call goes to InitRoll.
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = new List<CodeInstruction>(instructions);
                CodeInstruction call = code.Find(instruction => instruction.Calls(initState));
                // The seed is already on the stack when Ldarg_0 pushes the humanoid just before
                // the call. Labels and exception blocks move to the new load, so a branch that
                // targeted the call still runs the load first.
                code.Insert(code.IndexOf(call), new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(call).MoveBlocksFrom(call));
                // The stack now matches InitRoll(int, Humanoid), so retargeting the operand is
                // enough.
                call.operand = AccessTools.Method(typeof(SummonHooks), nameof(InitRoll));
                return code;
            }
        }
    }
}
