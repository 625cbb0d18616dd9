// Stand-in for the Unity engine's player loop. Whoever plays the host calls RunFrame once a
// frame: every enabled behaviour of every active GameObject gets Start once, before its first
// Update, then Update; then the running coroutines advance. Clear empties the scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static int frame;

        public static void RunFrame(float deltaTime)
        {
            frame++;
            Time.deltaTime = deltaTime;

            foreach (var behaviour in Behaviours())
            {
                if (IsRunning(behaviour) && !behaviour.started)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
            }

            foreach (var behaviour in Behaviours())
            {
                if (IsRunning(behaviour) && behaviour.started) Call(behaviour, "Update");
            }

            foreach (var coroutine in coroutines.ToArray())
            {
                var current = coroutine.routine.Current;
                var www = current as WWW;
                if (coroutine.frame < frame && (current == null || (www != null && www.isDone))) Step(coroutine);
            }
        }

        public static void Clear()
        {
            gameObjects.Clear();
            coroutines.Clear();
        }

        internal static Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        internal static void StopCoroutine(Coroutine coroutine)
        {
            coroutine.done = true;
            coroutines.Remove(coroutine);
        }

        /// Runs the coroutine up to its next yield. One that waits for another coroutine is
        /// resumed at once when that one ends.
        private static void Step(Coroutine coroutine)
        {
            if (coroutine.done) return;
            coroutine.frame = frame;

            bool running;
            try
            {
                running = coroutine.routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                running = false;
            }

            if (!running)
            {
                StopCoroutine(coroutine);
                foreach (var waiter in coroutine.waiters) Step(waiter);
                return;
            }

            var awaited = coroutine.routine.Current as Coroutine;
            if (awaited == null) return;
            if (awaited.done) Step(coroutine);
            else awaited.waiters.Add(coroutine);
        }

        private static List<MonoBehaviour> Behaviours()
        {
            return gameObjects.SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList();
        }

        private static bool IsRunning(MonoBehaviour behaviour)
        {
            return behaviour.enabled && behaviour.gameObject.activeSelf && behaviour.gameObject.components.Contains(behaviour);
        }

        /// Finds the message by name as the engine does: private ones and those declared on a
        /// base class included.
        private static void Call(MonoBehaviour behaviour, string message)
        {
            for (var type = behaviour.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;

                try
                {
                    method.Invoke(behaviour, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogError(e.InnerException);
                }

                return;
            }
        }
    }
}
