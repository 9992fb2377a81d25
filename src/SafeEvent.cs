/*
 * Invokes a multicast Action one subscriber at a time, each inside its own try/catch. An exception
 * is logged with the event name and full exception text, and the remaining subscribers still run.
 * Three overloads cover one to three arguments.
 */
using System;

namespace bossadd
{
    /// <summary>
    /// 한 구독자가 예외를 던져도 같은 이벤트의 다른 구독자와 호출자 흐름이 끊기지 않도록,
    /// 구독자별로 예외를 로그에 남기고 계속 진행하는 공통 호출부. 인자 1·2·3개 오버로드.
    /// </summary>
    internal static class SafeEvent
    {
        public static void Invoke<T1>(Action<T1> evt, T1 a1, string eventName)
        {
            if (evt == null) return;
            // GetInvocationList takes a snapshot at call time, so subscribers added or removed by
            // a handler only affect later invocations. A null event, meaning no subscribers, has
            // already returned above.
            foreach (Delegate d in evt.GetInvocationList())
            {
                try { ((Action<T1>)d)(a1); }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"[BossAdd:이벤트] '{eventName}' 구독자 처리 중 예외(다른 구독자·호출자에는 영향 없음) — {e}");
                }
            }
        }

        public static void Invoke<T1, T2>(Action<T1, T2> evt, T1 a1, T2 a2, string eventName)
        {
            if (evt == null) return;
            foreach (Delegate d in evt.GetInvocationList())
            {
                try { ((Action<T1, T2>)d)(a1, a2); }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"[BossAdd:이벤트] '{eventName}' 구독자 처리 중 예외(다른 구독자·호출자에는 영향 없음) — {e}");
                }
            }
        }

        public static void Invoke<T1, T2, T3>(Action<T1, T2, T3> evt, T1 a1, T2 a2, T3 a3, string eventName)
        {
            if (evt == null) return;
            foreach (Delegate d in evt.GetInvocationList())
            {
                try { ((Action<T1, T2, T3>)d)(a1, a2, a3); }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"[BossAdd:이벤트] '{eventName}' 구독자 처리 중 예외(다른 구독자·호출자에는 영향 없음) — {e}");
                }
            }
        }
    }
}
