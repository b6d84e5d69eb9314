/*
 * Runs actions a given number of game seconds later. Run creates one persistent hidden object
 * carrying this component the first time it is needed, then adds a (due time, action) pair to its
 * list. FixedUpdate fires each pair whose time has come.
 */
namespace PainMod
{
    public sealed class Delay : UnityEngine.MonoBehaviour
    {
        private static Delay inst;

        public static void Run(float after, System.Action a)
        {
            if (!inst)
            {
                var g = new UnityEngine.GameObject("PainDelay");
                UnityEngine.Object.DontDestroyOnLoad(g);
                inst = g.AddComponent<Delay>();
            }
            inst.queue.Add(new System.Collections.Generic.KeyValuePair<float, System.Action>(
                UnityEngine.Time.time + after, a));
        }
        private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<float, System.Action>> queue
            = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<float, System.Action>>();
        private void FixedUpdate()
        {
            // Walks backward so that RemoveAt does not shift entries still to be visited. Actions
            // queued by a callback land beyond i and wait for the next tick.
            for (var i = queue.Count - 1; i >= 0; i--)
            {
                if (UnityEngine.Time.time < queue[i].Key) continue;
                var act = queue[i].Value;
                queue.RemoveAt(i);
                try { act(); }
                catch (System.Exception e) { Plugin.Log.LogWarning("PAIN_DELAY " + e.Message); }
            }
        }
    }
}
