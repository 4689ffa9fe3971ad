// Stand-in-only frame runner for the engine: Engine.Step runs one frame in Unity's order (trigger entries after each fixed step); Reset clears the scene for tests.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Engine
    {
        public static readonly List<Exception> Exceptions = new();
        static double fixedAccum;

        // Script exceptions are logged and the frame goes on, as in Unity.
        internal static void Report(Exception e) { Exceptions.Add(e); System.Console.Error.WriteLine(e); }

        public static void Run(int frames, float deltaTime = 0.02f) { for (int i = 0; i < frames; i++) Step(deltaTime); }

        public static void Step(float deltaTime = 0.02f)
        {
            Time.BeginFrame(deltaTime);
            StartPass();
            fixedAccum += Time.deltaTime;
            // At most 20 fixed steps run per frame here, whereas Unity bounds catch-up through
            // Time.maximumDeltaTime, so a long frame can give a different FixedUpdate count than
            // Unity.
            for (int n = 0; Time.fixedDeltaTime > 0 && fixedAccum >= Time.fixedDeltaTime - 1e-6 && n < 20; n++)
            {
                fixedAccum -= Time.fixedDeltaTime;
                Time.BeginFixed();
                try { Run("FixedUpdate"); Physics.SendTriggerEnters(); } finally { Time.inFixed = false; }
            }
            StartPass();
            Run("Update");
            MonoBehaviour.RunInvokes();
            Coroutine.RunAll();
            Run("LateUpdate");
            IMGUI.Pass(() => { foreach (var c in Live()) if (c.enabledCalled && !c.destroyed) c.Send("OnGUI"); });
            Object.ProcessDestroys();
            Input.EndFrame();
        }

        static Component[] Live() { Component.scripted.RemoveAll(c => c.destroyed); return Component.scripted.ToArray(); }
        static void StartPass()
        {
            foreach (var c in Live())
                if (c.enabledCalled && !c.started && !c.destroyed)
                {
                    c.started = true;
                    if (c.Send("Start") is System.Collections.IEnumerator routine && c is MonoBehaviour mb) mb.StartCoroutine(routine);
                }
        }
        static void Run(string message) { foreach (var c in Live()) if (c.started && c.enabledCalled && !c.destroyed) c.Send(message); }

        public static void Reset()
        {
            foreach (var g in GameObject.all.Where(g => g.transform.par == null).ToArray()) Object.DestroyNow(g);
            GameObject.all.Clear();
            Object.assets.Clear();
            Object.pendingDestroy.Clear();
            Component.scripted.Clear();
            MonoBehaviour.ResetAll();
            Time.Reset();
            Input.Reset();
            Screen.width = 1920; Screen.height = 1080;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            Application.isFocused = true;
            fixedAccum = 0;
            Exceptions.Clear();
        }
    }
}
