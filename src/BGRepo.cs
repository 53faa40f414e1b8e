using System;

namespace BansheeGz.BGDatabase
{
    /// <summary>Database; its metas reach their change events through it</summary>
    public class BGRepo
    {
        /// <summary>repo events</summary>
        public BGRepoEvents Events { get; } = new BGRepoEvents();
    }

    /// <summary>Repo events; firing is gated by On</summary>
    public class BGRepoEvents
    {
        /// <summary>when false, no event is fired</summary>
        public bool On { get; set; } = true;

        /// <summary>a field value was set (field, entity index)</summary>
        public event Action<BGField, int> FieldChanged;

        /// <summary>fire FieldChanged, if events are on</summary>
        public void FireFieldChanged(BGField field, int entityIndex)
        {
            if (On) FieldChanged?.Invoke(field, entityIndex);
        }
    }
}
