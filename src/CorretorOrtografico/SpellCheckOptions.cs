/*
 * Holds the shared on/off switch for spell checking and an event that passes status messages, each
 * flagged as important or not, to subscribers.
 */
using System;

namespace CorretorOrtografico
{
    public sealed class SpellCheckOptions
    {
        public bool Enabled { get; set; }
        public event Action<string, bool> Notification;

        public SpellCheckOptions()
        {
            Enabled = true;
        }

        internal void Notify(string message, bool important)
        {
            if (Notification != null) Notification(message, important);
        }
    }
}
