using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace MigratingCreatures
{
    // Weighted A* over a grid placed in the world.
    //
    // The direction is random: a fixed length in a fixed direction would send every group of
    // a species the same way. The destination is sampled under a length budget;
    // `SeaAlongLine` only estimates the water along a straight line to reject destinations
    // far beyond a swim, and the way between the two points is found by the search itself.
    // The path it returns is then pulled to the fewest waypoints that still hold, and
    // waypoints are inserted wherever the gap left between two of them is long.
    //
    // Steps between two water cells carry no slope, but water costs five times as much as
    // land, so the search keeps to dry ground where it can. Perlin noise on the cell weights
    // keeps routes meandering rather than running in straight strips.
    internal static class RoutePlanner
    {
        private const float Cell = 24f;
        private const int CandidateTries = 60;
        private const int PullLookahead = 60;
        private const float HeuristicWeight = 1.3f;
        private const float NoiseScale = 180f;
        private const float NoiseStrength = 0.8f;

        internal sealed class Request
        {
            internal MigrationEntry Entry;
            internal int GroupId;
            internal int Generation;
            internal Vector2 Anchor;
            internal List<Vector2> Players;
            internal bool CanSwim;
        }

        internal sealed class Result
        {
            internal readonly List<Vector2> Route = new List<Vector2>();
            internal Vector2 Destination;
            internal int AttemptsUsed;
            internal int Samples;
            internal int Expansions;
            // True when the route begins with a step out of a ward's exclusion: the first
            // point is where the group stood, the second the point this call chose outside.
            internal bool Escaped;
            // Why candidates were rejected, for diagnostics when a route fails.
            internal int Water;
            internal int Slope;
            internal int Avoid;
            internal int Ward;
            internal int Edge;
            internal string Rejections()
            {
                return "rejected: water " + Water + ", slope " + Slope + ", avoided biome " + Avoid +
                       ", ward " + Ward + ", world edge " + Edge;
            }
        }

        // Plans a route for a new group: picks a spawn point in the entry's source
        // biome, picks a destination by length, then searches between them.
        // The job is run to completion in this one call.
        internal static bool TryPlanNew(Request request, out Result result, out string reason)
        {
            PlanJob job = new PlanJob(request);
            job.Step(double.MaxValue);
            result = job.Result;
            reason = job.Reason;
            return job.Ok;
        }

        // Re-plans the remainder from where the group stands to a destination near its
        // old one. `from` is repositioned outside a ward first (recorded in Result.Escaped);
        // the job is then run to completion in this one call, as for TryPlanNew.
        internal static bool TryReroute(Request request, Vector2 from, Vector2 destination, out Result result, out string reason)
        {
            PlanJob job = new PlanJob(request, from, destination);
            job.Step(double.MaxValue);
            result = job.Result;
            reason = job.Reason;
            return job.Ok;
        }

        // A start point in the source biome, away from every player. The minimum is kept
        // 50 m above DematerialiseDistance.
        private static bool TryStart(Request request, DetRandom rng, Result result, out Vector2 start)
        {
            // With DematerialiseDistance at 200 and MinStartDistance at 150, inner is 250; outer
            // is then at least 300 even if MaxStartDistance is set lower, so the ring never
            // collapses.
            float inner = Mathf.Max(McConfig.MinStartDistance.Value, McConfig.DematerialiseDistance + 50f);
            float outer = Mathf.Max(inner + 50f, McConfig.MaxStartDistance.Value);
            for (int tries = 0; tries < CandidateTries; tries++)
            {
                float angle = rng.Next() * Mathf.PI * 2f;
                // Taking the square root of a uniform draw over the squared radii spreads start
                // points evenly over the ring's area instead of bunching them near the inner edge.
                float dist = Mathf.Sqrt(rng.Range(inner * inner, outer * outer));
                start = request.Anchor + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * dist;
                // The player check uses the same inner radius, so a point near some other player
                // is skipped even when it is far from the anchor. Points outside the world are
                // skipped without counting a sample or an edge rejection.
                if (!WorldSampler.InsideWorld(start) || NearAnyPlayer(request.Players, start, inner)) continue;
                result.Samples++;
                if (WorldSampler.Biome(start) == request.Entry.Source && PointOk(request, start, result)) return true;
            }
            start = Vector2.zero;
            return false;
        }

        private static bool TryDestination(Request request, DetRandom rng, Result result, Vector2 start, out Vector2 destination)
        {
            float min = request.Entry.MinRoute > 0f ? request.Entry.MinRoute : McConfig.MinRouteLength.Value;
            // Max is kept at least 50 m above min so that Range always has a span. An entry's own
            // MinRoute or MaxRoute overrides the config only when it is above zero.
            float max = Mathf.Max(min + 50f, request.Entry.MaxRoute > 0f ? request.Entry.MaxRoute : McConfig.MaxRouteLength.Value);
            for (int tries = 0; tries < CandidateTries; tries++)
            {
                float angle = rng.Next() * Mathf.PI * 2f;
                float len = rng.Range(min, max);
                destination = start + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * len;
                if (!WorldSampler.InsideWorld(destination)) continue;
                result.Samples++;
                // Destinations is a flag set; any one shared flag with the sampled biome is
                // enough.
                if ((WorldSampler.Biome(destination) & request.Entry.Destinations) == 0) continue;
                if (!PointOk(request, destination, result)) continue;
                // The water along the straight line is only an estimate: the route that
                // connects the two is whatever the search returns. The 300 m allowance lets
                // through a destination whose straight line crosses some water.
                if (SeaAlongLine(start, destination, result) > (request.CanSwim ? McConfig.MaxSwimMeters.Value : 0f) + 300f) continue;
                return true;
            }
            destination = Vector2.zero;
            return false;
        }

        // Metres along the straight line between two points that lie under water deeper than
        // wading.
        private static float SeaAlongLine(Vector2 a, Vector2 b, Result result)
        {
            float len = Vector2.Distance(a, b);
            // With a line shorter than 64 m, steps is 1, the loop body never runs and the result
            // is 0.
            int steps = Mathf.Max(1, Mathf.CeilToInt(len / 64f));
            float swim = 0f;
            // Only interior samples are tested, so the endpoints never add water. A 200 m line
            // gives steps = 4, samples at 50, 100 and 150 m, and each wet sample adds 50 m.
            for (int i = 1; i < steps; i++)
            {
                result.Samples++;
                if (WorldSampler.Depth(Vector2.Lerp(a, b, (float)i / steps)) > McConfig.WadeDepth.Value) swim += len / steps;
            }
            return swim;
        }

        // A destination near `around`, used by a reroute when the old destination is not
        // taken as it stands.
        private static bool TryNear(Request request, DetRandom rng, Result result, Vector2 around, out Vector2 spot)
        {
            for (int tries = 0; tries < CandidateTries; tries++)
            {
                float angle = rng.Next() * Mathf.PI * 2f;
                // The new spot lies between 80 and 400 m from `around`. When every try fails,
                // `spot` is set to `around` itself, but the false return tells the caller not to
                // use it.
                spot = around + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * rng.Range(80f, 400f);
                if (!WorldSampler.InsideWorld(spot)) continue;
                result.Samples++;
                if ((WorldSampler.Biome(spot) & request.Entry.Destinations) == 0) continue;
                if (!PointOk(request, spot, result)) continue;
                return true;
            }
            spot = around;
            return false;
        }

        // Adopts the found path as the route: pulled to few waypoints, then waypoints
        // inserted into the longest gaps until the target count is reached.
        private static bool Simplify(Request request, DetRandom rng, Result result, Grid grid,
            List<Vector2> path, Vector2 start, Vector2 destination, bool shorten, List<Vector2> route)
        {
            route.Clear();

            // The pull tolerance is loosened until the route has no more than the maximum
            // number of waypoints, or cannot be loosened further.
            int lo = Mathf.Max(1, McConfig.MinWaypoints.Value);
            int hi = Mathf.Max(lo, McConfig.MaxWaypoints.Value);
            List<int> cuts = null;
            // The tolerance grows as 30, 48, 76.8 and so on, about twelve rounds before reaching
            // 2000. If no round satisfies the limit, the cuts from the last, loosest round are
            // used anyway.
            for (float tolerance = 30f; tolerance < 2000f; tolerance *= 1.6f)
            {
                cuts = Pull(grid, path, tolerance);
                // cuts includes both endpoints, so Count - 2 is the number of waypoints between
                // them.
                if (cuts.Count - 2 <= hi) break;
            }

            // route[i] corresponds to cuts[i]; an inserted point that no path cell holds
            // carries -1.
            for (int i = 0; i < cuts.Count; i++) route.Add(path[cuts[i]]);

            // This draw comes from the attempt's seeded generator, so it has to stay in this order
            // for the same seed to give the same route.
            int target = rng.RangeInt(lo, hi);
            // A reroute aims at about one waypoint per 120 m of straight distance, but never more
            // than the drawn target. A 600 m reroute gets at most 5.
            if (shorten) target = Mathf.Clamp(Mathf.RoundToInt(Vector2.Distance(start, destination) / 120f), 1, target);

            while (route.Count - 2 < target)
            {
                int at = -1;
                // Only gaps longer than 48 m are split. Once every gap is at or below that, the
                // loop stops even if the target has not been reached.
                float worst = 48f;
                for (int i = 0; i + 1 < route.Count; i++)
                {
                    float gap = Vector2.Distance(route[i], route[i + 1]);
                    if (gap <= worst) continue;
                    worst = gap;
                    at = i;
                }
                if (at < 0) break;

                // The path cell halfway between the two ends of the gap, when both ends are
                // path cells and that cell is reachable from both of them in a straight line.
                Vector2 middle = Vector2.Lerp(route[at], route[at + 1], 0.5f);
                int fromCut = cuts[at];
                int toCut = cuts[at + 1];
                // A gap that spans at least two path steps has a real path cell between its ends.
                // When either end is an inserted midpoint (-1), there is no path index to halve.
                if (fromCut >= 0 && toCut >= 0 && toCut - fromCut >= 2)
                {
                    Vector2 mid = path[(fromCut + toCut) / 2];
                    if (grid.LineOpen(route[at], mid) && grid.LineOpen(mid, route[at + 1]))
                    {
                        route.Insert(at + 1, mid);
                        cuts.Insert(at + 1, (fromCut + toCut) / 2);
                        continue;
                    }
                }
                // Otherwise the plain midpoint of the gap.
                route.Insert(at + 1, middle);
                cuts.Insert(at + 1, -1);
            }
            // The endpoints are overwritten with the exact start and destination, because Path
            // already put them there but inserted points could not have moved them.
            route[0] = start;
            route[route.Count - 1] = destination;

            // Only swimmers are checked; for a non-swimmer the grid never opens water cells, so
            // the path holds no swims.
            if (request.CanSwim && !SwimRunsOk(route, result)) return false;
            return route.Count >= 2;
        }

        // Keeps the path vertices that are needed to avoid obstacles, removing the rest: each
        // kept vertex is the farthest one that a straight line can still reach without
        // stepping through a closed cell. `tolerance` is how far the skipped vertices may lie
        // from the line that replaces them.
        private static List<int> Pull(Grid grid, List<Vector2> path, float tolerance)
        {
            List<int> cuts = new List<int>();
            cuts.Add(0);
            int at = 0;
            while (at < path.Count - 1)
            {
                int farthest = at + 1;
                // The scan runs from the farthest candidate down and takes the first that passes,
                // so each cut reaches as far as it can within PullLookahead vertices. If none
                // passes, the next vertex is taken, which always moves forward.
                for (int i = Mathf.Min(path.Count - 1, at + PullLookahead); i > at + 1; i--)
                {
                    if (!WithinTolerance(path, at, i, tolerance) || !grid.LineOpen(path[at], path[i])) continue;
                    farthest = i;
                    break;
                }
                cuts.Add(farthest);
                at = farthest;
            }
            return cuts;
        }

        private static bool WithinTolerance(List<Vector2> path, int from, int to, float tolerance)
        {
            for (int k = from + 1; k < to; k++)
            {
                float ignored;
                if (TravelRules.DistanceToSegment(path[from], path[to], path[k], out ignored) > tolerance) return false;
            }
            return true;
        }

        // Whether every contiguous swim along the route stays within MaxSwimMeters.
        private static bool SwimRunsOk(List<Vector2> route, Result result)
        {
            float wade = McConfig.WadeDepth.Value;
            float limit = McConfig.MaxSwimMeters.Value;
            float run = 0f;
            for (int a = 0; a + 1 < route.Count; a++)
            {
                float segment = Vector2.Distance(route[a], route[a + 1]);
                int steps = Mathf.Max(1, Mathf.CeilToInt(segment / 8f));
                // Each sample stands for segment / steps metres, at most 8 m. The run carries
                // across waypoints and resets only at a dry sample, so one swim split over several
                // legs is still counted as a whole.
                for (int i = 1; i <= steps; i++)
                {
                    Vector2 p = Vector2.Lerp(route[a], route[a + 1], (float)i / steps);
                    result.Samples++;
                    if (WorldSampler.Depth(p) > wade) run += segment / steps;
                    else run = 0f;
                    if (run > limit) { result.Water++; return false; }
                }
            }
            return true;
        }

        private static bool PointOk(Request request, Vector2 p, Result result)
        {
            if (!WorldSampler.InsideWorld(p)) { result.Edge++; return false; }
            result.Samples++;
            float h = WorldSampler.Height(p);
            // Unlike the grid, which allows water down to WadeDepth, an endpoint must be no more
            // than 0.2 m below the water level.
            if (WorldSampler.WaterLevel - h > 0.2f) { result.Water++; return false; }
            if (WorldSampler.LocalSlope(p, h) > McConfig.MaxSlopeDegrees.Value) { result.Slope++; return false; }
            if (request.Entry.Avoid != Heightmap.Biome.None && (WorldSampler.Biome(p) & request.Entry.Avoid) != 0) { result.Avoid++; return false; }
            if (WardIndex.Excluded(p)) { result.Ward++; return false; }
            return true;
        }

        // Nearest dry point that lies outside every ward's exclusion, searched outward in
        // rings. A group caught inside an exclusion steps out to it and carries on from there.
        private static bool TryEscapeWard(Vector2 from, out Vector2 escape)
        {
            for (float radius = 20f; radius <= 800f; radius += 20f)
            {
                for (int tries = 0; tries < 16; tries++)
                {
                    // There are sixteen directions, 22.5 degrees apart, on rings 20 m apart out to
                    // 800 m, so the nearest acceptable ring wins. Within a ring, the first
                    // direction from angle 0 wins.
                    float angle = tries * Mathf.PI / 8f;
                    escape = from + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                    if (!WardIndex.Excluded(escape) && WorldSampler.InsideWorld(escape) && WorldSampler.Depth(escape) < 0.2f) return true;
                }
            }
            escape = from;
            return false;
        }

        // Whether a group's remaining route enters any ward's exclusion. Only the ground
        // still ahead of the group is inspected.
        internal static bool RemainingTouchesWard(MigrationGroup group)
        {
            // With no wards there is nothing to touch, and a route of fewer than two points has no
            // leg to walk.
            if (WardIndex.Count == 0 || group.Route.Count < 2) return false;
            // A stopped group is held at its stop centre; a ward that has come to cover that
            // spot counts as well.
            if (group.State == GroupState.Stopped && WardIndex.Excluded(group.StopCenter)) return true;
            if (group.Arrived) return false;

            // While a group is still on the leg that leads it out of an exclusion, the ground
            // of that leg is not held against it.
            bool skipping = group.EscapeLeg > 0 && group.RouteIndex <= group.EscapeLeg;

            // The position counts as well as the route still ahead of it.
            Vector2 from = group.LinePos;
            if (!skipping && WardIndex.Excluded(from)) return true;
            for (int i = group.RouteIndex; i < group.Route.Count; i++)
            {
                Vector2 to = group.Route[i];
                bool covered = skipping && i <= group.EscapeLeg;
                float len = Vector2.Distance(from, to);
                // Each leg is sampled every 16 m or less, starting after `from`, since `from` was
                // tested as the previous leg's end or as the position.
                int steps = Mathf.Max(1, Mathf.CeilToInt(len / 16f));
                // A covered leg skips its sampling, but `from` still advances to its end.
                for (int k = 1; k <= steps && !covered; k++)
                {
                    if (WardIndex.Excluded(Vector2.Lerp(from, to, (float)k / steps))) return true;
                }
                from = to;
            }
            return false;
        }

        private static bool NearAnyPlayer(List<Vector2> players, Vector2 p, float distance)
        {
            if (players == null) return false;
            float sqrDistance = distance * distance;
            for (int i = 0; i < players.Count; i++)
            {
                if ((players[i] - p).sqrMagnitude < sqrDistance) return true;
            }
            return false;
        }

        // --- planning job ------------------------------------------------------------------

        // One planning run: up to RouteAttempts attempts, each picking its endpoints and
        // running a search that Step advances within a time budget.
        internal sealed class PlanJob
        {
            private readonly Request request;
            private readonly bool reroute;
            private readonly Vector2 rerouteFrom;
            private readonly Vector2 rerouteTo;
            private readonly int attempts;
            private int attempt;
            private Grid search;
            private DetRandom attemptRng;
            private Vector2 attemptStart;
            private Vector2 attemptEnd;
            private readonly List<Vector2> prefix = new List<Vector2>();

            internal readonly Result Result = new Result();

            internal bool Done { get; private set; }
            internal bool Ok { get; private set; }
            internal string Reason { get; private set; }
            internal double Milliseconds { get; private set; }

            internal Request Request
            {
                get { return request; }
            }

            internal PlanJob(Request request)
            {
                this.request = request;
                attempts = Mathf.Max(1, McConfig.RouteAttempts.Value);
                Reason = "no world";
            }

            internal PlanJob(Request request, Vector2 from, Vector2 destination) : this(request)
            {
                reroute = true;
                rerouteTo = destination;
                // The escape point becomes the search start. The original position is kept as a
                // prefix so that the route begins where the group stood.
                if (WardIndex.Excluded(from))
                {
                    Vector2 escape;
                    if (!TryEscapeWard(from, out escape))
                    {
                        // Done is set without Ok, so Step returns at once and reports this reason.
                        Done = true;
                        Reason = "it stands inside a ward's exclusion with no way out";
                        return;
                    }
                    prefix.Add(from);
                    from = escape;
                }
                rerouteFrom = from;
            }

            // Advances the job until it is done or `budgetMs` has elapsed; true when done.
            internal bool Step(double budgetMs)
            {
                if (Done) return true;
                // If the world is not ready, the job ends without success and keeps the initial
                // "no world" reason.
                if (!WorldSampler.Ready)
                {
                    Done = true;
                    return true;
                }
                Stopwatch watch = Stopwatch.StartNew();
                while (!Done)
                {
                    if (search == null)
                    {
                        if (attempt >= attempts)
                        {
                            Done = true;
                            break;
                        }
                        int index = attempt++;
                        Result.AttemptsUsed = index + 1;
                        if (!BeginAttempt(index))
                        {
                            // A failed attempt uses up one of the attempts, but the loop may still
                            // go on to the next attempt within the same budget.
                            if (watch.Elapsed.TotalMilliseconds >= budgetMs) break;
                            continue;
                        }
                    }
                    // The search advances 64 pops at a time, so the time budget is checked only
                    // between batches.
                    Grid.Status status = search.Continue(64);
                    if (status == Grid.Status.Running)
                    {
                        if (watch.Elapsed.TotalMilliseconds >= budgetMs) break;
                        continue;
                    }
                    // A found path that Simplify rejects falls through so that the next attempt
                    // can run. Simplify has already set the reason.
                    if (status == Grid.Status.Found && FinishAttempt())
                    {
                        Done = true;
                        Ok = true;
                        break;
                    }
                    if (status == Grid.Status.Failed)
                    {
                        Reason = reroute ? "no passable way to the destination" : "no passable way between start and destination";
                    }
                    search = null;
                    if (watch.Elapsed.TotalMilliseconds >= budgetMs) break;
                }
                Milliseconds += watch.Elapsed.TotalMilliseconds;
                // A route left over from a finished attempt is never handed out when the job as a
                // whole failed.
                if (!Ok && Done) Result.Route.Clear();
                return Done;
            }

            private bool BeginAttempt(int index)
            {
                // The seed mixes the generation and the attempt index, so each attempt, and each
                // re-plan generation, draws its own numbers, while the same group in the same
                // world repeats them. This assumes fewer than 1000 attempts.
                attemptRng = new DetRandom(DetRandom.Seed(Director.WorldSeed, request.GroupId, reroute ? "reroute" : "route", request.Generation * 1000 + index));
                if (reroute)
                {
                    attemptStart = rerouteFrom;
                    attemptEnd = rerouteTo;
                    // The first attempt keeps the old destination while it is still acceptable.
                    if (index != 0 || !PointOk(request, attemptEnd, Result))
                    {
                        // Attempts whose index is a multiple of 3 skip the search near the old
                        // destination and take a fresh destination sampled by length from the
                        // current position.
                        bool near = index % 3 != 0 && TryNear(request, attemptRng, Result, rerouteTo, out attemptEnd);
                        if (!near && !TryDestination(request, attemptRng, Result, rerouteFrom, out attemptEnd))
                        {
                            Reason = "no reachable destination";
                            return false;
                        }
                    }
                }
                else
                {
                    if (!TryStart(request, attemptRng, Result, out attemptStart))
                    {
                        Reason = "no start point in " + request.Entry.Source;
                        return false;
                    }
                    if (!TryDestination(request, attemptRng, Result, attemptStart, out attemptEnd))
                    {
                        Reason = "no " + request.Entry.Destinations + " destination in reach";
                        return false;
                    }
                }
                // Points less than one Cell apart may round to the same grid cell.
                if (Vector2.Distance(attemptStart, attemptEnd) < Cell)
                {
                    Reason = "start and destination are the same place";
                    return false;
                }
                search = new Grid(request, Result, attemptStart, attemptEnd, index);
                // Begin fails when the start or goal cell is closed; the attempt is dropped
                // without a search.
                if (!search.Begin())
                {
                    search = null;
                    Reason = "the start or the destination is closed";
                    return false;
                }
                return true;
            }

            private bool FinishAttempt()
            {
                List<Vector2> path = new List<Vector2>();
                search.Path(path);
                List<Vector2> route = new List<Vector2>();
                if (!Simplify(request, attemptRng, Result, search, path, attemptStart, attemptEnd, reroute, route))
                {
                    Reason = "the way found needs a longer swim than MaxSwimMeters";
                    return false;
                }
                Result.Route.Clear();
                Result.Route.AddRange(prefix);
                Result.Route.AddRange(route);
                Result.Destination = attemptEnd;
                Result.Escaped = prefix.Count > 0;
                return true;
            }
        }

        // --- search ------------------------------------------------------------------------

        // Weighted A* over a grid of Cell-sized squares laid out from the start point. The
        // heuristic is HeuristicWeight times the straight-line distance to the goal; a step
        // costs its length times the noise weight of the cell it enters, more for a grade,
        // and five times as much in water. Cells are sampled on first use and cached, and
        // the search never leaves an ellipse around its two endpoints.
        private sealed class Grid
        {
            private readonly Request request;
            private readonly Result result;
            private readonly Vector2 origin;
            private readonly Vector2 goal;
            private readonly int goalX, goalZ;
            private readonly float limit;
            private readonly float maxRisePerMetre;
            private readonly float wade;
            private readonly bool checkBiome;
            private readonly int maxExpansions;
            private readonly Vector2 noiseOffset;

            private struct CellInfo
            {
                internal bool Open;
                internal bool Water;
                internal float Height;
                internal float Weight;
            }

            internal enum Status { Running, Found, Failed }

            private long startKey, goalKey;
            private int expansions;
            private readonly Dictionary<long, CellInfo> cells = new Dictionary<long, CellInfo>();

            private readonly MinHeap open = new MinHeap();
            private readonly Dictionary<long, float> g = new Dictionary<long, float>();
            private readonly Dictionary<long, long> parent = new Dictionary<long, long>();
            private readonly HashSet<long> closed = new HashSet<long>();

            internal Grid(Request request, Result result, Vector2 start, Vector2 destination, int attempt)
            {
                this.request = request;
                this.result = result;
                origin = start;
                goal = destination;
                goalX = Mathf.RoundToInt((destination.x - start.x) / Cell);
                goalZ = Mathf.RoundToInt((destination.y - start.y) / Cell);
                // The search is limited to an ellipse with its foci at the endpoints: a 1000 m
                // straight line allows any cell whose summed distance to the two foci is at most
                // 1900 m.
                limit = Vector2.Distance(start, destination) * 1.6f + 300f;
                maxRisePerMetre = Mathf.Tan(Mathf.Clamp(McConfig.MaxSlopeDegrees.Value, 5f, 85f) * Mathf.Deg2Rad);
                wade = McConfig.WadeDepth.Value;
                checkBiome = request.Entry.Avoid != Heightmap.Biome.None;
                int span = Mathf.CeilToInt(Vector2.Distance(start, destination) / Cell);
                // The expansion budget grows with the straight span: 1000 m is 42 cells, allowing
                // 1500 + 1260 = 2760 expansions before the search gives up.
                maxExpansions = 1500 + span * 30;
                DetRandom noise = new DetRandom(DetRandom.Seed(Director.WorldSeed, request.GroupId, "meander", request.Generation * 1000 + attempt));
                noiseOffset = new Vector2(noise.Range(0f, 5000f), noise.Range(0f, 5000f));
            }

            private Vector2 Center(int x, int z)
            {
                return origin + new Vector2(x * Cell, z * Cell);
            }

            private static long Key(int x, int z)
            {
                // z is widened as an unsigned value, so negative z does not fill the upper half.
                // Unpacking x from the high bits and z from the low 32 recovers both signed
                // values.
                return ((long)x << 32) ^ (uint)z;
            }

            private CellInfo Get(int x, int z)
            {
                long key = Key(x, z);
                CellInfo info;
                if (cells.TryGetValue(key, out info)) return info;
                info = Sample(x, z);
                cells[key] = info;
                return info;
            }

            // The start and goal cells are sampled at the exact endpoints rather than at
            // their centres.
            private CellInfo Sample(int x, int z)
            {
                CellInfo info = default(CellInfo);
                // The start and goal are sampled at their true positions, so the check that they
                // are open in Begin matches the points themselves.
                Vector2 p = x == 0 && z == 0 ? origin : x == goalX && z == goalZ ? goal : Center(x, z);
                if (!WorldSampler.InsideWorld(p)) { result.Edge++; return info; }
                result.Samples++;
                info.Height = WorldSampler.Height(p);
                // Here water means deeper than WadeDepth. A swimmer gets an open water cell; a
                // non-swimmer gets a closed one.
                info.Water = WorldSampler.WaterLevel - info.Height > wade;
                if (info.Water && !request.CanSwim) { result.Water++; return info; }
                if (checkBiome && (WorldSampler.Biome(p) & request.Entry.Avoid) != 0) { result.Avoid++; return info; }
                if (WardIndex.Excluded(p)) { result.Ward++; return info; }
                info.Open = true;
                // The weight lies between 1 and 1 + NoiseStrength, that is 1 to 1.8. Each attempt
                // has its own noise offset, so different attempts meander differently.
                info.Weight = 1f + NoiseStrength * Mathf.PerlinNoise(noiseOffset.x + p.x / NoiseScale, noiseOffset.y + p.y / NoiseScale);
                return info;
            }

            // A step into an open cell is allowed unless the rise over `distance` is steeper
            // than the slope limit; water counts at the water level, and water to water is
            // always allowed.
            private bool StepOpen(CellInfo from, CellInfo to, float distance)
            {
                if (!to.Open) return false;
                if (from.Water && to.Water) return true;
                float fromLevel = from.Water ? WorldSampler.WaterLevel : from.Height;
                float toLevel = to.Water ? WorldSampler.WaterLevel : to.Height;
                // The limit scales with the step length: at 45 degrees, a 24 m straight step may
                // rise 24 m.
                if (Mathf.Abs(toLevel - fromLevel) > maxRisePerMetre * distance)
                {
                    result.Slope++;
                    return false;
                }
                return true;
            }

            internal bool Begin()
            {
                startKey = Key(0, 0);
                goalKey = Key(goalX, goalZ);
                if (!Get(0, 0).Open || !Get(goalX, goalZ).Open) return false;
                g[startKey] = 0f;
                open.Push(Heuristic(0, 0), startKey);
                return true;
            }

            // Pops up to `steps` nodes off the open set.
            internal Status Continue(int steps)
            {
                for (int i = 0; i < steps; i++)
                {
                    if (open.Count == 0) return Status.Failed;
                    long key = open.Pop();
                    // A cell can sit in the heap several times after its cost has improved; only
                    // the first pop counts and later copies are skipped.
                    if (!closed.Add(key)) continue;
                    if (key == goalKey) return Status.Found;
                    if (++expansions > maxExpansions) return Status.Failed;
                    result.Expansions++;

                    int cx = (int)(key >> 32);
                    int cz = (int)(uint)(key & 0xFFFFFFFFL);
                    CellInfo here = Get(cx, cz);
                    float paid = g[key];
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            if (dx == 0 && dz == 0) continue;
                            int nx = cx + dx;
                            int nz = cz + dz;
                            long next = Key(nx, nz);
                            if (closed.Contains(next)) continue;
                            Vector2 centre = Center(nx, nz);
                            // The limit tests the cell centre, while the start and goal cells are
                            // sampled at the exact endpoints.
                            if (Vector2.Distance(centre, origin) + Vector2.Distance(centre, goal) > limit) continue;
                            CellInfo there = Get(nx, nz);
                            // A diagonal step is Cell * sqrt(2) long.
                            float step = dx != 0 && dz != 0 ? 33.941124f : Cell;
                            if (!StepOpen(here, there, step)) continue;
                            float grade = here.Water && there.Water
                                ? 0f
                                : ((there.Water ? WorldSampler.WaterLevel : there.Height) - (here.Water ? WorldSampler.WaterLevel : here.Height)) / step;
                            // Grade is rise over run, so a grade of 0.5 multiplies the cost by
                            // 1.75, and entering water multiplies it by a further 5.
                            float cost = step * there.Weight * (1f + 3f * grade * grade) * (there.Water ? 5f : 1f);
                            float total = paid + cost;
                            float known;
                            // A neighbour is replaced only by a strictly cheaper path.
                            if (g.TryGetValue(next, out known) && known <= total) continue;
                            g[next] = total;
                            parent[next] = key;
                            open.Push(total + Heuristic(nx, nz), next);
                        }
                    }
                }
                return Status.Running;
            }

            // The cell centres from start to goal, with the exact endpoints at either end.
            internal void Path(List<Vector2> path)
            {
                List<long> keys = new List<long>();
                long key = goalKey;
                while (true)
                {
                    keys.Add(key);
                    // The walk stops at the start, or at any cell without a parent, so the path
                    // always contains at least the goal.
                    if (key == startKey || !parent.ContainsKey(key)) break;
                    key = parent[key];
                }
                keys.Reverse();
                path.Clear();
                for (int i = 0; i < keys.Count; i++)
                {
                    int x = (int)(keys[i] >> 32);
                    int z = (int)(uint)(keys[i] & 0xFFFFFFFFL);
                    path.Add(Center(x, z));
                }
                path[0] = origin;
                path[path.Count - 1] = goal;
            }

            private float Heuristic(int x, int z)
            {
                // The heuristic is weighted above 1, which trades optimality for fewer expansions:
                // the path found can cost up to 1.3 times the best.
                return HeuristicWeight * Vector2.Distance(Center(x, z), Center(goalX, goalZ));
            }

            // Whether a straight line between two points crosses only open cells, each step
            // between them within the slope limit.
            internal bool LineOpen(Vector2 a, Vector2 b)
            {
                float len = Vector2.Distance(a, b);
                // Sampling every 12 m, half a Cell, finds each cell the line passes through, apart
                // from corner grazes.
                int steps = Mathf.Max(1, Mathf.CeilToInt(len / 12f));
                int lastX = int.MinValue;
                int lastZ = int.MinValue;
                CellInfo last = default(CellInfo);
                for (int i = 0; i <= steps; i++)
                {
                    Vector2 p = Vector2.Lerp(a, b, (float)i / steps);
                    int x = Mathf.RoundToInt((p.x - origin.x) / Cell);
                    int z = Mathf.RoundToInt((p.y - origin.y) / Cell);
                    if (x == lastX && z == lastZ) continue;
                    CellInfo info = Get(x, z);
                    if (!info.Open) return false;
                    if (lastX != int.MinValue)
                    {
                        float gap = Vector2.Distance(Center(lastX, lastZ), Center(x, z));
                        // The step is given at least one Cell of run, so a slope is never judged
                        // steeper across adjacent cells than it would be in the search.
                        if (!StepOpen(last, info, Mathf.Max(Cell, gap))) return false;
                    }
                    lastX = x;
                    lastZ = z;
                    last = info;
                }
                return true;
            }
        }

        // A binary min-heap on two parallel lists: the open set of a search holds every
        // cell on its frontier at once.
        private sealed class MinHeap
        {
            private readonly List<float> priorities = new List<float>();
            private readonly List<long> keys = new List<long>();

            internal int Count
            {
                get { return keys.Count; }
            }

            internal void Push(float priority, long key)
            {
                priorities.Add(priority);
                keys.Add(key);
                int child = keys.Count - 1;
                while (child > 0)
                {
                    int parent = (child - 1) / 2;
                    if (priorities[parent] <= priorities[child]) break;
                    Swap(child, parent);
                    child = parent;
                }
            }

            internal long Pop()
            {
                long key = keys[0];
                int last = keys.Count - 1;
                // The root is swapped with the last element and removed, and the new root then
                // sinks. Popping an empty heap throws, which is why Continue checks Count first.
                Swap(0, last);
                priorities.RemoveAt(last);
                keys.RemoveAt(last);
                int at = 0;
                while (true)
                {
                    int left = at * 2 + 1;
                    int right = left + 1;
                    int pick = at;
                    if (left < keys.Count && priorities[left] < priorities[pick]) pick = left;
                    if (right < keys.Count && priorities[right] < priorities[pick]) pick = right;
                    if (pick == at) break;
                    Swap(at, pick);
                    at = pick;
                }
                return key;
            }

            private void Swap(int a, int b)
            {
                float p = priorities[a];
                priorities[a] = priorities[b];
                priorities[b] = p;
                long k = keys[a];
                keys[a] = keys[b];
                keys[b] = k;
            }
        }
    }
}
