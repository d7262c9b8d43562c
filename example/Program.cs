// The start program: it loads the plugin as the mod loader does and plays the local player, one
// action a line from standard input.
using System;
using System.Globalization;
using System.Linq;
using SkeletonChoice;
using UnityEngine;

internal static class Program
{
    private const string Actions = "Actions: raise | call [staff quality] | wait [seconds] | walk [metres] | look | quit";

    private static void Main()
    {
        GameObject loader = new GameObject("BepInEx_Manager");
        loader.AddComponent<Plugin>();
        Player player = GameWorld.SpawnPlayer(1);
        Console.WriteLine(Actions);

        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            // A missing number counts as 1.
            string[] words = (line + " 1 1").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float number);
            if (words[0] == "raise")
                GameWorld.Cast(player, GameWorld.DeadRaiser, 1);
            else if (words[0] == "call")
                GameWorld.Cast(player, GameWorld.SpiritCaller, (int)number);
            else if (words[0] == "wait")
                GameWorld.Run(number);
            else if (words[0] == "walk")
            {
                player.transform.position += new Vector3(number, 0f, 0f);
                GameWorld.Run(GameWorld.FrameSeconds);
            }
            else if (words[0] == "look")
            {
                foreach (Character summon in Character.GetAllCharacters().Where(character => character != player))
                    Console.WriteLine(summon.gameObject.name + " at " + Vector3.Distance(summon.transform.position, player.transform.position).ToString("0.0", CultureInfo.InvariantCulture) + " m " + (summon is Humanoid humanoid ? string.Join(", ", humanoid.m_inventory.Select(item => item.m_dropPrefab.name)) : ""));

                foreach (StatusEffect effect in player.m_statusEffects)
                    Console.WriteLine("Icon " + effect.m_name + ": " + effect.GetIconText());
            }
            else
                Console.WriteLine(Actions);
        }

        UnityEngine.Object.Destroy(loader);
    }
}
