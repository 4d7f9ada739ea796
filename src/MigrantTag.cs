/*
 * Drives one migrating creature along a route shared with its group, keeping the group's progress
 * in the creature's network object (ZDO) so every peer sees the same state. Attach adds the
 * component only to AIs whose ZDO carries the migrant marker, and Init loads group, route, travel
 * settings and progress from that ZDO and registers with MigrantRegistry. Update runs on a
 * quarter-second throttle: non-owners only reread progress, while the owner handles ground
 * snapping, leaving the group or fighting, helping bandmates and copying the leader's progress.
 * Idle returns whether it took over movement; it either leads (waypoint by waypoint in Purposeful
 * or Ranging mode, resting or settling when TravelRules decides) or follows the registry's leader
 * at an offset. Progress fields reach the ZDO through WriteProgress only while this peer owns the
 * object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MigratingCreatures
{
    internal sealed class MigrantTag : MonoBehaviour
    {
        /// <summary>
        /// Seconds between Update checks; Init adds a random start offset below this so creatures
        /// do not all check on the same frame.
        /// </summary>
        private const float CheckInterval = 0.25f;
        /// <summary>
        /// Horizontal distance to a waypoint that counts as arrival; also the shortest forward step
        /// PickRangeTarget samples.
        /// </summary>
        private const float WaypointReach = 10f;
        /// <summary>
        /// Length of one steering hop in Purposeful and the longest forward step PickRangeTarget
        /// samples.
        /// </summary>
        private const float SteerStep = 22f;
        /// <summary>
        /// A follower farther than this from the registry's leader stops following and leads on its
        /// own.
        /// </summary>
        private const float FollowTooFar = 70f;
        /// <summary>
        /// Seconds without getting at least 3 units closer to the current waypoint before Stalled
        /// reports the waypoint as skipped.
        /// </summary>
        private const float StallSeconds = 60f;

        internal BaseAI AI;
        internal Character Character;
        internal bool Alive = true;
        internal bool MigrantFlag = true;

        internal int GroupId;
        internal int MemberIndex;
        /// <summary>
        /// Index of the waypoint being walked to; route[RouteIndex - 1] is the start of the current
        /// leg, so it is never below 1, and a value equal to route.Count means the route is
        /// finished.
        /// </summary>
        internal int RouteIndex = 1;
        internal GroupState State;
        /// <summary>
        /// Game-time seconds (GameTime.NowSeconds) at which a Stopped or Resting state ends.
        /// </summary>
        internal double StateUntil;
        /// <summary>
        /// Point the group wanders around while Stopped or Resting.
        /// </summary>
        internal Vector3 Center;
        internal TravelMode Mode = TravelMode.Ranging;
        /// <summary>
        /// Set once the half-way check on the current leg has run, so the mode can flip at most
        /// once per leg.
        /// </summary>
        internal bool LegSwitched;

        private MonsterAI monster;
        private ZNetView view;
        private List<Vector2> route = new List<Vector2>();
        private int generation;
        private TravelParams travel;
        private float nextCheck;
        private float snapGiveUpAt;
        /// <summary>
        /// Lets BecomeLeader run only when this member switches from following to leading.
        /// </summary>
        private bool wasLeader;
        /// <summary>
        /// Lets Update reload progress from the ZDO when this peer gains ownership.
        /// </summary>
        private bool wasOwner;
        private float nextLeaderMirror;
        /// <summary>
        /// Tracks the fighting state only so the start and end of a fight are each logged once.
        /// </summary>
        private bool fighting;
        /// <summary>
        /// While the travel time window is closed, the leader wanders around holdCenter, captured
        /// when the wait began.
        /// </summary>
        private bool holding;
        private Vector3 holdCenter;
        private Vector3 steerTarget;
        private bool haveSteer;
        private float nextSteerAt;
        /// <summary>
        /// Degrees added to the direct heading after pathing failures; alternates sides and grows
        /// with steerFailures.
        /// </summary>
        private float steerBias;
        private int steerFailures;
        private float nextFailureCountAt;
        /// <summary>
        /// Until this time, Purposeful walks straight at the waypoint without pathfinding.
        /// </summary>
        private float directUntil;
        private Vector3 rangeTarget;
        private bool haveRangeTarget;
        private float pauseUntil;
        private Vector3 followOffset;
        private float nextOffsetAt;
        /// <summary>
        /// Stall tracking for Stalled; progressIndex -1 forces a fresh baseline on the next call.
        /// </summary>
        private float bestWaypointDistance = float.MaxValue;
        private float lastProgressAt;
        private int progressIndex = -1;
        /// <summary>
        /// Time of the last LeaderIdle call, used to spot gaps in which this member was not
        /// driving.
        /// </summary>
        private float lastIdleAt;

        internal bool InGroup { get { return GroupId != 0; } }
        internal bool IsOwner { get { return view != null && view.IsValid() && view.IsOwner(); } }
        internal Vector3 Position { get { return transform.position; } }

        /// <summary>
        /// Null once the network view is gone or invalid.
        /// </summary>
        internal ZDO Zdo { get { return view != null && view.IsValid() ? view.GetZDO() : null; } }

        /// <summary>
        /// Tags an AI only when it has a valid network view, its ZDO marks it as a migrant, and it
        /// has no MigrantTag yet, so repeated calls never add a second component.
        /// </summary>
        internal static void Attach(BaseAI ai)
        {
            if (ai == null)
            {
                return;
            }
            ZNetView nview = ai.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return;
            }
            ZDO zdo = nview.GetZDO();
            if (zdo == null || zdo.GetInt(ZdoKeys.Migrant) != 1)
            {
                return;
            }
            if (ai.GetComponent<MigrantTag>() != null)
            {
                return;
            }
            MigrantTag tag = ai.gameObject.AddComponent<MigrantTag>();
            tag.Init(ai, nview, zdo);
        }

        /// <summary>
        /// Caches components and reads everything from the ZDO; the route must be decoded before
        /// ReadProgress because RouteIndex is clamped to its length.
        /// </summary>
        private void Init(BaseAI ai, ZNetView nview, ZDO zdo)
        {
            AI = ai;
            view = nview;
            Character = ai.GetComponent<Character>();
            monster = ai as MonsterAI;
            // With the config option set, this monster no longer attacks player objects.
            if (monster != null && McConfig.NoStructureDamage.Value)
            {
                monster.m_attackPlayerObjects = false;
            }
            GroupId = zdo.GetInt(ZdoKeys.Group);
            MemberIndex = zdo.GetInt(ZdoKeys.MemberIndex);
            route = TravelRules.DecodeRoute(zdo.GetString(ZdoKeys.Route, ""));
            generation = zdo.GetInt(ZdoKeys.Generation);
            travel = TravelParams.Decode(zdo.GetString(ZdoKeys.Travel, ""));
            ReadProgress(zdo);
            // A route with fewer than two points has no leg to walk, so the creature is treated as
            // ungrouped.
            if (route.Count < 2)
            {
                GroupId = 0;
            }
            wasOwner = nview.IsOwner();
            MigrantRegistry.Add(this);
            // Gives ground snapping 15 seconds to find a ground height before the snap request is
            // dropped.
            snapGiveUpAt = Time.time + 15f;
            nextCheck = Time.time + Random.Range(0f, CheckInterval);
        }

        private void ReadProgress(ZDO zdo)
        {
            // Out-of-range values from the ZDO are clamped: a stored index of 9 on a 5-point route
            // becomes 5 (route finished), an empty route gives 1, and a missing Mode defaults to
            // 1.
            RouteIndex = Mathf.Clamp(zdo.GetInt(ZdoKeys.RouteIndex, 1), 1, Mathf.Max(1, route.Count));
            State = (GroupState)Mathf.Clamp(zdo.GetInt(ZdoKeys.State), 0, 2);
            StateUntil = zdo.GetFloat(ZdoKeys.StateUntil, 0f);
            Center = zdo.GetVec3(ZdoKeys.Center, transform.position);
            Mode = (TravelMode)Mathf.Clamp(zdo.GetInt(ZdoKeys.Mode, 1), 0, 1);
            LegSwitched = zdo.GetInt(ZdoKeys.LegSwitched) == 1;
        }

        private void OnDestroy()
        {
            Alive = false;
            MigrantRegistry.Remove(this);
        }

        /// <summary>
        /// Throttled per-creature tick; the order matters because ownership handling and snapping
        /// reread progress before any decision uses it.
        /// </summary>
        private void Update()
        {
            if (Time.time < nextCheck)
            {
                return;
            }
            nextCheck = Time.time + CheckInterval;
            // Without a valid view nothing can be read or written, so the creature is only marked
            // not alive.
            if (view == null || !view.IsValid())
            {
                Alive = false;
                return;
            }
            ZDO zdo = view.GetZDO();
            Alive = Character != null && !Character.IsDead();
            MigrantFlag = zdo.GetInt(ZdoKeys.Migrant) == 1;
            // A group cleared in the ZDO is mirrored locally; a group set in the ZDO after Init is
            // not picked up here.
            if (GroupId != 0 && zdo.GetInt(ZdoKeys.Group) == 0)
            {
                GroupId = 0;
            }
            // Non-owners only keep their copy of the group's progress current; all decisions and
            // writes happen on the owner.
            if (!view.IsOwner())
            {
                wasOwner = false;
                if (InGroup)
                {
                    ReadProgress(zdo);
                }
                return;
            }
            // On gaining ownership another peer may have advanced the route, so progress is
            // reloaded and leadership is re-evaluated on the next Idle.
            if (!wasOwner)
            {
                wasOwner = true;
                ReadProgress(zdo);
                wasLeader = false;
            }
            // A pending snap request also reloads progress before placing the creature on the
            // ground.
            if (zdo.GetInt(ZdoKeys.Snap) == 1)
            {
                ReadProgress(zdo);
                wasLeader = false;
                TrySnapToGround(zdo);
            }
            if (!InGroup)
            {
                return;
            }
            string reason = EngagedReason();
            if (reason != null)
            {
                // Tamed creatures always leave; any other engagement makes the creature leave only
                // when the band does not stay together, otherwise it keeps its group and fights.
                if (!travel.StayTogether || reason == "tamed")
                {
                    Leave(zdo, reason);
                    return;
                }
                if (!fighting)
                {
                    fighting = true;
                    if (Plugin.LogEvents)
                    {
                        Plugin.Event("group " + GroupId + " member " + MemberIndex + " " + Utils.GetPrefabName(gameObject) + " fights (" + reason + ") at " + Fmt(transform.position) + "; it stays with its band");
                    }
                }
            }
            else
            {
                if (fighting)
                {
                    fighting = false;
                    if (Plugin.LogEvents)
                    {
                        Plugin.Event("group " + GroupId + " member " + MemberIndex + " " + Utils.GetPrefabName(gameObject) + " is done fighting at " + Fmt(transform.position) + "; back on the road");
                    }
                }
                // While not engaged, the AI's spawn point follows the creature through
                // Reflect.SetSpawnPoint, called on every check.
                Reflect.SetSpawnPoint(AI, transform.position);
                if (travel.Assist)
                {
                    TryAssist();
                }
            }
            if (Time.time >= nextLeaderMirror)
            {
                // Leader progress is copied at most once per second.
                nextLeaderMirror = Time.time + 1f;
                MirrorLeader(zdo);
            }
        }

        /// <summary>
        /// Moves the creature onto the ground only when it is more than 0.2 below or 3 above it;
        /// for example ground 10 and y 14 puts it at 10.2, while y 11 leaves it as is.
        /// </summary>
        private void TrySnapToGround(ZDO zdo)
        {
            Vector3 pos = transform.position;
            float ground;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out ground))
            {
                float water = WorldSampler.WaterLevel;
                // Swimmers measure against a floor no lower than half a unit below the water
                // surface, so they are placed in the water instead of on the seabed.
                if (Character != null && Character.m_canSwim && ground < water - 0.5f)
                {
                    ground = water - 0.5f;
                }
                if (pos.y < ground - 0.2f || pos.y > ground + 3f)
                {
                    pos.y = ground + 0.2f;
                    transform.position = pos;
                    // The rigidbody position, its velocity and the ZDO position are updated too so
                    // physics and other peers agree with the new spot.
                    Rigidbody body = GetComponent<Rigidbody>();
                    if (body != null)
                    {
                        body.position = pos;
                        body.linearVelocity = Vector3.zero;
                    }
                    zdo.SetPosition(pos);
                }
                // The snap request is cleared only after a ground height was found, or once
                // snapGiveUpAt has passed.
                zdo.Set(ZdoKeys.Snap, 0);
                Reflect.SetSpawnPoint(AI, pos);
            }
            else if (Time.time > snapGiveUpAt)
            {
                zdo.Set(ZdoKeys.Snap, 0);
            }
        }

        /// <summary>
        /// Returns null when the creature is free, otherwise a reason string; "tamed" is compared
        /// literally in Update and Leave, so that text must stay the same.
        /// </summary>
        private string EngagedReason()
        {
            if (Character == null)
            {
                return null;
            }
            if (Character.IsTamed())
            {
                return "tamed";
            }
            if (monster != null)
            {
                Character target = monster.GetTargetCreature();
                if (target != null)
                {
                    return target.IsPlayer() ? "aggro on a player" : "aggro on " + Utils.GetPrefabName(target.gameObject);
                }
                if (monster.GetStaticTarget() != null)
                {
                    return "aggro on a building";
                }
            }
            return null;
        }

        /// <summary>
        /// Runs only for an untamed monster with no current target; it joins the first bandmate
        /// within range whose target is alive and an enemy of this creature.
        /// </summary>
        private void TryAssist()
        {
            if (monster == null || Character == null || !Reflect.AssistAvailable || Character.IsTamed() || monster.GetTargetCreature() != null)
            {
                return;
            }
            // A range of zero or less falls back to 30 units.
            float range = travel.AssistRange > 0f ? travel.AssistRange : 30f;
            IReadOnlyList<MigrantTag> all = MigrantRegistry.All;
            for (int i = 0; i < all.Count; i++)
            {
                MigrantTag other = all[i];
                if (other == null || other == this || !other.InGroup || other.GroupId != GroupId || other.monster == null)
                {
                    continue;
                }
                Character target = other.monster.GetTargetCreature();
                if (target == null || target.IsDead() || !BaseAI.IsEnemy(Character, target))
                {
                    continue;
                }
                // The range is measured between the two bandmates, not to the enemy.
                if (Utils.DistanceXZ(other.transform.position, transform.position) > range)
                {
                    continue;
                }
                Reflect.SetAlerted(monster, true);
                Reflect.SetTarget(monster, target);
                if (Plugin.LogEvents)
                {
                    Plugin.Event("group " + GroupId + " member " + MemberIndex + " " + Utils.GetPrefabName(gameObject) + " joins member " + other.MemberIndex + "'s fight against " + (target.IsPlayer() ? "a player" : Utils.GetPrefabName(target.gameObject)));
                }
                return;
            }
        }

        /// <summary>
        /// Removes the creature from its group locally and in the ZDO and records why; taming also
        /// clears the migrant marker, so a later Attach skips the creature.
        /// </summary>
        private void Leave(ZDO zdo, string reason)
        {
            int was = GroupId;
            GroupId = 0;
            zdo.Set(ZdoKeys.Group, 0);
            zdo.Set(ZdoKeys.LeftReason, reason);
            if (reason == "tamed")
            {
                zdo.Set(ZdoKeys.Migrant, 0);
                MigrantFlag = false;
            }
            // The spawn point is set through Reflect and stored in the ZDO's spawn-point key,
            // anchoring the creature where it left.
            Reflect.SetSpawnPoint(AI, transform.position);
            zdo.Set(ZDOVars.s_spawnPoint, transform.position);
            if (Plugin.LogEvents)
            {
                Plugin.Event("left group " + was + ": member " + MemberIndex + " " + Utils.GetPrefabName(gameObject) + " (" + reason + ") at " + Fmt(transform.position));
            }
        }

        /// <summary>
        /// Returns false when this creature cannot drive movement (no group, herd control
        /// unavailable, no usable route or not the owner).
        /// </summary>
        internal bool Idle(float dt)
        {
            if (!InGroup || !Reflect.HerdControlAvailable || route.Count < 2 || !IsOwner)
            {
                return false;
            }
            MigrantTag leader = MigrantRegistry.Leader(GroupId);
            // Without a leader, or with the leader more than 70 units away, this member leads
            // itself; e.g. a member 80 units behind walks the route on its own copy of the
            // progress.
            if (leader == null || leader == this || Utils.DistanceXZ(leader.Position, transform.position) > FollowTooFar)
            {
                if (!wasLeader)
                {
                    BecomeLeader();
                }
                wasLeader = true;
                LeaderIdle(dt);
            }
            else
            {
                wasLeader = false;
                FollowIdle(dt, leader);
            }
            return true;
        }

        /// <summary>
        /// Recomputes RouteIndex from the current position with TravelRules.ProgressIndex, using
        /// the old index as hint, and drops all steering, ranging and stall state from earlier.
        /// </summary>
        private void BecomeLeader()
        {
            RouteIndex = TravelRules.ProgressIndex(route, TravelRules.XZ(transform.position), RouteIndex);
            ResetSteering();
            haveRangeTarget = false;
            progressIndex = -1;
        }

        private void ResetSteering()
        {
            haveSteer = false;
            steerBias = 0f;
            steerFailures = 0;
            nextFailureCountAt = 0f;
            directUntil = 0f;
        }

        /// <summary>
        /// Leader behaviour for one tick: serve any stop or rest, wait for the travel time window,
        /// then walk toward route[RouteIndex] in the current mode.
        /// </summary>
        private void LeaderIdle(float dt)
        {
            double now = GameTime.NowSeconds;
            ZDO zdo = view.GetZDO();
            // A gap of more than 2 seconds since the last call resets stall tracking, so time
            // spent not leading never counts as a stall.
            if (Time.time - lastIdleAt > 2f)
            {
                progressIndex = -1;
            }
            lastIdleAt = Time.time;

            if (State == GroupState.Stopped || State == GroupState.Resting)
            {
                // While the state lasts the group wanders around Center; once it has expired the
                // group resumes travelling from the same Center.
                if (now < StateUntil)
                {
                    progressIndex = -1;
                    Reflect.RandomMovement(AI, dt, Center, true);
                    return;
                }
                SetState(zdo, GroupState.Travelling, now, Center);
            }

            // Outside the travel window the leader holds position, wandering around the spot where
            // the wait began.
            if (!TimeWindow.Open(travel.Window))
            {
                if (!holding)
                {
                    holding = true;
                    holdCenter = transform.position;
                    if (Plugin.LogEvents)
                    {
                        Plugin.Event("group " + GroupId + " waits for the " + travel.Window.ToString().ToLowerInvariant() + " at " + Fmt(holdCenter));
                    }
                }
                progressIndex = -1;
                Reflect.RandomMovement(AI, dt, holdCenter, true);
                return;
            }
            if (holding)
            {
                holding = false;
                if (Plugin.LogEvents)
                {
                    Plugin.Event("group " + GroupId + " sets off again at " + Fmt(transform.position));
                }
            }

            // Past the last waypoint the group settles where it is for 100 game days.
            if (RouteIndex >= route.Count)
            {
                SetState(zdo, GroupState.Stopped, now + GameTime.DaysToSeconds(100.0), transform.position);
                return;
            }

            Vector2 mine = TravelRules.XZ(transform.position);
            Vector2 waypoint = route[RouteIndex];
            float toWaypoint = Vector2.Distance(mine, waypoint);

            // Reaching the waypoint and stalling before it are handled the same way: the waypoint
            // counts as arrived.
            if (toWaypoint < WaypointReach || Stalled(toWaypoint))
            {
                ArriveAtWaypoint(zdo, now);
                return;
            }

            if (!LegSwitched)
            {
                float legLength = Vector2.Distance(route[RouteIndex - 1], waypoint);
                // The mid-leg check fires once the leader is within half the leg length, e.g. at
                // 100 units or less on a 200-unit leg; TravelRules decides whether the mode flips.
                if (toWaypoint <= legLength * 0.5f)
                {
                    LegSwitched = true;
                    if (TravelRules.SwitchesMidLeg(Director.WorldSeed, GroupId, generation, RouteIndex, travel))
                    {
                        Mode = Mode == TravelMode.Purposeful ? TravelMode.Ranging : TravelMode.Purposeful;
                    }
                    WriteProgress(zdo);
                }
            }

            if (Mode == TravelMode.Purposeful)
            {
                Purposeful(dt, waypoint);
            }
            else
            {
                Ranging(dt, waypoint);
            }
        }

        /// <summary>
        /// Returns true only after StallSeconds without progress on the same waypoint; a new
        /// waypoint sets a fresh baseline.
        /// </summary>
        private bool Stalled(float toWaypoint)
        {
            if (progressIndex != RouteIndex)
            {
                progressIndex = RouteIndex;
                bestWaypointDistance = toWaypoint;
                lastProgressAt = Time.time;
                return false;
            }
            // Only getting more than 3 units closer counts as progress: with a best of 50, a
            // distance of 48 does not reset the timer but 46.9 does.
            if (toWaypoint < bestWaypointDistance - 3f)
            {
                bestWaypointDistance = toWaypoint;
                lastProgressAt = Time.time;
                return false;
            }
            if (Time.time - lastProgressAt < StallSeconds)
            {
                return false;
            }
            if (Plugin.LogEvents)
            {
                Plugin.Event("group " + GroupId + " could not get closer to waypoint " + RouteIndex + " (" + toWaypoint.ToString("0") + " m); skipping it");
            }
            return true;
        }

        /// <summary>
        /// Advances to the next waypoint; TravelRules.OnArrive decides whether the group keeps
        /// travelling, rests or settles and until when.
        /// </summary>
        private void ArriveAtWaypoint(ZDO zdo, double now)
        {
            int reached = RouteIndex;
            double until;
            GroupState next = TravelRules.OnArrive(Director.WorldSeed, GroupId, generation, reached, travel, now, out until);
            RouteIndex = reached + 1;
            LegSwitched = false;
            // After the last waypoint RouteIndex equals route.Count and the mode falls back to
            // Ranging; e.g. reaching index 3 of a 4-point route gives RouteIndex 4, and the next
            // LeaderIdle settles the group.
            Mode = RouteIndex < route.Count ? TravelRules.ModeFor(Director.WorldSeed, GroupId, generation, RouteIndex, travel) : TravelMode.Ranging;
            ResetSteering();
            haveRangeTarget = false;
            if (next != GroupState.Travelling)
            {
                SetState(zdo, next, until, transform.position);
                if (Plugin.LogEvents)
                {
                    Plugin.Event("group " + GroupId + " " + (next == GroupState.Stopped ? "settles" : "rests") + " at waypoint " + reached + " for " + ((until - now) / 60.0).ToString("0.#") + " min");
                }
            }
            else
            {
                WriteProgress(zdo);
            }
        }

        private void SetState(ZDO zdo, GroupState state, double until, Vector3 center)
        {
            State = state;
            StateUntil = until;
            Center = center;
            WriteProgress(zdo);
        }

        /// <summary>
        /// Walks straight toward the waypoint in steering hops, turning away from warded ground and
        /// bending the heading further after each pathing failure.
        /// </summary>
        private void Purposeful(float dt, Vector2 waypoint)
        {
            Vector2 mine = TravelRules.XZ(transform.position);
            Vector2 toWaypoint = waypoint - mine;
            float distance = toWaypoint.magnitude;
            // When already on the waypoint, any fixed direction avoids dividing by zero.
            Vector2 dir = distance > 0.01f ? toWaypoint / distance : Vector2.right;

            if (Time.time < directUntil)
            {
                AI.MoveTowards(new Vector3(dir.x, 0f, dir.y), false);
                return;
            }
            // A new steer point is chosen when none is set or every 3 seconds.
            if (!haveSteer || Time.time >= nextSteerAt)
            {
                Vector2 heading = Rotate(dir, steerBias);
                Vector2 point = mine + heading * Mathf.Min(SteerStep, distance);
                // Excluded points are retried at +40, -40, +80, -80 degrees around the biased
                // heading ((attempt + 1) / 2 is integer division), up to four tries.
                for (int attempt = 1; attempt <= 4 && WardIndex.ExcludedLocal(point); attempt++)
                {
                    heading = Rotate(dir, steerBias + (attempt % 2 == 1 ? 1f : -1f) * 40f * ((attempt + 1) / 2));
                    point = mine + heading * Mathf.Min(SteerStep, distance);
                }
                if (!TryGroundPoint(point, out steerTarget))
                {
                    // Without a ground height, the hop target keeps the creature's current height.
                    steerTarget = transform.position + new Vector3(heading.x, 0f, heading.y) * Mathf.Min(SteerStep, distance);
                }
                haveSteer = true;
                nextSteerAt = Time.time + 3f;
            }
            // While MoveTo returns false the move is still under way; a true result ends the
            // attempt, and FoundPath decides whether it counts as a failure.
            if (!Reflect.MoveTo(AI, dt, steerTarget, 1.5f, false))
            {
                return;
            }
            if (!Reflect.FoundPath(AI))
            {
                // At most one failure counts per 1.05 seconds; the bias goes +35, -35, +70, -70,
                // +105, and the sixth failure switches to 4 seconds of straight walking with
                // counters cleared.
                if (Time.time >= nextFailureCountAt)
                {
                    steerFailures++;
                    nextFailureCountAt = Time.time + 1.05f;
                    steerBias = (steerFailures % 2 == 1 ? 1f : -1f) * Mathf.Min(120f, 35f * ((steerFailures + 1) / 2));
                    if (steerFailures >= 6)
                    {
                        directUntil = Time.time + 4f;
                        steerFailures = 0;
                        steerBias = 0f;
                    }
                }
                haveSteer = true;
                // After a failure the steer point is kept until the failure window ends, so the
                // next hop uses the new bias.
                nextSteerAt = nextFailureCountAt;
                return;
            }
            steerFailures = 0;
            steerBias = 0f;
            haveSteer = false;
        }

        /// <summary>
        /// Moves in short hops to sampled points near the current leg, pausing between them.
        /// </summary>
        private void Ranging(float dt, Vector2 waypoint)
        {
            if (Time.time < pauseUntil)
            {
                AI.StopMoving();
                return;
            }
            if (!haveRangeTarget)
            {
                PickRangeTarget(waypoint);
                if (!haveRangeTarget)
                {
                    // When no usable point was sampled, this tick falls back to purposeful
                    // steering.
                    Purposeful(dt, waypoint);
                    return;
                }
            }
            if (!Reflect.MoveTo(AI, dt, rangeTarget, 1.5f, false))
            {
                return;
            }
            haveRangeTarget = false;
            // A hop that found a path is followed by a 4-14 second pause; a failed one by only 1.1
            // seconds before a new point is tried.
            pauseUntil = Time.time + (Reflect.FoundPath(AI) ? Random.Range(4f, 14f) : 1.1f);
        }

        /// <summary>
        /// Samples four points from the closest point on the current leg, 10 to 22 units forward
        /// (never past the waypoint) and up to the ranging radius (at least 2) to either side, and
        /// keeps the best-scoring one.
        /// </summary>
        private void PickRangeTarget(Vector2 waypoint)
        {
            Vector2 mine = TravelRules.XZ(transform.position);
            Vector2 from = TravelRules.ClosestOnLeg(route, RouteIndex, mine);
            Vector2 dir = waypoint - from;
            float length = dir.magnitude;
            dir = length > 0.01f ? dir / length : Vector2.right;
            Vector2 side = new Vector2(-dir.y, dir.x);
            float spread = Mathf.Max(2f, travel.RangingRadius);
            float best = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                Vector2 point = from + dir * Mathf.Min(length, Random.Range(WaypointReach, SteerStep)) + side * Random.Range(-spread, spread);
                Vector3 ground;
                if (!TryGroundPoint(point, out ground) || WardIndex.ExcludedLocal(point))
                {
                    continue;
                }
                // Positive depth means the ground lies below the water surface; non-swimmers
                // reject anything deeper than 0.3.
                float depth = WorldSampler.WaterLevel - ground.y;
                if (Character != null && !Character.m_canSwim && depth > 0.3f)
                {
                    continue;
                }
                // A random base of 0-1, plus 2 for ground from 0.3 below to 1.5 above the water
                // line and 1 for slope under 8, so shoreline and flat points usually win.
                float score = Random.value;
                if (depth > -1.5f && depth < 0.3f)
                {
                    score += 2f;
                }
                if (WorldSampler.LocalSlope(point, WorldSampler.Height(point)) < 8f)
                {
                    score += 1f;
                }
                if (score > best)
                {
                    best = score;
                    rangeTarget = ground;
                    haveRangeTarget = true;
                }
            }
        }

        /// <summary>
        /// Keeps a slot relative to the leader's facing, refreshed every 15-35 seconds.
        /// </summary>
        private void FollowIdle(float dt, MigrantTag leader)
        {
            if (Time.time >= nextOffsetAt)
            {
                nextOffsetAt = Time.time + Random.Range(15f, 35f);
                // Angles of 100-260 degrees put the slot beside or behind the leader; even and odd
                // members are shifted 15 degrees apart.
                float side = Random.Range(100f, 260f) + (MemberIndex % 2 == 0 ? 15f : -15f);
                // Distance grows with member index (0 is treated as 1); index 4 gives 2.5 + 2.4
                // plus up to 2.5, so 4.9 to 7.4 units.
                float distance = 2.5f + 1.2f * Mathf.Sqrt(Mathf.Max(1, MemberIndex)) + Random.Range(0f, 2.5f);
                followOffset = Quaternion.Euler(0f, side, 0f) * Vector3.forward * distance;
            }
            Vector3 facing = leader.transform.forward;
            facing.y = 0f;
            // A leader facing straight up or down has no usable horizontal direction, so world
            // forward is used.
            if (facing.sqrMagnitude < 1e-4f)
            {
                facing = Vector3.forward;
            }
            Vector3 goal = leader.Position + Quaternion.LookRotation(facing.normalized) * followOffset;
            float distanceToGoal = Utils.DistanceXZ(transform.position, goal);
            if (distanceToGoal < 2.5f)
            {
                AI.StopMoving();
            }
            else
            {
                // Within 2.5 units the follower stops; beyond 14 units MoveTo gets true for its
                // last flag.
                Reflect.MoveTo(AI, dt, goal, 1.2f, distanceToGoal > 14f);
            }
        }

        /// <summary>
        /// Copies the leader's progress from the leader's ZDO so a follower that later leads
        /// continues where the group is.
        /// </summary>
        private void MirrorLeader(ZDO zdo)
        {
            MigrantTag leader = MigrantRegistry.Leader(GroupId);
            if (leader == null || leader == this)
            {
                return;
            }
            ZDO leaderZdo = leader.Zdo;
            if (leaderZdo == null)
            {
                return;
            }
            // The route index only moves forward: the larger of this member's and the leader's
            // index is kept.
            int index = Mathf.Max(RouteIndex, leaderZdo.GetInt(ZdoKeys.RouteIndex, RouteIndex));
            GroupState state = (GroupState)Mathf.Clamp(leaderZdo.GetInt(ZdoKeys.State, (int)State), 0, 2);
            double until = leaderZdo.GetFloat(ZdoKeys.StateUntil, (float)StateUntil);
            TravelMode mode = (TravelMode)Mathf.Clamp(leaderZdo.GetInt(ZdoKeys.Mode, (int)Mode), 0, 1);
            bool switched = leaderZdo.GetInt(ZdoKeys.LegSwitched, LegSwitched ? 1 : 0) == 1;
            // Nothing is written when everything matches and the end times differ by less than one
            // second.
            if (index == RouteIndex && state == State && mode == Mode && switched == LegSwitched && System.Math.Abs(until - StateUntil) < 1.0)
            {
                return;
            }
            RouteIndex = index;
            State = state;
            StateUntil = until;
            Center = leaderZdo.GetVec3(ZdoKeys.Center, Center);
            Mode = mode;
            LegSwitched = switched;
            WriteProgress(zdo);
        }

        /// <summary>
        /// Writes the same keys ReadProgress and MirrorLeader read; non-owners never write.
        /// </summary>
        private void WriteProgress(ZDO zdo)
        {
            if (zdo == null || !IsOwner)
            {
                return;
            }
            zdo.Set(ZdoKeys.RouteIndex, RouteIndex);
            zdo.Set(ZdoKeys.State, (int)State);
            zdo.Set(ZdoKeys.StateUntil, (float)StateUntil);
            zdo.Set(ZdoKeys.Center, Center);
            zdo.Set(ZdoKeys.Mode, (int)Mode);
            zdo.Set(ZdoKeys.LegSwitched, LegSwitched ? 1 : 0);
        }

        /// <summary>
        /// Returns false, with the point still at the creature's height, when ZoneSystem is missing
        /// or gives no ground height there.
        /// </summary>
        private bool TryGroundPoint(Vector2 xz, out Vector3 point)
        {
            point = new Vector3(xz.x, transform.position.y, xz.y);
            float ground;
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(point, out ground))
            {
                return false;
            }
            point.y = ground;
            return true;
        }

        /// <summary>
        /// Rotates counter-clockwise by the given degrees; angles below 0.01 return the vector
        /// unchanged.
        /// </summary>
        private static Vector2 Rotate(Vector2 v, float degrees)
        {
            if (Mathf.Abs(degrees) < 0.01f)
            {
                return v;
            }
            float r = degrees * Mathf.Deg2Rad;
            float c = Mathf.Cos(r);
            float s = Mathf.Sin(r);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        /// <summary>
        /// Prints only X and Z rounded to whole units, e.g. (123.6, 5, -40.2) becomes "(124, -40)".
        /// </summary>
        internal static string Fmt(Vector3 v)
        {
            return "(" + v.x.ToString("0") + ", " + v.z.ToString("0") + ")";
        }
    }
}
