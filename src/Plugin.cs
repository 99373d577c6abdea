/*
 * Hooks battle start, the post-battle result, the level-up queue and item-choice generation so
 * that, after a Roguelike victory, item rarity chances for each rewarded character are scaled by
 * the affixes of the unique enemies killed. Awake binds the configuration and installs nine
 * patches after checking the game assembly's module id. BattleHooks drives RewardFlow through
 * start, result, enqueue and window, and publishes the ticket and the open entry through
 * LocalScope. RarityHooks reads those scopes inside the rewritten GetItemChoices call to adjust
 * world rolls, personal chances and weighted fallbacks. Most hook failures are caught and reported
 * through RuntimeStatus.Fault, which leaves the native result in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Burst2Flame;
using BetterRiskRewardLoot.Core;
using BetterRiskRewardLoot.Runtime;

namespace BetterRiskRewardLoot
{
    /// <summary>
    /// The plugin Guid is also the Harmony id, so UnpatchAll(harmony.Id) in the failure path removes only this
    /// plugin's patches.
    /// </summary>
    [BepInPlugin(Guid, "Better Risk Reward Loot", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.obberix.betterriskrewardloot";
        public const string Version = "0.1.1";

        /// <summary>
        /// Config values are read through delegates on each call, so toggling Enabled or Verbose
        /// takes effect without reinstalling patches.
        /// </summary>
        void Awake()
        {
            var enabled = Config.Bind("General", "Enabled", true, "Scale item rarity rolls for victories in solo Roguelike.");
            var details = Config.Bind("General", "Verbose", false, "Log eligible affix counts at victory and when generating the reward.");
            var log = Logger;
            RuntimeStatus.Enabled = () => enabled.Value;
            RuntimeStatus.Warn = message => log.LogWarning(message);
            RuntimeStatus.Detail = message => { if (details.Value) log.LogInfo(message); };
            var harmony = new Harmony(Guid);
            try
            {
                int patches = NativePatches.Install(harmony);
                // Ready becomes true only after Install returns. Until then, hooks that go through
                // TryIdentity stay inactive.
                RuntimeStatus.Ready = true;
                Logger.LogInfo($"Better Risk Reward Loot {Version} carregado. BRRL: {patches}/9 alvos, 2/2 chamadas; Roguelike solo e co-op.");
            }
            catch (Exception ex)
            {
                RuntimeStatus.Ready = false;
                Logger.LogWarning($"BRRL: desativado; nenhum ajuste de recompensa: {ex.GetType().Name}: {ex.Message}");
                // Patches applied before a later failure are removed again.
                try { harmony.UnpatchAll(harmony.Id); }
                catch (Exception cleanup) { RuntimeStatus.Fault(cleanup); }
            }
        }
    }
}

namespace BetterRiskRewardLoot.Runtime
{
    /// <summary>
    /// Until Awake assigns these delegates, Enabled reports true and both log delegates discard
    /// their messages.
    /// </summary>
    internal static class RuntimeStatus
    {
        internal static bool Ready { get; set; }
        /// <summary>
        /// Hooks act only when installation succeeded and the configuration toggle is on.
        /// </summary>
        internal static bool Active => Ready && Enabled();
        internal static void Fault(Exception ex)
        {
            // A failure in the warning delegate itself is swallowed, so logging cannot throw out
            // of a hook's catch block.
            try { Warn("BRRL: mantendo comportamento nativo: " + ex.GetType().Name + ": " + ex.Message); }
            catch { }
        }
        internal static Func<bool> Enabled = () => true;
        internal static Action<string> Warn = _ => { };
        internal static Action<string> Detail = _ => { };
    }

    internal static class BattleHooks
    {
        /// <summary>
        /// One RewardFlow is shared by every hook, so only one battle's ticket is tracked at a
        /// time, and any Clear drops it for all of them.
        /// </summary>
        static readonly RewardFlow Flow = new RewardFlow();

        /// <summary>
        /// Fails, with a default identity, when the mod is inactive, no networking root exists, the
        /// run is not Roguelike or quest data is missing. The generation makes an identity from an
        /// earlier session stop matching even when root and quest are the same objects.
        /// </summary>
        static bool TryIdentity(out Root root, out BattleIdentity identity)
        {
            var nm = NetworkingManager.Instance;
            root = nm?.NetworkManager?.Root;
            identity = default;
            if (!RuntimeStatus.Active || nm == null || root == null || !root.PlayingRoguelike || root.ObservableQuestData == null)
                return false;
            identity = new BattleIdentity(root, root.ObservableQuestData, nm.SessionGeneration);
            return true;
        }

        internal static void Started(GameLogic __instance, bool __runOriginal)
        {
            // If another prefix skipped the original method, no battle started, so the flow state
            // is left as it is.
            if (!__runOriginal) return;
            try
            {
                // Only the live GameLogic singleton during an active battle starts tracking. Any
                // other start clears the previous ticket so that later rewards cannot bind to it.
                if (TryIdentity(out var root, out var identity) && root.BattleCurrentlyActive && ReferenceEquals(__instance, GameLogic.instance))
                    Flow.Begin(identity, __instance.CurrentBattle);
                else Flow.Clear();
            }
            catch (Exception ex) { Flow.Clear(); RuntimeStatus.Fault(ex); }
        }

        internal static void Result(bool victory, List<Character> roguelikeCharactersToLevel, bool __runOriginal, ref System.Collections.IEnumerator __result)
        {
            // __result is the post-battle coroutine; without one there is nothing to wrap.
            if (!__runOriginal || __result == null) return;
            try
            {
                // Acts only after the battle has ended without fleeing and the root's recorded
                // outcome agrees with the victory argument.
                if (!TryIdentity(out var root, out var identity) || root.BattleCurrentlyActive || root.FledBattle || root.LastBattleWasVictory != victory)
                    return;
                var game = GameLogic.instance;
                if (game == null) return;
                // The battle object, or the GameLogic itself when there is none, is the token that
                // must equal what Begin stored.
                object token = game.CurrentBattle ?? (object)game;
                if (!Flow.IsAwaiting(identity, token))
                {
                    var nm = NetworkingManager.Instance;
                    if (nm == null || nm.IsServer) return;
                    Flow.Begin(identity, token);
                    if (!Flow.IsAwaiting(identity, token)) return;
                }
                // Combine all unique enemies once, only here, and keep the
                // same ticket for the whole reward sequence.
                long affixes = victory && roguelikeCharactersToLevel != null && roguelikeCharactersToLevel.Count > 0
                    ? CountAffixes(game) : 0;
                // Finish consumes the awaiting state even when it returns null, so a repeated
                // result call for the same battle adds nothing.
                var ticket = Flow.Finish(identity, token, victory, affixes, roguelikeCharactersToLevel);
                if (ticket == null) return;
                RuntimeStatus.Detail("BRRL: victoria com afixos=" + ticket.Affixes);
                // Wrapping the coroutine makes the ticket visible through LocalScope only while
                // the original sequence is stepping, so enqueue calls made inside a step can see
                // it.
                __result = new RewardSequence(__result, ticket);
            }
            catch (Exception ex) { Flow.Clear(); RuntimeStatus.Fault(ex); }
        }

        /// <summary>
        /// A fresh counter per call sums each enemy's distinct affix GUIDs once. Example: two
        /// enemies with 2 and 3 mods give 5, and the same enemy listed twice still adds its count
        /// once.
        /// </summary>
        static long CountAffixes(GameLogic game)
        {
            var counter = new AffixCounter();
            foreach (var character in game.RewardedKills())
            {
                // Team 1 non-player enemies that are not summons; affixes
                // count once per enemy.
                if (character != null && character.TeamIndex == 1 && !character.IsSummon
                    && character.CharacterType == CharacterType.NonPlayer)
                    counter.Add(character, AffixIds(character.EnemyMods));
            }
            return counter.Total;
        }

        static IEnumerable<Guid> AffixIds(List<EnemyMod> mods)
        {
            // A null mod list yields nothing. Null mods are skipped here, while empty GUIDs are
            // dropped later by AffixCounter.
            if (mods == null) yield break;
            foreach (var mod in mods)
                if (mod != null)
                    yield return mod.Guid;
        }

        /// <summary>
        /// Prepares state for AfterEnqueue through Harmony's __state only under these conditions: a
        /// ticket is in scope, the call is not a reroll, forcedTier is -1 and immediateShow is
        /// false, and the character is owned, a roguelike character and still eligible on this
        /// ticket.
        /// </summary>
        internal static void BeforeEnqueue(RoguelikeManager __instance, Character character, bool isReroll, int forcedTier, bool immediateShow, out Pending __state)
        {
            __state = null;
            var ticket = LocalScope<RewardFlow.Victory>.Current;
            if (ticket == null || isReroll || forcedTier != -1 || immediateShow) return;
            try
            {
                if (character == null || !character.Owned || !character.IsRoguelikeCharacter
                    || !TryIdentity(out var root, out var identity) || root.BattleCurrentlyActive
                    || !root.LastBattleWasVictory || !Flow.CanBind(identity, ticket, character))
                    return;
                var queue = __instance.CharactersWaitingForLevelUp;
                // Stores the queue instance and its length before the call, so the postfix can
                // tell whether this call appended an entry.
                if (queue != null) __state = new Pending(ticket, queue);
            }
            catch (Exception ex) { RuntimeStatus.Fault(ex); }
        }

        /// <summary>
        /// Carries the ticket, the queue reference and the queue's prior length from the prefix to
        /// the postfix.
        /// </summary>
        internal sealed class Pending
        {
            internal readonly RewardFlow.Victory Ticket;
            internal readonly List<CharacterLevelUpInfo> Queue;
            internal readonly int OldCount;
            internal Pending(RewardFlow.Victory ticket, List<CharacterLevelUpInfo> queue)
            { Ticket = ticket; Queue = queue; OldCount = queue.Count; }
        }

        internal static void AfterEnqueue(RoguelikeManager __instance, Character character, bool __runOriginal, Pending __state)
        {
            // __runOriginal being false means another prefix skipped the enqueue, so nothing was
            // appended.
            if (!__runOriginal || __state == null) return;
            try
            {
                if (!TryIdentity(out var root, out var identity) || root.BattleCurrentlyActive
                    || !root.LastBattleWasVictory)
                    return;
                var queue = __instance.CharactersWaitingForLevelUp;
                // Bind only a newly appended, non-reroll entry for this character.
                if (!ReferenceEquals(queue, __state.Queue) || queue.Count <= __state.OldCount) return;
                var entry = queue[queue.Count - 1];
                // The entry must be a non-reroll for the same character object. Bind then ties the
                // ticket's count to this entry and removes the character from eligibility.
                if (entry != null && !entry.IsReroll && ReferenceEquals(entry.Character, character))
                    Flow.Bind(identity, __state.Ticket, character, entry);
            }
            catch (Exception ex) { RuntimeStatus.Fault(ex); }
        }

        /// <summary>
        /// Records the entry being opened, together with its manager, for the duration of
        /// OpenSkillSelectWindow.
        /// </summary>
        sealed class Window
        {
            internal readonly RoguelikeManager Manager;
            internal readonly CharacterLevelUpInfo Entry;
            internal Window(RoguelikeManager manager, CharacterLevelUpInfo entry) { Manager = manager; Entry = entry; }
        }

        internal static void BeforeWindow(RoguelikeManager __instance, CharacterLevelUpInfo characterLevelUpInfo, out IDisposable __state)
        {
            Window window = null;
            // Publish the exact entry being opened rather than the queue.
            if (characterLevelUpInfo != null && !characterLevelUpInfo.IsReroll)
                window = new Window(__instance, characterLevelUpInfo);
            // The prefix always pushes, using null for rerolls or a missing entry, and the
            // finalizer disposes whatever handle this returns.
            __state = LocalScope<Window>.Push(window);
        }

        internal static Exception AfterWindow(Exception __exception, IDisposable __state)
        {
            // As a finalizer this runs whether the window method returns or throws. Returning the
            // exception unchanged lets it propagate.
            if (__state != null) __state.Dispose();
            return __exception;
        }

        /// <summary>
        /// Called from the rewritten item-choice path. Returns nonzero only when the open window's
        /// manager and entry character match the request, the recipient is owned, the last battle
        /// was an unfled Roguelike victory, and the entry was bound to that character.
        /// </summary>
        internal static long AffixesFor(RoguelikeManager manager, Character recipient)
        {
            var window = LocalScope<Window>.Current;
            if (window == null || !ReferenceEquals(window.Manager, manager) || !ReferenceEquals(window.Entry.Character, recipient))
                return 0;
            try
            {
                if (recipient == null || !recipient.Owned || !TryIdentity(out var root, out var identity)
                    || root.BattleCurrentlyActive || !root.LastBattleWasVictory || root.FledBattle)
                    return 0;
                return Flow.CountFor(identity, recipient, window.Entry);
            }
            catch (Exception ex) { RuntimeStatus.Fault(ex); return 0; }
        }

        /// <summary>
        /// Pushes the ticket onto LocalScope around each MoveNext so code running inside a step
        /// sees it. The scope is popped before control returns to the caller.
        /// </summary>
        sealed class RewardSequence : System.Collections.IEnumerator, IDisposable
        {
            readonly System.Collections.IEnumerator original;
            readonly RewardFlow.Victory ticket;
            bool completed;

            internal RewardSequence(System.Collections.IEnumerator original, RewardFlow.Victory ticket)
            { this.original = original; this.ticket = ticket; }

            public object Current => original.Current;
            public bool MoveNext()
            {
                using (LocalScope<RewardFlow.Victory>.Push(ticket))
                {
                    // An exception from the original step cancels the ticket, which clears all
                    // flow state, and is then rethrown.
                    try
                    {
                        bool more = original.MoveNext();
                        // Completion is remembered so a later Dispose does not cancel a ticket
                        // whose sequence ran to the end.
                        if (!more) completed = true;
                        return more;
                    }
                    catch { BattleHooks.Flow.Cancel(ticket); throw; }
                }
            }
            public void Reset() => original.Reset();
            /// <summary>
            /// Disposing before completion cancels the ticket and its bindings. The inner
            /// enumerator is disposed only when it implements IDisposable.
            /// </summary>
            public void Dispose()
            { if (!completed) BattleHooks.Flow.Cancel(ticket); (original as IDisposable)?.Dispose(); }
        }
    }

    internal static class RarityHooks
    {
        /// <summary>
        /// Boss records whether GetItemChoices received a boss CharacterInfo. Personal item chances
        /// are reweighted only when it is true.
        /// </summary>
        sealed class RollContext
        {
            internal readonly long Affixes;
            internal readonly bool Boss;
            internal RollContext(long affixes, bool boss) { Affixes = affixes; Boss = boss; }
        }

        /// <summary>
        /// While this marker is in scope, WorldRoll leaves percentages alone, so rolls made through
        /// the Random-taking GetRollResult overload are not scaled as world rolls.
        /// </summary>
        sealed class PersonalRoll
        {
            internal static readonly PersonalRoll Marker = new PersonalRoll();
        }

        /// <summary>
        /// Stands in for the native GetItemChoices call inside PopulateItemChoices and passes the
        /// same arguments. With zero affixes and no enclosing context it calls straight through.
        /// With zero inside an enclosing context it pushes null in place of the outer values for
        /// the duration of the call.
        /// </summary>
        internal static List<Item> ItemChoices(RoguelikeManager manager, int level, Character recipient, CharacterInfo boss)
        {
            long affixes = BattleHooks.AffixesFor(manager, recipient);
            if (affixes == 0 && LocalScope<RollContext>.Current == null)
                return manager.GetItemChoices(level, recipient, boss);
            if (affixes != 0) RuntimeStatus.Detail("BRRL: recompensa com afixos=" + affixes);
            using (LocalScope<RollContext>.Push(affixes == 0 ? null : new RollContext(affixes, boss != null))) return manager.GetItemChoices(level, recipient, boss);
        }

        internal static void WorldRoll(ref float percentage, string message)
        {
            var context = LocalScope<RollContext>.Current;
            // Only messages naming a known rank are scaled, and Roll caps the result at 100.
            // Example: Legendary at 20 with 2 affixes becomes 20 × 1.8 = 36.
            if (context != null && LocalScope<PersonalRoll>.Current == null && AffixCurve.TryWorldRank(message, out var rank))
                percentage = AffixCurve.Roll(rank, percentage, context.Affixes);
        }

        internal static void PersonalChance(ItemLootChance __instance, ref float __result)
        {
            var context = LocalScope<RollContext>.Current;
            // Applies only to boss rewards. Rarity is cast straight to LootRank, so values outside
            // the five handled ranks keep their chance.
            if (context == null || !context.Boss) return;
            try { var item = __instance.ItemInfo; if (item != null) __result = AffixCurve.Weight((LootRank)item.Rarity, __result, context.Affixes); }
            catch (Exception ex) { RuntimeStatus.Fault(ex); }
        }

        /// <summary>
        /// The marker is pushed only while a roll context exists; otherwise __state stays null and
        /// the finalizer has nothing to dispose.
        /// </summary>
        internal static void BeforePersonalRoll(out IDisposable __state) =>
            __state = LocalScope<RollContext>.Current == null ? null : LocalScope<PersonalRoll>.Push(PersonalRoll.Marker);
        internal static Exception AfterPersonalRoll(Exception __exception, IDisposable __state)
        { if (__state != null) __state.Dispose(); return __exception; }

        /// <summary>
        /// Stands in for Game.RandomBasedOnWeight inside GetGuaranteedWorldLoot. With a context it
        /// wraps the weight function so each rarity bucket is scaled without a cap. Example: Common
        /// 80 and Rare 20 with 4 affixes become 64 and 36.
        /// </summary>
        internal static ChanceByQuality WeightedChance(List<ChanceByQuality> items, Func<ChanceByQuality, float> getWeight, System.Random rand)
        {
            var context = LocalScope<RollContext>.Current;
            if (context == null) return Game.RandomBasedOnWeight(items, getWeight, rand);
            return Game.RandomBasedOnWeight(items, item => AffixCurve.Weight((LootRank)item.rarity, getWeight(item), context.Affixes), rand);
        }
    }

    internal static class NativePatches
    {
        /// <summary>
        /// Install refuses to run unless the game assembly's module version id equals this value.
        /// </summary>
        static readonly Guid SupportedMvid = new Guid("f22b3897-820d-40a9-947c-d30f21940690");
        sealed class Entry
        {
            internal readonly System.Reflection.MethodInfo Original, Prefix, Postfix, Transpiler, Finalizer;
            internal Entry(System.Reflection.MethodInfo method, System.Reflection.MethodInfo prefix = null, System.Reflection.MethodInfo postfix = null, System.Reflection.MethodInfo transpiler = null, System.Reflection.MethodInfo finalizer = null)
            { Original = method; Prefix = prefix; Postfix = postfix; Transpiler = transpiler; Finalizer = finalizer; }
        }
        /// <summary>
        /// Resolves a declared method by exact parameter types and throws if it is absent, so a
        /// changed signature stops installation instead of patching another overload.
        /// </summary>
        static System.Reflection.MethodInfo Target(Type type, string name, params Type[] arguments) =>
            HarmonyLib.AccessTools.DeclaredMethod(type, name, arguments) ??
                throw new MissingMethodException(type.FullName, name);
        /// <summary>
        /// The hook methods are internal statics, hence the NonPublic lookup; a missing one throws.
        /// </summary>
        static System.Reflection.MethodInfo Hook(Type type, string name) =>
            type.GetMethod(name, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic) ??
                throw new MissingMethodException(type.FullName, name);
        static HarmonyMethod Wrap(System.Reflection.MethodInfo method) =>
            method == null ? null : new HarmonyMethod(method);

        /// <summary>
        /// Checks the module id, resolves nine targets and rejects unsuitable ones before any patch
        /// is applied. It then patches each target, verifies that Harmony lists every expected hook
        /// under this id, and requires each transpiler to have rewritten exactly one call. Any
        /// throw leaves removal of already-applied patches to Awake.
        /// </summary>
        internal static int Install(HarmonyLib.Harmony harmony)
        {
            if (typeof(GameLogic).Module.ModuleVersionId != SupportedMvid)
                throw new NotSupportedException("Assembly-CSharp fora da build homologada");

            Type battleHooks = typeof(BattleHooks), rarityHooks = typeof(RarityHooks), installer = typeof(NativePatches);
            var entries = new[]
            {
                new Entry(Target(typeof(GameLogic), "InitBattleAndStart"), postfix: Hook(battleHooks, "Started")),
                new Entry(Target(typeof(PostBattleManager), "ExecutePostBattleMenuSequence", typeof(bool), typeof(float), typeof(float), typeof(List<Item>), typeof(List<Character>), typeof(bool), typeof(float)), postfix: Hook(battleHooks, "Result")),
                new Entry(Target(typeof(RoguelikeManager), "AddToSkillSelectionQueue", typeof(Character), typeof(bool), typeof(int), typeof(int), typeof(bool)), Hook(battleHooks, "BeforeEnqueue"), Hook(battleHooks, "AfterEnqueue")),
                new Entry(Target(typeof(RoguelikeManager), "OpenSkillSelectWindow", typeof(CharacterLevelUpInfo), typeof(bool)), Hook(battleHooks, "BeforeWindow"), null, null, Hook(battleHooks, "AfterWindow")),
                new Entry(Target(typeof(RoguelikeManager), "PopulateItemChoices", ChoiceArgs), transpiler: Hook(installer, "PopulateCall")),
                new Entry(Target(typeof(LootTable), "GetGuaranteedWorldLoot", typeof(int), typeof(LootRestrictions), typeof(System.Random), typeof(List<ItemInfo>)), transpiler: Hook(installer, "FallbackCall")),
                new Entry(Target(typeof(PercentageRoller), "GetRollResult", typeof(float), typeof(string)), Hook(rarityHooks, "WorldRoll")),
                new Entry(Target(typeof(PercentageRoller), "GetRollResult", typeof(System.Random), typeof(float), typeof(string)), Hook(rarityHooks, "BeforePersonalRoll"), null, null, Hook(rarityHooks, "AfterPersonalRoll")),
                new Entry(Target(typeof(ItemLootChance), "ChanceAt", typeof(int)), postfix: Hook(rarityHooks, "PersonalChance"))
            };
            // Reject targets without a readable body, with exception handlers or marked as network methods.
            foreach (var entry in entries)
            {
                // A null method body makes the null-conditional yield null, which is not equal to
                // 0, so bodiless methods are rejected as well.
                if (entry.Original.GetMethodBody()?.ExceptionHandlingClauses.Count != 0 ||
                    entry.Original.GetCustomAttributesData().Any(attr => attr.AttributeType.Name == "NetworkMethodAttribute"))
                    throw new NotSupportedException("alvo nativo inseguro: " + entry.Original);
            }
            // Reset before patching because the two transpilers set these counters while
            // Harmony.Patch runs them.
            populatedRewrites = fallbackRewrites = 0;
            foreach (var entry in entries)
            {
                harmony.Patch(entry.Original, Wrap(entry.Prefix), Wrap(entry.Postfix), Wrap(entry.Transpiler), Wrap(entry.Finalizer));
                var info = Harmony.GetPatchInfo(entry.Original);
                // Every non-null hook must appear among the method's patches with this Harmony id
                // and the same method. Null hooks count as attached.
                if (info == null || !Attached(info.Prefixes, harmony.Id, entry.Prefix) ||
                    !Attached(info.Postfixes, harmony.Id, entry.Postfix) ||
                    !Attached(info.Transpilers, harmony.Id, entry.Transpiler) ||
                    !Attached(info.Finalizers, harmony.Id, entry.Finalizer))
                    throw new InvalidOperationException("gancho ausente: " + entry.Original);
            }
            // A count still at zero means that transpiler never ran its rewrite.
            if (populatedRewrites != 1 || fallbackRewrites != 1) throw new InvalidOperationException("chamadas de recompensa nao confirmadas");
            return entries.Length;
        }

        static bool Attached(IEnumerable<Patch> patches, string owner, System.Reflection.MethodInfo expected) =>
            expected == null || patches.Any(p => p.owner == owner && p.PatchMethod.Equals(expected));

        /// <summary>
        /// These statics resolve the first time NativePatches is used, so a missing target surfaces
        /// as an exception from Install and is caught in Awake.
        /// </summary>
        static readonly Type[] ChoiceArgs = { typeof(int), typeof(Character), typeof(CharacterInfo) };
        static readonly System.Reflection.MethodInfo NativeChoices = Target(typeof(RoguelikeManager), "GetItemChoices", ChoiceArgs);
        /// <summary>
        /// Selects the generic RandomBasedOnWeight with one type parameter, closed over
        /// ChanceByQuality, whose parameters are exactly a list, a weight function and a Random.
        /// Single throws if none or several fit.
        /// </summary>
        static readonly System.Reflection.MethodInfo NativeWeighted = typeof(Game)
            .GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .Where(method => method.Name == "RandomBasedOnWeight" && method.IsGenericMethodDefinition && method.GetGenericArguments().Length == 1)
            .Select(method => method.MakeGenericMethod(typeof(ChanceByQuality)))
            .Single(method => method.GetParameters().Select(p => p.ParameterType)
                .SequenceEqual(new[] { typeof(List<ChanceByQuality>), typeof(Func<ChanceByQuality, float>), typeof(System.Random) }));
        static int populatedRewrites, fallbackRewrites;

        internal static IEnumerable<HarmonyLib.CodeInstruction> PopulateCall(IEnumerable<HarmonyLib.CodeInstruction> instructions) =>
            Replace(instructions, NativeChoices, Hook(typeof(RarityHooks), "ItemChoices"), out populatedRewrites);

        internal static IEnumerable<HarmonyLib.CodeInstruction> FallbackCall(IEnumerable<HarmonyLib.CodeInstruction> instructions) =>
            Replace(instructions, NativeWeighted, Hook(typeof(RarityHooks), "WeightedChance"), out fallbackRewrites);

        static List<HarmonyLib.CodeInstruction> Replace(IEnumerable<HarmonyLib.CodeInstruction> instructions,
            System.Reflection.MethodInfo from, System.Reflection.MethodInfo to, out int count)
        {
            count = 0;
            var code = instructions.ToList();
            // A Callvirt to the target still counts as a match and then fails the checks below, so
            // only direct calls are ever rewritten.
            var matches = code.Where(i => (i.opcode == System.Reflection.Emit.OpCodes.Call || i.opcode == System.Reflection.Emit.OpCodes.Callvirt) && Equals(i.operand, from)).ToArray();
            var fromArgs = from.GetParameters().Select(p => p.ParameterType);
            // For an instance target the receiver becomes the first argument, so the static hook
            // must take the declaring type first, as ItemChoices takes RoguelikeManager.
            if (!from.IsStatic) fromArgs = new[] { from.DeclaringType }.Concat(fromArgs);
            // Exactly one unlabelled direct call outside any block, whose full
            // argument list and return type match the static hook.
            if (matches.Length != 1 || matches[0].opcode != System.Reflection.Emit.OpCodes.Call
                || matches[0].labels.Count != 0
                || matches[0].blocks.Count != 0 || !to.IsStatic
                || !fromArgs.SequenceEqual(to.GetParameters().Select(p => p.ParameterType))
                || from.ReturnType != to.ReturnType)
                throw new NotSupportedException("forma da chamada mudou: " + from);
            // Only the operand changes. The opcode, labels and stack layout stay the same, which
            // is why the argument lists and return types must match exactly.
            matches[0].operand = to;
            count = 1;
            return code;
        }
    }
}
