// Stand-in for Wintellect.PowerCollections (the Pulse build): only Pair<TFirst, TSecond>, the one
// type the service uses.
using System;

namespace Wintellect.PowerCollections.Pulse
{
    [Serializable]
    public struct Pair<TFirst, TSecond>
    {
        public TFirst First;
        public TSecond Second;

        public Pair(TFirst first, TSecond second)
        {
            First = first;
            Second = second;
        }
    }
}
