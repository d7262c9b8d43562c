/*
 * Tests for the plugin. Most tests load it through a Host, make casts with the staffs in
 * GameWorld, and then check the rewritten config file, the captured console output, where the
 * summons end up, the status-effect icons and the Harmony patch state. Host writes the config and
 * redirects the console before it adds the Plugin component, so loading sees both. Dispose undoes
 * this in order. PolicyTests call the selection policies directly and do not use a host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The plugin and Harmony keep global state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SkeletonChoice.Tests
{
    // The plugin loaded as the mod loader does, a local player, and the console output.
    internal sealed class Host : IDisposable
    {
        /// <summary>
        /// Keeps the real console writer so Dispose can restore it; otherwise later tests would
        /// keep writing into this host's buffer.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter output = new StringWriter();
        private readonly GameObject loader = new GameObject("BepInEx_Manager");

        internal readonly string ConfigFile;
        internal readonly Player Player;

        internal Host(string config = "")
        {
            // Each host gets a fresh temporary config directory, so settings written by one test
            // never reach the next.
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            ConfigFile = Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg");
            // The file is written before the component is added, so the plugin loads with these
            // settings and may rewrite the file.
            File.WriteAllText(ConfigFile, config);
            // Output is captured before the plugin loads, so log lines from loading, such as hook
            // verification, appear in Output.
            Console.SetOut(output);
            loader.AddComponent<Plugin>();
            Player = GameWorld.SpawnPlayer(7);
        }

        internal string Output => output.ToString();

        internal bool Cast(GameObject staff)
        {
            // Returns whether GameWorld accepted the cast; the spirit test relies on a false
            // result once every slot is used.
            return GameWorld.Cast(Player, staff, 1);
        }

        internal void Walk(float metres, float seconds)
        {
            // Moves the player along x only and then runs the world for the given time, so summons
            // can follow; the tests read positions on x alone.
            Player.transform.position += new Vector3(metres, 0f, 0f);
            GameWorld.Run(seconds);
        }

        internal string Icon(string name)
        {
            // Null means the player has no status effect with that name, which is how tests detect
            // a hidden or removed icon.
            return Player.m_statusEffects.Find(effect => effect.m_name == name)?.GetIconText();
        }

        internal void Unload()
        {
            // Destroys only the object holding the plugin, leaving the player and summons in place
            // so tests can see what unloading removes.
            UnityEngine.Object.Destroy(loader);
        }

        public void Dispose()
        {
            Unload();
            Frame.Unload();
            Console.SetOut(console);
        }
    }

    public class PluginTests
    {
        [Fact]
        public void LoadWritesTheSettingsDropsLegacyKeysAndVerifiesHooks()
        {
            using Host host = new Host("[2 - Interface]\nMenu key = F8\nShow hint = true\n");
            string config = File.ReadAllText(host.ConfigFile);

            // The legacy "[2 - Interface]" section is dropped, leaving exactly seven settings in
            // three sections.
            Assert.Equal(7, config.Split('\n').Count(line => line.Contains(" = ")));
            Assert.Equal(new[] { "[1 - General]", "[2 - Display]", "[3 - Diagnostics]" }, config.Split('\n').Where(line => line.StartsWith("[")));
            Assert.Contains("hooks verified", host.Output);
        }

        private static void Incompatible()
        {
            throw new InvalidOperationException("the roll has changed");
        }

        [Fact]
        public void FailedVerificationLeavesNoPatchAndDisablesThePlugin()
        {
            Harmony breaker = new Harmony("tests.breaker");
            // Replaces VerifyHooks with a prefix that throws, so loading meets incompatible hooks.
            breaker.Patch(AccessTools.Method(typeof(SummonHooks), nameof(SummonHooks.VerifyHooks)), new HarmonyMethod(typeof(PluginTests), nameof(Incompatible)));
            try
            {
                using Host host = new Host();

                Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));
                Assert.Contains("Enabled = False", File.ReadAllText(host.ConfigFile));
                Assert.Contains("disabled: summoning hooks are incompatible", host.Output);
            }
            finally
            {
                // Removes the breaker patch even when an assertion fails; Harmony state is global
                // and would break later tests.
                breaker.UnpatchAll(breaker.Id);
            }
        }

        [Fact]
        public void ArcherSkeletonsCarryABowAndNoShieldAndEachSelectionIsLogged()
        {
            using Host host = new Host("[1 - General]\nSkeleton type = Archer\n[3 - Diagnostics]\nLog summons = true\n");
            for (int cast = 0; cast < 3; ++cast)
                host.Cast(GameWorld.DeadRaiser);

            string[] weapons = { "Bow", "SwordBronze", "Club", "ShieldWood" };
            // Skip(1) passes over the player. Each skeleton's weapon names must reduce to just
            // "Bow": no sword, club or shield.
            Assert.Equal(Enumerable.Repeat("Bow", 3), Character.GetAllCharacters().Skip(1).Select(skeleton => string.Join(",", ((Humanoid)skeleton).m_inventory.Select(item => item.m_dropPrefab.name).Intersect(weapons))));
            // One selection line per cast, three in all.
            Assert.Equal(3, host.Output.Split('\n').Count(line => line.Contains("Skeleton type Archer: seed ") && line.Contains(", matched")));
        }

        [Fact]
        public void MissingSpiritsFillEachSpeciesInRoundsWithReservationsThenBlock()
        {
            using Host host = new Host();
            GameWorld.Cast(host.Player, GameWorld.SpiritCaller, 2);
            // Two casts in flight at once: the second sees the first's reservation.
            host.Player.StartAttack(null, false);
            host.Player.StartAttack(null, false);
            // One earlier cast, two in flight and five here make eight spirits, which is two full
            // rounds over the four species.
            for (int cast = 0; cast < 5; ++cast)
                GameWorld.Cast(host.Player, GameWorld.SpiritCaller, 2);

            // A ninth cast is refused and the centre message is shown.
            Assert.False(GameWorld.Cast(host.Player, GameWorld.SpiritCaller, 2));
            Assert.Contains("Center: All spirit slots for this staff are filled or reserved.", host.Output);
            string[] round = { "Bjorn_spiritcaller", "Moose_spiritcaller", "Wolf_spiritcaller", "Boar_spiritcaller" };
            // Spirits fill the species in this fixed order, and the second round repeats it.
            Assert.Equal(round.Concat(round), Character.GetAllCharacters().Skip(1).Select(spirit => spirit.gameObject.name));
        }

        [Fact]
        public void SpiritsStopAtTheFollowDistanceAndSkeletonsAtThree()
        {
            using Host host = new Host("[1 - General]\nSpirit follow distance = 8\nSkeleton type = Warrior\n");
            host.Cast(GameWorld.DeadRaiser);
            host.Cast(GameWorld.SpiritCaller);
            host.Walk(20f, 10f);

            // The player ends at x 20. The skeleton stops 3 behind, at 17, and the spirit 8
            // behind, at 12. Rounding absorbs float error.
            Assert.Equal(new[] { 17f, 12f }, Character.GetAllCharacters().Skip(1).Select(summon => MathF.Round(summon.transform.position.x, 3)));
            // Summon logging was not enabled, so Warrior selection writes nothing.
            Assert.DoesNotContain("Skeleton type", host.Output);
        }

        [Fact]
        public void SummonIconCountsSkeletonsUntilTheyAreOutOfRange()
        {
            using Host host = new Host();
            host.Cast(GameWorld.DeadRaiser);
            host.Cast(GameWorld.DeadRaiser);
            Assert.Equal("2", host.Icon("Summoned skeletons"));

            // A 60 m jump within one frame leaves both skeletons out of range, and their icon
            // disappears at once.
            host.Walk(60f, GameWorld.FrameSeconds);
            Assert.Null(host.Icon("Summoned skeletons"));
        }

        [Fact]
        public void SpiritIconCountsSpiritsApartFromTheHiddenSkeletonIcon()
        {
            using Host host = new Host("[2 - Display]\nShow summon buff = false\n");
            host.Cast(GameWorld.DeadRaiser);
            host.Cast(GameWorld.SpiritCaller);
            host.Cast(GameWorld.SpiritCaller);

            Assert.Equal("2", host.Icon("Summoned spirits"));
            // The skeleton icon is hidden by the setting while the spirit icon still counts 2.
            Assert.Null(host.Icon("Summoned skeletons"));
        }

        [Fact]
        public void DisabledPluginSteersNothingAndShowsNoIcon()
        {
            using Host host = new Host("[1 - General]\nEnabled = false\nSkeleton type = Archer\nSpirit follow distance = 8\n[3 - Diagnostics]\nLog summons = true\n");
            host.Cast(GameWorld.SpiritCaller);
            host.Cast(GameWorld.DeadRaiser);
            host.Walk(20f, 10f);

            Assert.DoesNotContain("Skeleton type", host.Output);
            // With the plugin disabled, both summons stop at the default 3 behind the player,
            // ignoring the follow distance of 8.
            Assert.All(Character.GetAllCharacters().Skip(1), summon => Assert.Equal(17f, summon.transform.position.x, 3));
            Assert.Empty(host.Player.m_statusEffects);
        }

        [Fact]
        public void UnloadRemovesTheIconsAndThePatches()
        {
            using Host host = new Host();
            host.Cast(GameWorld.DeadRaiser);
            host.Cast(GameWorld.SpiritCaller);
            // One icon for skeletons and one for spirits.
            Assert.Equal(2, host.Player.m_statusEffects.Count);

            host.Unload();
            Assert.Empty(host.Player.m_statusEffects);
            Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));
        }
    }

    public class PolicyTests
    {
        [Fact]
        public void ModesMatchOnlyTheirOwnWeapons()
        {
            SummonMode[] modes = { SummonMode.Random, SummonMode.Archer, SummonMode.Warrior, SummonMode.ShieldWarrior };

            // Random matches any equipment; a bow matches none of the fixed modes here.
            Assert.Equal(new[] { true, false, false, false }, modes.Select(new EquipmentResult { Bows = 1, Shields = 1 }.Matches));
            // Sword and shield match ShieldWarrior but not Warrior.
            Assert.Equal(new[] { true, false, false, true }, modes.Select(new EquipmentResult { Swords = 1, Shields = 1 }.Matches));
            // A sword alongside another weapon matches neither warrior mode.
            Assert.Equal(new[] { true, false, false, false }, modes.Select(new EquipmentResult { Swords = 1, OtherWeapons = 1 }.Matches));
        }

        [Fact]
        public void SpiritChoiceFillsTheFewestThenTheLowestSpeciesUpToCapacity()
        {
            SpiritMode[] candidates = { SpiritMode.Missing, SpiritMode.Boar, SpiritMode.Wolf, SpiritMode.Bear };
            Dictionary<SpiritMode, int> occupied = new Dictionary<SpiritMode, int> { { SpiritMode.Bear, 1 }, { SpiritMode.Boar, 1 } };

            // Bear and Boar already have one each, so Missing picks Wolf, which has none, at index
            // 2.
            Assert.Equal(2, SpiritSelectionPolicy.Choose(SpiritMode.Missing, candidates, occupied, 1));
            // With nothing occupied, every species ties and Missing picks Bear, at index 3.
            Assert.Equal(3, SpiritSelectionPolicy.Choose(SpiritMode.Missing, candidates, new Dictionary<SpiritMode, int>(), 1));
            // An explicit Boar request returns Boar's index 1 even though Boar already has one.
            Assert.Equal(1, SpiritSelectionPolicy.Choose(SpiritMode.Boar, candidates, occupied, 1));
        }
    }
}
