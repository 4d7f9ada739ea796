using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MigratingCreatures
{
    /// <summary>
    /// Pure, deterministic decisions of how a population travels. Given the world seed, its group id and how far
    /// through its life it is, every player computes the same answers. None of this touches the game.
    /// </summary>
    internal static class TravelRules
    {
        /// <summary>Whether a leg is point to point, or a ranging circuit about its destination.</summary>
        internal static TravelMode ModeFor(long seed, int groupId, int generation, int leg, TravelParams p)
        {
            // generation * 1000 + leg keeps rolls distinct per leg only while leg stays below
            // 1000; generation 2, leg 5 gives 2005.
            return DetRandom.Roll(seed, groupId, "mode", generation * 1000 + leg) < p.PurposefulChance
                ? TravelMode.Purposeful : TravelMode.Ranging;
        }

        /// <summary>Whether a purposeful leg turns again part way along.</summary>
        internal static bool SwitchesMidLeg(long seed, int groupId, int generation, int leg, TravelParams p)
        {
            return DetRandom.Roll(seed, groupId, "midleg", generation * 1000 + leg) < p.MidLegSwitchChance;
        }

        /// <summary>What a population does on reaching a waypoint, and, when it stops, until when.</summary>
        internal static GroupState OnArrive(long seed, int groupId, int generation, int waypoint, TravelParams p,
            double now, out double until)
        {
            // Stop and rest share one roll index but use different keys, so the two rolls are
            // independent.
            int n = generation * 1000 + waypoint;
            // Stopping is tried first; resting is rolled only when no stop happens.
            if (DetRandom.Roll(seed, groupId, "stop", n) < p.StopChance)
            {
                float days = Mathf.Lerp(p.MinStopDays, p.MaxStopDays, DetRandom.Roll(seed, groupId, "stoplen", n));
                // Stops are measured in game days, rests in real seconds.
                until = now + GameTime.DaysToSeconds(days);
                return GroupState.Stopped;
            }

            if (DetRandom.Roll(seed, groupId, "rest", n) < p.RestChance)
            {
                float minutes = Mathf.Lerp(p.MinRestMinutes, p.MaxRestMinutes,
                    DetRandom.Roll(seed, groupId, "restlen", n));
                until = now + minutes * 60.0;
                return GroupState.Resting;
            }

            until = now;
            return GroupState.Travelling;
        }

        /// <summary>
        /// An offset, in metres about the destination, for ranging. It changes only every two minutes, so a crowd
        /// does not skitter on the spot from one tick to the next.
        /// </summary>
        internal static Vector2 RangingOffset(long seed, int groupId, double now, float radius)
        {
            // One bucket covers 120 s, so now = 250 and now = 300 both fall in bucket 2 and give
            // the same offset.
            int bucket = (int)(now / 120.0);
            DetRandom r = new DetRandom(DetRandom.Seed(seed, groupId, "range", bucket));
            return r.InsideUnitCircle() * radius;
        }

        /// <summary>
        /// The leg a member has reached, searching from the index it reported last onward, so progress only
        /// advances: the leg whose segment lies nearest to the member's position.
        /// </summary>
        internal static int ProgressIndex(List<Vector2> route, Vector2 position, int minIndex)
        {
            if (route == null || route.Count < 2)
            {
                // A route without a segment has only leg 1 to report.
                return 1;
            }

            // Leg i is the segment from route[i - 1] to route[i], so 1 is the lowest valid index
            // and Count means past the end.
            int min = Mathf.Clamp(minIndex, 1, route.Count);
            if (min >= route.Count)
            {
                return route.Count;
            }

            int best = min;
            float bestDistance = float.MaxValue;
            float bestT = 0f;
            // Searching from min only stops a member being read as back on a leg it has already
            // passed.
            for (int i = min; i < route.Count; i++)
            {
                float d = DistanceToSegment(route[i - 1], route[i], position, out float t);
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = i;
                    bestT = t;
                }
            }

            // Once close to the end of its leg a member is read as being on the next one, so it does not
            // stall just short of each waypoint in turn.
            return (bestT >= 0.98f && best + 1 <= route.Count) ? Mathf.Min(best + 1, route.Count) : best;
        }

        /// <summary>The nearest point of a leg to where a member stands, which is where it keeps walking from.</summary>
        internal static Vector2 ClosestOnLeg(List<Vector2> route, int leg, Vector2 position)
        {
            if (route == null || route.Count == 0)
            {
                return position;
            }

            if (leg <= 0)
            {
                return route[0];
            }

            if (leg >= route.Count)
            {
                return route[route.Count - 1];
            }

            DistanceToSegment(route[leg - 1], route[leg], position, out float t);
            return Vector2.Lerp(route[leg - 1], route[leg], t);
        }

        /// <summary>Distance from a point to a segment on the ground, and the fraction along the segment it lies nearest.</summary>
        internal static float DistanceToSegment(Vector2 a, Vector2 b, Vector2 p, out float t)
        {
            Vector2 ab = b - a;
            float len2 = ab.sqrMagnitude;
            // A segment shorter than about 1 cm counts as already walked, t = 1, which also avoids
            // dividing by zero.
            t = len2 < 1e-4f ? 1f : Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2);
            return Vector2.Distance(p, a + ab * t);
        }

        /// <summary>A route in a short string.</summary>
        internal static string EncodeRoute(List<Vector2> route)
        {
            string[] a = new string[route.Count];
            for (int i = 0; i < route.Count; i++)
            {
                // One decimal place keeps the string short; points round to 0.1 m, so a decoded
                // route can differ slightly from the one encoded.
                a[i] = route[i].x.ToString("0.#", CultureInfo.InvariantCulture) + ":" +
                       route[i].y.ToString("0.#", CultureInfo.InvariantCulture);
            }

            return string.Join(";", a);
        }

        internal static List<Vector2> DecodeRoute(string text)
        {
            List<Vector2> route = new List<Vector2>();
            if (string.IsNullOrEmpty(text))
            {
                return route;
            }

            foreach (string entry in text.Split(';'))
            {
                string[] v = entry.Split(':');
                // Malformed entries are dropped rather than failing the whole route, so indices
                // can shift.
                if (v.Length == 2 && McConfig.TryFloat(v[0], out float x) && McConfig.TryFloat(v[1], out float y))
                {
                    route.Add(new Vector2(x, y));
                }
            }

            return route;
        }

        internal static Vector2 XZ(Vector3 v) { return new Vector2(v.x, v.z); }
    }
}
