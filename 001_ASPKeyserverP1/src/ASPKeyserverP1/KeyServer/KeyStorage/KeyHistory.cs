/*
 * Describes a recorded change to a stored key: Action names the kind of change, and Item holds one
 * entry with the key, the action, the time, the user and two text snapshots. An entry's properties
 * can be set only through its constructor.
 */
using System;
using System.Web;
using PelreVel;

namespace KeyServer.KeyStorage
{
    public class KeyHistory
    {
        public enum Action
        {
            Upload,
            Update,
            Delete,
            Rollback
        };

        public class Item
        {
            /// <summary>
            /// Nothing is checked here: every argument, null included, is stored exactly as passed.
            /// </summary>
            public Item(PrimaryKey key, Action action, DateTime performedAt, string user, string armorBefore, string armorAfter)
            {
                this.Key = key;
                this.Action = action;
                this.PerformedAt = performedAt;
                this.User = user;
                this.ArmorBefore = armorBefore;
                this.ArmorAfter = armorAfter;
            }

            public PrimaryKey Key { get; private set; }
            public DateTime PerformedAt { get; private set; }
            public Action Action { get; private set; }
            public string User { get; private set; }
            public string ArmorBefore { get; private set; }
            public string ArmorAfter { get; private set; }
        }

        public KeyHistory(string pathToDir)
        {

        }
    }
}
