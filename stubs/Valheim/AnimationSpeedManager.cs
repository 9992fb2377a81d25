// Stand-in for AnimationSpeedManager, the helper mods copy in to chain animation speed handlers; written from its callers.
using System.Collections.Generic;

/// <summary>Registered handlers change a character's animation speed, highest priority first.</summary>
public static class AnimationSpeedManager
{
    public delegate double Handler(Character character, double speed);

    private static readonly List<KeyValuePair<int, Handler>> s_handlers = new List<KeyValuePair<int, Handler>>();

    /// <summary>Adds a handler; higher priorities run first, equal ones in the order added.</summary>
    public static void Add(Handler handler, int priority)
    {
        int index = s_handlers.FindIndex(h => h.Key < priority);
        s_handlers.Insert(index < 0 ? s_handlers.Count : index, new KeyValuePair<int, Handler>(priority, handler));
    }

    /// <summary>Runs every handler on the speed in turn and returns the result.</summary>
    public static double Apply(Character character, double speed)
    {
        foreach (KeyValuePair<int, Handler> handler in s_handlers)
        {
            speed = handler.Value(character, speed);
        }
        return speed;
    }
}
