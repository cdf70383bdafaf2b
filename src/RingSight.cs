/*
 * Hides players that RingWearEffects marks invisible from enemy sight, except from GollumActor
 * enemies. Multi-player sight queries raise a thread-static depth counter while they run, and
 * while it is above zero PlayerIsTargetable answers false for hidden players. The single-player
 * sight checks are replaced outright by Select whenever anyone is invisible. Position sight checks
 * are vetoed when the point sits on a ring wearer's camera.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace CursedRingPrototype
{
    // Nur innerhalb eines fremden Sichtmanagers darf ein unsichtbarer Spieler verborgen werden.
    internal static class RingSight
    {
        /// <summary>
        /// Nesting depth of sight queries running on this thread; being thread-static, a query on
        /// one thread cannot hide players from checks on another.
        /// </summary>
        [ThreadStatic] internal static int Depth;

        internal static bool HiddenFrom(EnemyAI enemy, PlayerControllerB player)
        {
            return !(enemy is GollumActor) && RingWearEffects.IsInvisible(player);
        }

        /// <summary>
        /// Yields every public EnemyAI overload with a listed name. When a loaded assembly defines
        /// the intern AI type, it also yields that type's same-named public instance methods
        /// declared on it.
        /// </summary>
        internal static IEnumerable<MethodBase> Queries()
        {
            string[] names = { "GetAllPlayersInLineOfSight", "GetAllPlayersInLineOfSightNonAlloc", "CheckLOSForTarget", "CheckLOSForClosestPlayer" };
            foreach (MethodInfo m in typeof(EnemyAI).GetMethods())
            {
                if (Array.Exists(names, n => n == m.Name))
                {
                    yield return m;
                }
            }
            foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = asm.GetType("LethalInternship.Core.Interns.AI.InternAI", false);
                if (t != null)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    {
                        if (Array.Exists(names, n => n == m.Name))
                        {
                            yield return m;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A player counts as seen only if targetable, not hidden, and closer than range. They must
        /// also be inside the view angle width or closer than proximity (a negative proximity turns
        /// that exception off). Linecasts in both directions must hit nothing.
        /// </summary>
        internal static PlayerControllerB Select(EnemyAI enemy, float width, int range, int proximity, bool closest, float buffer)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round?.allPlayerScripts == null)
            {
                return null;
            }
            Transform eye = enemy.eye != null ? enemy.eye : enemy.transform;
            // Outdoors in fog, an enemy type that cannot see through fog is capped at 30 units, so
            // a range of 60 becomes 30.
            if (enemy.isOutside && enemy.enemyType != null && !enemy.enemyType.canSeeThroughFog && TimeOfDay.Instance != null &&
                TimeOfDay.Instance.currentLevelWeather == LevelWeatherType.Foggy)
            {
                range = Math.Min(range, 30);
            }
            PlayerControllerB best = null;
            float bestDistance = float.PositiveInfinity;
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                if (player == null || player.gameplayCamera == null || HiddenFrom(enemy, player) || !enemy.PlayerIsTargetable(player, false, false, true))
                {
                    continue;
                }
                Vector3 at = player.gameplayCamera.transform.position;
                Vector3 offset = at - eye.position;
                float distance = offset.magnitude;
                if (distance >= range || Vector3.Angle(eye.forward, offset) >= width && (proximity < 0 || distance >= proximity) ||
                    Physics.Linecast(eye.position, at, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore) ||
                    Physics.Linecast(at, eye.position, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                // Without closest, the first qualifying player in allPlayerScripts order is
                // returned and mostOptimalDistance stays unchanged.
                if (!closest)
                {
                    return player;
                }
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = player;
                }
            }
            // A different visible current target is kept unless the new one is nearer by at least
            // buffer. With best at 10, the target at 11 and buffer 2, the gap of 1 is under 2, so
            // null is returned.
            if (best != null && enemy.targetPlayer != null && enemy.targetPlayer != best && !HiddenFrom(enemy, enemy.targetPlayer) && buffer > 0 &&
                Mathf.Abs(bestDistance - Vector3.Distance(enemy.transform.position, enemy.targetPlayer.transform.position)) < buffer)
            {
                return null;
            }
            if (best != null)
            {
                enemy.mostOptimalDistance = bestDistance;
            }
            return best;
        }
    }

    [HarmonyPatch]
    internal static class RingVisionScopePatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return RingSight.Queries();
        }

        /// <summary>
        /// Runs first so the depth is already raised when other prefixes call PlayerIsTargetable.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(out int __state)
        {
            // The finalizer sets depth to one below this value, undoing this call's increment even
            // when the original method throws.
            __state = RingSight.Depth + 1;
            RingSight.Depth++;
        }

        private static void Finalizer(int __state)
        {
            if (__state > 0)
            {
                RingSight.Depth = __state - 1;
            }
        }
    }

    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.PlayerIsTargetable))]
    internal static class RingVisualTargetPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(EnemyAI __instance, PlayerControllerB playerScript, ref bool __result)
        {
            if (__result && RingSight.Depth > 0 && RingSight.HiddenFrom(__instance, playerScript))
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch]
    internal static class RingSingleSightPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Array.FindAll(typeof(EnemyAI).GetMethods(), m => m.Name == nameof(EnemyAI.CheckLineOfSightForPlayer) || m.Name == nameof(EnemyAI.CheckLineOfSightForClosestPlayer));
        }

        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(EnemyAI __instance, MethodBase __originalMethod, object[] __args, ref PlayerControllerB __result)
        {
            if (__instance is GollumActor || !RingWearEffects.AnyInvisible)
            {
                return true;
            }
            // Arguments are taken by position as width, range, proximity and, if present, buffer.
            // Returning false skips the original method.
            __result = RingSight.Select(__instance, (float)__args[0], (int)__args[1], (int)__args[2], __originalMethod.Name.Contains("Closest"), __args.Length > 3 ? (float)__args[3] : 0);
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.CheckLineOfSightForPosition))]
    internal static class RingPositionSightPatch
    {
        private static void Postfix(EnemyAI __instance, Vector3 objectPosition, ref bool __result)
        {
            if (!__result)
            {
                return;
            }
            if (__instance is GollumActor)
            {
                return;
            }
            foreach (PlayerControllerB wearer in RingNet.Wearers())
            {
                // A squared distance under 0.0025 means the point is within 0.05 units of a
                // wearer's camera.
                if (wearer.gameplayCamera != null && (wearer.gameplayCamera.transform.position - objectPosition).sqrMagnitude < 0.0025f)
                {
                    __result = false;
                    return;
                }
            }
        }
    }
}
