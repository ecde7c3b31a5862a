// Stand-in for UnboundLib's game modes: the hook registry and runner, hook names, the game-mode handler.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace UnboundLib.GameModes
{
    public static class GameModeHooks
    {
        public const string HookGameStart = "GameStart", HookGameEnd = "GameEnd", HookPointStart = "PointStart",
            HookPointEnd = "PointEnd", HookPickStart = "PickStart";
    }

    public interface IGameModeHandler
    {
        string Name { get; }
        MonoBehaviour GameMode { get; }
        bool AllowTeams { get; }
        void SetActive(bool active);
        void PlayerLeft(Player leftPlayer);
    }

    // A base for a game mode's handler: the mode is the behaviour on its own GameObject.
    public abstract class GameModeHandler : IGameModeHandler
    {
        public string Name { get; }
        public MonoBehaviour GameMode { get; }
        public bool AllowTeams { get; }
        protected GameModeHandler(string name, MonoBehaviour gameMode, bool allowTeams) { Name = name; GameMode = gameMode; AllowTeams = allowTeams; }
        public virtual void SetActive(bool active) => GameMode.gameObject.SetActive(active);
        public abstract void PlayerLeft(Player leftPlayer);
    }

    // One registered hook; Identifier names the assembly that registered it.
    public class GameModeHook
    {
        public string Identifier { get; }
        public int Priority { get; }
        public Func<IGameModeHandler, IEnumerator> Action { get; }
        public GameModeHook(Func<IGameModeHandler, IEnumerator> action, int priority)
        {
            Action = action; Priority = priority;
            Identifier = action?.Method.DeclaringType?.Assembly.GetName().Name ?? "?";
        }
    }

    public static class GameModeManager
    {
        public const int DefaultPriority = 400;
        static readonly Dictionary<string, List<GameModeHook>> hooks = new Dictionary<string, List<GameModeHook>>();

        // The active game mode; null when none is. The game mode sets it.
        public static IGameModeHandler CurrentHandler { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddHook(string key, Func<IGameModeHandler, IEnumerator> action) => Add(key, action, DefaultPriority);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddHook(string key, Func<IGameModeHandler, IEnumerator> action, int priority) => Add(key, action, priority);

        static void Add(string key, Func<IGameModeHandler, IEnumerator> action, int priority)
        {
            if (action == null) return;
            if (!hooks.TryGetValue(key, out var list)) hooks[key] = list = new List<GameModeHook>();
            list.Add(new GameModeHook(action, priority));
        }

        public static void RemoveHook(string key, Func<IGameModeHandler, IEnumerator> action) { if (hooks.TryGetValue(key, out var l)) l.RemoveAll(h => h.Action == action); }

        public static IReadOnlyList<GameModeHook> GetHooks(string key) => hooks.TryGetValue(key, out var l) ? l : new List<GameModeHook>();

        // Runs the key's hooks, highest priority first (registration order among equals), each to its end.
        public static IEnumerator TriggerHook(string key)
        {
            foreach (var hook in GetHooks(key).OrderByDescending(h => h.Priority).ToList())
                yield return ErrorTolerantHook(key, hook, CurrentHandler);
        }

        // Runs one hook; an error from it (a null routine included) is logged and the game goes on.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerator ErrorTolerantHook(string key, GameModeHook hook, IGameModeHandler handler)
        {
            var stack = new Stack<IEnumerator>();
            Exception error = null;
            try
            {
                var routine = hook.Action(handler);
                if (routine == null) throw new NullReferenceException("the hook returned no routine");
                stack.Push(routine);
            }
            catch (Exception e) { error = e; }
            while (error == null && stack.Count > 0)
            {
                object current = null;
                bool more = false;
                try { more = stack.Peek().MoveNext(); if (more) current = stack.Peek().Current; }
                catch (Exception e) { error = e; break; }
                if (!more) stack.Pop();
                else if (current is IEnumerator nested) stack.Push(nested);
                else yield return current;
            }
            if (error != null) Debug.LogError($"Error in {key} hook from {hook.Identifier}: {error}");
        }
    }
}
