using System;
using System.Collections.Generic;
using UnityEngine;

namespace SkeletonChoice
{
    // Shows the local player's active skeletons and Spirit Caller spirits as two status icons whose
    // text is the count.
    internal static class SummonIndicator
    {
        // The ZDO key under which the game's summoning stores the summoner's player id.
        internal const string SummonerKey = "summoner";

        private static readonly int skeleton = "Skeleton_Friendly".GetStableHashCode();

        private static CountIcon skeletonIcon;
        private static CountIcon spiritIcon;

        private sealed class CountIcon : StatusEffect
        {
            internal int Count;

            public override string GetIconText()
            {
                return Count.ToString();
            }
        }

        internal static void CollectSpirits(Player caster, Dictionary<SpiritMode, int> occupied)
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                ZDO zdo = GetZDO(character);
                if (zdo != null && SpiritCaller.TryGetSpecies(zdo.GetPrefab(), out SpiritMode species) && SummonCountPolicy.IsActive(caster.GetPlayerID(), Snapshot(character, zdo)))
                    SpiritSelectionPolicy.Add(occupied, species);
            }
        }

        internal static void Update()
        {
            Plugin plugin = Plugin.Instance;
            Player local = Player.m_localPlayer;
            long localId = local != null ? local.GetPlayerID() : 0;
            bool alive = local != null && !local.IsDead();
            int skeletons = SummonCountPolicy.Count(localId, Summons(prefab => prefab == skeleton));
            int spirits = SummonCountPolicy.Count(localId, Summons(prefab => SpiritCaller.TryGetSpecies(prefab, out _)));
            Show(ref skeletonIcon, local, "Summoned skeletons", SummonCountPolicy.Visible(plugin.ModEnabled, plugin.ShowSummonBuff, alive, skeletons), skeletons);
            Show(ref spiritIcon, local, "Summoned spirits", SummonCountPolicy.Visible(plugin.ModEnabled, plugin.ShowSpiritBuff, alive, spirits), spirits);
        }

        private static IEnumerable<SummonSnapshot> Summons(Func<int, bool> isKind)
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                ZDO zdo = GetZDO(character);
                if (zdo != null && isKind(zdo.GetPrefab()))
                    yield return Snapshot(character, zdo);
            }
        }

        internal static void Clear()
        {
            Remove(ref skeletonIcon);
            Remove(ref spiritIcon);
        }

        private static ZDO GetZDO(Character character)
        {
            ZNetView view = character.GetComponent<ZNetView>();
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        // Loaded stays true: the game lists loaded characters only.
        private static SummonSnapshot Snapshot(Character character, ZDO zdo)
        {
            MonsterAI ai = character.GetComponent<MonsterAI>();
            GameObject target = ai != null ? ai.m_follow : null;
            return new SummonSnapshot(zdo.m_uid.ToString(), zdo.GetLong(SummonerKey), character != null, character.GetHealth(),
                unsummoning: ai != null && ai.IsUnsummoning(),
                hasFollowTarget: target != null,
                followDistance: target != null ? Vector3.Distance(target.transform.position, character.transform.position) : 0f,
                unsummonDistance: ai != null ? ai.m_unsummonDistance : 0f);
        }

        private static void Show(ref CountIcon icon, Player player, string name, bool visible, int count)
        {
            if (!visible)
                Remove(ref icon);
            else if (icon == null)
            {
                icon = new CountIcon { m_name = name };
                player.m_statusEffects.Add(icon);
            }

            if (icon != null)
                icon.Count = count;
        }

        private static void Remove(ref CountIcon icon)
        {
            if (icon != null && Player.m_localPlayer != null)
                Player.m_localPlayer.m_statusEffects.Remove(icon);

            icon = null;
        }
    }
}
