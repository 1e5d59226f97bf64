using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib.Extensions;
using REPOLib.Modules;

namespace Cats
{
    // Adds valuables that were waiting on a preset once late levels have registered.
    [HarmonyPatch(typeof(Levels), nameof(Levels.RegisterLevelWithGame))]
    internal static class LevelPresetPatch
    {
        /// <summary>
        /// AddValuable is looked up by name and invoked by reflection, so a missing or renamed
        /// method leaves this null and the Postfix throws.
        /// </summary>
        private static readonly System.Reflection.MethodInfo _add =
            AccessTools.Method("REPOLib.Extensions.LevelValuablesExtensions:AddValuable");

        [HarmonyPostfix]
        private static void Postfix()
        {
            var added = 0;
            // Both loops iterate over copies because entries are removed from the dictionary and
            // its lists inside them.
            foreach (var entry in LatePresetPatch.Waiting.ToList())
            {
                foreach (var name in entry.Value.ToList())
                    if (ValuablePresets.AllValuablePresets.TryGetValue(name, out var preset))
                    {
                        if ((bool)_add.Invoke(null, [preset, entry.Key]))
                            added++;
                        // A name is dropped once found, whether or not the add succeeded; names
                        // not yet known stay queued for a later registration.
                        entry.Value.Remove(name);
                    }
                // A valuable whose preset names have all been resolved leaves the queue.
                if (entry.Value.Count == 0) LatePresetPatch.Waiting.Remove(entry.Key);
            }
            if (added > 0) CatsPlugin.Log.LogInfo($"[Cats] added {added} valuables to presets that registered late");
        }
    }
}
