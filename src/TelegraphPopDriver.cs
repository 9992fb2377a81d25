using UnityEngine;

namespace bossadd
{
    /// <summary>
    /// 조준선을 작게(StartScale, 0.1배)에서 1배로 커지며 자연스럽게 등장시키는 범용 스케일
    /// 팝 — GroundTelegraph.ShowLocal의 popDuration에 사용됨.
    /// </summary>
    internal sealed class TelegraphPopDriver : MonoBehaviour
    {
        private const float StartScale = 0.1f;

        private float _duration;
        private float _elapsed;

        public void Init(float duration)
        {
            _duration = Mathf.Max(0.01f, duration);
            // Scale is set in Init so the first frame already appears at 0.1.
            transform.localScale = Vector3.one * StartScale;
        }

        private void Update()
        {
            _elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(_elapsed / _duration);
            // Example: at half of duration the scale is Lerp(0.1, 1, 0.5) = 0.55. Past duration it
            // stays at 1 until the root is destroyed.
            transform.localScale = Vector3.one * Mathf.Lerp(StartScale, 1f, t);
        }
    }
}
