/*
 * Holds the state of the agent's multi-step jobs and the step enums for harvesting, planting and
 * portal use. These types carry data only. A load job nests a TransferJob and a StationJob. A
 * store job walks its StorePlans by Index, and each plan walks its own storage targets by Next.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMCP
{
    internal static partial class Actions
    {
        /// <summary>
        /// Keeps two error and detail pairs, one for pull failures and one for the job failing as a
        /// whole, while Source indexes the container list.
        /// </summary>
        private sealed class LoadJob : Job
        {
            public string Item;
            public bool Resolved;
            public string Error;
            public string Body;
            public string ItemName;
            public MonoBehaviour Station;
            public ZDO Zdo;
            public string StationId;
            public string StationPrefab;
            public string StationName;
            public string Input;
            public List<Container> Sources;
            public int Source;
            public TransferJob Transfer;
            public StationJob Feed;
            public bool InventoryFull;
            public int Loaded;
            public int PulledTotal;
            public string PullError;
            public string PullDetail;
            public string FailError;
            public string FailDetail;
            /// <summary>
            /// A list rather than a dictionary, so the same item can appear in more than one entry,
            /// in the order it was added.
            /// </summary>
            public readonly List<KeyValuePair<string, int>> Pulled = new List<KeyValuePair<string, int>>();
        }

        private sealed class StationAction
        {
            public string Name;
            public Interactable Part;
            public string FixedItem;
            /// <summary>
            /// Level and Blocked are delegates, so each call reads the current value rather than
            /// one fixed when the action was built.
            /// </summary>
            public Func<float> Level;
            public Func<string> Blocked;
            public float Interval = 0.25f;
        }

        private sealed class StationJob : Job
        {
            public string Id;
            public Vector3? Point;
            public bool Collect;
            public bool Fuel;
            public string Item;
            public int Amount;
            public int TimeoutMs;
            public bool Resolved;
            public string Error;
            public string Body;
            public GameObject Root;
            public StationAction Action;
            public int Presses;
            public bool Waiting;
            public float LevelBefore;
            public long PressedAtMs;
            /// <summary>
            /// Starting at -10 means that, at any game time of zero or more, the gap since
            /// LastPress already exceeds the default 0.25 s Interval.
            /// </summary>
            public float LastPress = -10f;
            public readonly List<string> Messages = new List<string>();
            /// <summary>
            /// Keys ignore case, so "Wood" and "wood" add to one count.
            /// </summary>
            public readonly Dictionary<string, int> Used = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }

        private sealed class StorePlan
        {
            public string Item;
            public string Name;
            public List<Storage.Candidate> Targets;
            public int Next;
            public bool Full;
            public bool InUse;
            public string Fail;
            public string KeptReason;
            public readonly List<KeyValuePair<Storage.Candidate, int>> Moved = new List<KeyValuePair<Storage.Candidate, int>>();
            /// <summary>
            /// Starts at -1, which no real count can equal, so it marks that no kept amount has
            /// been set yet.
            /// </summary>
            public int Kept = -1;
        }

        private sealed class StoreJob : Job
        {
            public bool All;
            public List<string> Requested;
            public bool Resolved;
            public string Error;
            public string Body;
            public List<StorePlan> Plans;
            public int Index;
            public TransferJob Transfer;
            public Storage.Candidate TransferTarget;
        }

        /// <summary>
        /// Enum values follow declaration order from 0, so Resolve is 0 in all three step enums.
        /// </summary>
        private enum HarvestStep
        {
            Resolve,
            Next,
            Walk,
            Pick,
            Confirm,
        }

        private enum PlantStep
        {
            Resolve,
            Equip,
            Next,
            Walk,
            Aim,
            AwaitGhost,
            Confirm,
            Rest,
        }

        private enum PortalStep
        {
            Resolve,
            Approach,
            Enter,
            WaitStart,
            WaitEnd,
        }
    }
}
