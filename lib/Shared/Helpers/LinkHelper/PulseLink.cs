using System;

namespace Melretro.Newsfeed.Shared.Helpers.LinkHelper
{
    /// <summary>What a desktop link opens.</summary>
    public enum ActionType
    {
        /// <summary>A newsfeed story.</summary>
        Pulse = 1
    }

    /// <summary>A link that opens an item in the desktop console of a host.</summary>
    public class PulseLink
    {
        public PulseLink(string host, string target, ActionType action, int id)
        {
            Url = string.Format("melretro://{0}/{1}/{2}/{3}",
                Uri.EscapeDataString(host), Uri.EscapeDataString(target), action.ToString().ToLowerInvariant(), id);
        }

        public string Url { get; private set; }
    }
}
