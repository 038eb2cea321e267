// Stand-in for DOTween, not DOTween itself: only what the game's scripts use. A tween moves its
// transform a little every frame (Engine.Frame steps it) and calls its callback when its time is up.
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    /// <summary>
    /// Moves transforms linearly to a target over a duration, stepped by Engine.Frame, then fires
    /// OnComplete. SetEase is ignored, and a tween with no ease set is linear here, while DOTween
    /// defaults to OutQuad.
    /// </summary>
    public enum Ease
    {
        Linear
    }

    public delegate void TweenCallback();

    public class Tweener
    {
        internal static List<Tweener> tweens = new List<Tweener>();

        private Transform target;
        private Vector3 from;
        private Vector3 to;
        private float duration;
        private float elapsed;
        private TweenCallback onComplete;

        internal Tweener(Transform target, Vector3 to, float duration)
        {
            this.target = target;
            from = target.position;
            this.to = to;
            this.duration = duration;
            tweens.Add(this);
        }

        public Tweener SetEase(Ease ease)
        {
            return this;
        }

        public Tweener OnComplete(TweenCallback action)
        {
            onComplete = action;
            return this;
        }

        internal static void StepAll(float deltaTime)
        {
            foreach (Tweener t in tweens.ToArray())
            {
                t.elapsed += deltaTime;
                float k = t.elapsed >= t.duration ? 1 : t.elapsed / t.duration;
                t.target.position = new Vector3(t.from.x + (t.to.x - t.from.x) * k, t.from.y + (t.to.y - t.from.y) * k,
                    t.from.z + (t.to.z - t.from.z) * k);
                if (k >= 1)
                {
                    tweens.Remove(t);
                    t.onComplete?.Invoke();
                }
            }
        }
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration)
        {
            return new Tweener(target, endValue, duration);
        }
    }
}
