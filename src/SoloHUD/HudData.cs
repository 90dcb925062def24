/*
 * Builds a snapshot of the current run for the HUD: loot totals, monster groups, map blips for
 * monsters and players, haul progress and diagnostic flags. Refresh is the only entry point. It
 * resets the totals and lists, scans every valuable, and adds a cart-banked amount read by
 * reflection from another assembly. Only when the game reports a level does it also fill the local
 * position, monsters, players and haul. Callers read the public fields after Refresh; if it
 * throws, InLevel is false and DiagError holds the message.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SoloHUD
{
    internal class HudData
    {
        public bool InLevel;
        public int TotalMapValue;
        public int LooseValue;      // valuables not in the cart (matches in-game monitors)
        public int RoomValue;       // valuables in the rooms you're standing in (0 = rooms unknown)

        // Cart-banked bonus from SoloHost, read via reflection: we never touch
        // SoloHost's extraction code, we only READ a number it already exposes.
        private static FieldInfo _bankedField;
        /// <summary>
        /// Guards the reflection search so it runs at most once per process, whether or not it
        /// finds the field.
        /// </summary>
        private static bool _bankedLookupDone;

        private static float CartBankedValue()
        {
            if (!_bankedLookupDone)
            {
                // Set before the search, so a throw during scanning still counts as done and is
                // never retried; _bankedField then stays null.
                _bankedLookupDone = true;
                try
                {
                    Type t = null;
                    // Every loaded assembly is checked for the full type name, and the first match
                    // wins.
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        t = asm.GetType("SoloHost.CartDimension");
                        if (t != null) break;
                    }
                    if (t != null)
                        _bankedField = t.GetField("BankedTotalMirror",
                            BindingFlags.Static | BindingFlags.Public);
                    Plugin.Log.LogInfo(_bankedField != null
                        ? "[SoloHUD] Cart-banked value will be included in map value."
                        : "[SoloHUD] SoloHost cart banking not found - map value is valuables only.");
                }
                catch { _bankedField = null; }
            }
            // The unboxing cast only succeeds when the field holds a float; any other type or a
            // failed read yields 0, so the map value falls back to valuables only.
            try { return _bankedField != null ? (float)_bankedField.GetValue(null) : 0f; }
            catch { return 0f; }
        }

        public int ExtractionGoal;
        public int CurrentHaul;

        public readonly List<MonsterGroup> Monsters = new List<MonsterGroup>();

        public readonly List<Blip> MonsterBlips = new List<Blip>();
        public readonly List<Blip> PlayerBlips = new List<Blip>();

        // Local and spectated player
        public Vector3 LocalPos;
        public bool FollowingDeathHead; // true while showing a dead player's spot
        public bool HasLocal;

        // Diagnostics: why the HUD is/isn't showing.
        public bool DiagRunManagerNull;
        public bool DiagPlayerAvatarNull;
        public bool DiagEnemyDirectorNull;
        public bool DiagRunIsLevel;
        public int RawValuableCount;
        public int RawEnemyCount;
        public int RawPlayerCount;
        public string DiagError;

        /// <summary>
        /// Caps monster blips only; player blips are not limited.
        /// </summary>
        private const int MaxBlips = 80;

        /// <summary>
        /// Per-level fields such as LocalPos and the Raw counts are only overwritten when their
        /// step is reached, so they can keep values from an earlier call.
        /// </summary>
        public void Refresh()
        {
            Monsters.Clear();
            MonsterBlips.Clear();
            PlayerBlips.Clear();
            TotalMapValue = 0;
            LooseValue = 0;
            RoomValue = 0;
            ExtractionGoal = 0;
            CurrentHaul = 0;
            HasLocal = false;
            InLevel = false;
            DiagError = null;

            try
            {
                DiagRunManagerNull = RunManager.instance == null;
                DiagPlayerAvatarNull = PlayerAvatar.instance == null;
                DiagEnemyDirectorNull = EnemyDirector.instance == null;

                // Raw counts first - independent of RunIsLevel
                var allValuables = UnityEngine.Object.FindObjectsOfType<ValuableObject>();
                // Counted before the level check so diagnostics still show a number in the lobby
                // or shop.
                RawValuableCount = allValuables.Length;

                // Loot: total on the map + what's still loose (not stored in the cart)
                float totalAll = 0f, looseVal = 0f, roomVal = 0f;

                // Carted items: read the game's own banked list (item objects stay
                // active in the cart, so a physGrabObject.inCart check alone would
                // make the loose total go BACKWARDS as you pile stuff in)
                var inCart = new HashSet<GameObject>();
                // Copied into a HashSet so each valuable's cart check is a constant-time lookup
                // instead of a list scan.
                var bankedList = RoundDirector.instance != null ? RoundDirector.instance.dollarHaulList : null;
                if (bankedList != null)
                    foreach (var go in bankedList)
                        if (go != null) inCart.Add(go);

                var myRooms = MyRooms();
                foreach (var v in allValuables)
                {
                    if (v == null) continue;
                    float val = v.dollarValueCurrent;
                    totalAll += val;
                    PhysGrabObjectImpactDetector detector = v.physGrabObject != null ? v.physGrabObject.impactDetector : null;
                    // An item counts as carted if either its impact detector flags it or the haul
                    // list contains it. A 1200 item in the haul list adds 1200 to the map total
                    // but nothing to the loose total.
                    bool carted = (detector != null && detector.inCart)
                                  || inCart.Contains(v.gameObject);
                    if (!carted) looseVal += val;
                    // myRooms is null without an avatar or room check, and RoomValue then stays 0.
                    if (myRooms != null && SharesRoom(v.roomVolumeCheck, myRooms))
                        roomVal += val;
                }
                // Rounded once after summing, so three items of 100.4 give 301 rather than 300.
                LooseValue = Mathf.RoundToInt(looseVal);
                RoomValue = Mathf.RoundToInt(roomVal);

                // In-level detection uses the game's own RunIsLevel() check.
                TotalMapValue = Mathf.RoundToInt(totalAll + CartBankedValue());
                RawEnemyCount = !DiagEnemyDirectorNull && EnemyDirector.instance.enemiesSpawned != null
                    ? EnemyDirector.instance.enemiesSpawned.Count : 0;
                var gdRef = GameDirector.instance;
                RawPlayerCount = gdRef != null && gdRef.PlayerList != null ? gdRef.PlayerList.Count : 0;
                if (!DiagRunManagerNull)
                {
                    // Wrapped separately so a failing RunIsLevel records DiagError without losing
                    // the totals; the false flag then triggers the early return below.
                    try { DiagRunIsLevel = SemiFunc.RunIsLevel(); }
                    catch (Exception e) { DiagRunIsLevel = false; DiagError = "RunIsLevel: " + e.Message; }
                }
                else DiagRunIsLevel = false;

                // Not inside a level (lobby/shop/menu): totals above still show,
                // the per-level panels (monsters/players) stay hidden.
                if (DiagRunManagerNull || DiagPlayerAvatarNull || !DiagRunIsLevel) return;
                // Reached only when the run manager and avatar exist and RunIsLevel is true.
                InLevel = true;

                LocalPos = LocalViewPosition(PlayerAvatar.instance);
                HasLocal = true;

                RefreshMonsters();
                RefreshPlayers();

                var round = RoundDirector.instance;
                if (round != null)
                {
                    CurrentHaul = round.currentHaul;
                    ExtractionGoal = round.haulGoal;
                }
            }
            catch (Exception e)
            {
                // A throw partway through can leave lists partly filled, but InLevel false keeps
                // the per-level panels hidden.
                InLevel = false;
                DiagError = e.GetType().Name + ": " + e.Message;
                Plugin.Log.LogWarning("SoloHUD scan error: " + DiagError);
            }
        }

        /// <summary>Rooms you're in: your physical room check, or the dead player's body if you're dead.</summary>
        private static List<RoomVolume> MyRooms()
        {
            PlayerAvatar me = PlayerAvatar.instance;
            if (me == null) return null;
            var check = me.RoomVolumeCheck;
            // While the player is disabled or dead, rooms come from the death head's room check,
            // so RoomValue follows the body.
            if ((me.isDisabled || me.deadSet) && me.playerDeathHead != null
                && me.playerDeathHead.physGrabObject != null
                && me.playerDeathHead.physGrabObject.roomVolumeCheck != null)
                check = me.playerDeathHead.physGrabObject.roomVolumeCheck;
            return check != null ? check.CurrentRooms : null;
        }

        private static bool SharesRoom(RoomVolumeCheck check, List<RoomVolume> rooms)
        {
            // An empty room list never matches, so nothing is added to the room value.
            if (check == null || check.CurrentRooms == null || rooms.Count == 0) return false;
            foreach (var r in check.CurrentRooms)
                if (r != null && rooms.Contains(r)) return true;
            return false;
        }

        /// <summary>Where the local player's view is: their avatar normally, their corpse while dead.</summary>
        private Vector3 LocalViewPosition(PlayerAvatar me)
        {
            // Reset on every call and set true only when a dead player still has a death head.
            FollowingDeathHead = false;
            if (me == null) return Vector3.zero;

            bool dead = me.isDisabled || me.deadSet;
            PlayerDeathHead head = me.playerDeathHead;
            if (dead && head != null)
            {
                PhysGrabObject pgo = head.physGrabObject;
                FollowingDeathHead = true;
                // Prefers the head's physics object position and falls back to the head's own
                // transform.
                return pgo != null ? pgo.transform.position : head.transform.position;
            }
            return me.transform.position;
        }

        private void RefreshMonsters()
        {
            EnemyDirector ed = EnemyDirector.instance;
            if (ed == null || ed.enemiesSpawned == null) return;

            // Entries share a group by name, and null or empty names merge into Unknown. A group
            // keeps the difficulty of its first entry.
            var groups = new Dictionary<string, MonsterGroup>();
            foreach (var p in ed.enemiesSpawned)
            {
                if (p == null) continue;
                string key = string.IsNullOrEmpty(p.enemyName) ? "Unknown" : p.enemyName;
                if (!groups.TryGetValue(key, out var g))
                {
                    g = new MonsterGroup { Name = key, Difficulty = p.difficulty };
                    groups[key] = g;
                    Monsters.Add(g);
                }
                g.Total++;
                // Every entry adds to Total, but only spawned ones add to Active: three entries
                // with one spawned give Total 3, Active 1.
                if (p.Spawned) g.Active++;

                // Once MaxBlips is reached, later monsters still count in their groups but get no
                // blip.
                if (p.Spawned && p.Enemy != null && MonsterBlips.Count < MaxBlips)
                    MonsterBlips.Add(new Blip
                    {
                        WorldPos = p.Enemy.transform.position,
                        Color = DifficultyColor(p.difficulty)
                    });
            }
            // Hardest difficulty first, then the larger group. Groups equal on both have no fixed
            // order, since List.Sort is unstable.
            Monsters.Sort((a, b) =>
            {
                int c = b.Difficulty.CompareTo(a.Difficulty);
                return c != 0 ? c : b.Total.CompareTo(a.Total);
            });
        }

        private void RefreshPlayers()
        {
            GameDirector gd = GameDirector.instance;
            if (gd == null || gd.PlayerList == null) return;

            foreach (var pa in gd.PlayerList)
            {
                // Disabled players get no blip. A dead player who is not disabled shows grey, even
                // the local one, because deadSet is checked first.
                if (pa == null || pa.isDisabled) continue;
                Color c = pa.deadSet ? new Color(0.6f, 0.6f, 0.6f)
                        : pa.isLocal ? new Color(0.3f, 1.0f, 0.4f)
                        : new Color(0.35f, 0.8f, 1.0f);
                PlayerBlips.Add(new Blip { WorldPos = pa.transform.position, Color = c });
            }
        }

        /// <summary>
        /// Difficulty2 is orange, Difficulty3 red, and any other value yellow.
        /// </summary>
        internal static Color DifficultyColor(EnemyParent.Difficulty d)
        {
            switch (d)
            {
                case EnemyParent.Difficulty.Difficulty2: return new Color(1.0f, 0.6f, 0.1f);
                case EnemyParent.Difficulty.Difficulty3: return new Color(1.0f, 0.25f, 0.2f);
                default: return new Color(1.0f, 0.9f, 0.2f);
            }
        }
    }
}
