// Frame loop for the stand-in engine: advances Time, runs Start/Update/LateUpdate on active enabled behaviours, updates canvases and renders enabled cameras; Reset clears everything for the next test.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class EngineLoop
    {
        /// <summary>
        /// One frame: Time advances, Start runs once for behaviours that are active and enabled
        /// for the first time, then Update and LateUpdate on every active enabled behaviour, then
        /// Canvas.willRenderCanvases (through Canvas.ForceUpdateCanvases), then every enabled
        /// camera on an active object renders in depth order. Lists are snapshots, so behaviours
        /// may create or destroy objects during the frame.
        /// </summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
            foreach (Object item in Object.LiveObjects())
                if (item is MonoBehaviour behaviour) behaviours.Add(behaviour);
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.started || !behaviour.isActiveAndEnabled) continue;
                behaviour.started = true;
                Messages.Send(behaviour, "Start");
            }
            foreach (MonoBehaviour behaviour in behaviours)
                if (behaviour.started && behaviour.isActiveAndEnabled) Messages.Send(behaviour, "Update");
            foreach (MonoBehaviour behaviour in behaviours)
                if (behaviour.started && behaviour.isActiveAndEnabled) Messages.Send(behaviour, "LateUpdate");
            Canvas.ForceUpdateCanvases();
            List<Camera> cameras = new List<Camera>();
            foreach (Object item in Object.LiveObjects())
                if (item is Camera camera && camera.isActiveAndEnabled) cameras.Add(camera);
            // List.Sort is not stable, so equal depths keep creation order through the index.
            List<KeyValuePair<int, Camera>> ordered = new List<KeyValuePair<int, Camera>>();
            for (int index = 0; index < cameras.Count; index++) ordered.Add(new KeyValuePair<int, Camera>(index, cameras[index]));
            ordered.Sort((a, b) => a.Value.depth != b.Value.depth ? a.Value.depth.CompareTo(b.Value.depth) : a.Key.CompareTo(b.Key));
            foreach (KeyValuePair<int, Camera> pair in ordered)
                if (pair.Value.isActiveAndEnabled) pair.Value.Render();
        }

        /// <summary>
        /// Destroys every live object (root GameObjects first, with their hierarchies) and puts
        /// Time back to zero.
        /// </summary>
        public static void Reset()
        {
            foreach (Object item in Object.LiveObjects())
                if (item is GameObject gameObject && !gameObject.destroyed && gameObject.transform != null && gameObject.transform.parentValue == null)
                    Object.DestroyImmediate(gameObject);
            foreach (Object item in Object.LiveObjects())
                if (!item.destroyed) Object.DestroyImmediate(item);
            Time.Reset();
        }
    }
}
