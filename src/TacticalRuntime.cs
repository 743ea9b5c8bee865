namespace RankAndFile
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Ascent.Engine;
    using Ascent.Entities;
    using Ascent.Maps;
    using Ascent.Maps.Pathfinder;
    using Ascent.Worlds;
    using Dec;
    using Godot;

    /// <summary>
    /// The live tactical layer, built from the game's real services: roster, captain registry,
    /// suppression, drill and formation geometry. Squads stay the audience for orders; tactics
    /// refines movement, facing, contact and discipline below that.
    /// </summary>
    internal static class TacticalRuntime
    {
        /// <summary>
        /// The captain registry is installed once; every rank and level lookup below reads through
        /// it and is skipped while it is null.
        /// </summary>
        private static CaptainRegistry _registry;

        private static SquadRoster _squads;

        private static SuppressionTracker _suppression;

        private static EnemyOfficerDriver _hostiles;

        private static DrillDriver _drill;

        // The mood shown on a member caught in the open. The dec id is content we own.
        private const string PinnedMoodDec = "RankAndFile_Mood_PinnedInOpen";

        /// <summary>
        /// The pinned mood dec is cached after one lookup, and _pinnedTried stops a failed lookup
        /// from being retried or warned about again.
        /// </summary>
        private static MoodEffectDec _pinnedMood;
        private static bool _pinnedTried;

        /// <summary>
        /// Raised with the member id each time a member is caught in the open, on both the local
        /// path and the path decided elsewhere. Handler exceptions are swallowed.
        /// </summary>
        internal static Action<string> Pinned;

        /// <summary>
        /// An optional hook giving a decoration bonus to discipline per member id and squad. Null
        /// or throwing counts as zero.
        /// </summary>
        internal static Func<string, SquadRecord, double> DecorationDiscipline;

        public const int CoverRadiusTiles = 7;

        /// <summary>
        /// This budget matches the sampling pattern in CoverCandidatesNear at radius 7. Every tile
        /// with d² ≤ 9 gives 28 tiles, and the even-offset tiles out to d² ≤ 49 give another 28, so
        /// all 56 are probed.
        /// </summary>
        public const int CoverMaxTiles = 56;

        /// <summary>
        /// This budget applies only when the radius is wider than 7, where the sampled pattern
        /// holds more tiles than the 56-tile budget.
        /// </summary>
        public const int CoverMaxTilesWide = 80;

        public const int CoverDenseTiles = 3;

        public static void Install(
            CaptainRegistry registry,
            SquadRoster squads,
            SuppressionTracker suppression,
            EnemyOfficerDriver hostiles,
            DrillDriver drill)
        {
            _registry = registry;
            _squads = squads;
            _suppression = suppression;
            _hostiles = hostiles;
            _drill = drill;

            // Rewire takes the same suppression tracker that is stored above, so both read one
            // shared tracker.
            CoreLink.Rewire(suppression);
        }

        internal static CaptainRegistry Registry => _registry;

        internal static DrillDriver Drill => _drill;

        /// <summary>
        /// Visibility marker for the node-activation report: the FIRST time a decorated node is
        /// about to change behaviour it logs a ★ line, so the live log shows which decorations
        /// are actually doing something in this session. Returns true so it can wrap any
        /// branch's condition.
        /// </summary>
        private static readonly Dictionary<string, int> _fired =
            new Dictionary<string, int>(StringComparer.Ordinal);

        // The morale-shock tracker. Written by the caught-in-the-open consequence; read by
        // DisciplineOf, which folds the shock into DisciplinePolicy.ComputeAll.
        public static readonly MoraleShockTracker Shock = new MoraleShockTracker();

        /// <summary>
        /// Squad ids that have already answered contact. This keeps a squad engaged until its
        /// captain has no threat near, instead of re-checking every member on each ask.
        /// </summary>
        private static readonly HashSet<string> _engaged =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Squad id maps to (scaled clock at ask, answer). InContact reuses the answer inside its
        /// short window.
        /// </summary>
        private static readonly Dictionary<string, (double, bool)> _contactAsked =
            new Dictionary<string, (double, bool)>(StringComparer.Ordinal);

        internal static readonly FormationHeading Heading = new FormationHeading();

        internal static readonly FacingHold Front = new FacingHold();

        internal static readonly CaptainMotion Motion = new CaptainMotion();

        /// <summary>
        /// The first call for a node logs once; later calls only count. It always returns true, so
        /// it can be and-ed into any condition without changing the outcome.
        /// </summary>
        public static bool Fired(string node)
        {
            _fired.TryGetValue(node, out int count);
            _fired[node] = count + 1;

            if (count == 0)
            {
                Log.Info("[tac] ★ " + node + " FIRED for the first time — the node is changing behaviour.");
            }

            return true;
        }

        public static string FiredReport()
        {
            if (_fired.Count == 0)
            {
                return "no tactical node has fired yet.";
            }

            var report = new System.Text.StringBuilder("tactical nodes fired:");
            foreach (KeyValuePair<string, int> entry in _fired)
            {
                report.Append("  ").Append(entry.Key).Append('=').Append(entry.Value);
            }

            return report.ToString();
        }

        public static SuppressionTracker Suppression => _suppression;

        public static SquadRoster Squads => _squads;

        public static EnemyOfficerDriver Hostiles => _hostiles;

        /// <summary>
        /// A non-player human on the active map, resolved by id; null when there is none.
        /// </summary>
        public static Human HostileById(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            try
            {
                Map map = World.Active?.ActiveMap;
                if (map == null)
                {
                    return null;
                }

                // Only non-player humans match, so a player id never resolves here. The first
                // match wins if ids repeat.
                return map.GetSpawnedEntities<Human>()
                    .FirstOrDefault(h => h.Faction != FactionDecOf.Player && RankAndFileMod.IdOf(h) == id);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The nearest player human to a world point.
        /// </summary>
        public static Human NearestPlayerTo(Vector3 at)
        {
            try
            {
                // The result is null when there are no player humans or the enumeration throws.
                return RankAndFileMod.PlayerHumans()
                    .OrderBy(h => h.PositionWorld.DistanceSquaredTo(at))
                    .FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Our squad: a player-faction human, drafted, able to take orders, on the live roster.
        /// </summary>
        public static bool IsOurDraftedMember(Agent agent, out Human human, out SquadRecord squad)
        {
            human = agent as Human;
            squad = null;
            // The squad stays null on every false return. It is non-null only when the member is
            // on the roster.
            if (human == null || _squads == null)
            {
                return false;
            }

            if (human.Faction != FactionDecOf.Player)
            {
                return false;
            }

            if (!human.CanAcceptOrders || !human.Combat.IsDrafted)
            {
                return false;
            }

            squad = _squads.SquadOf(RankAndFileMod.IdOf(human));
            return squad != null;
        }

        public static Pos PosOf(Human h)
        {
            Vector3 p = h.PositionWorld;
            return new Pos(p.X, p.Y, p.Z);
        }

        public static double FormationToleranceFor(Human member, SquadRecord squad, double discipline)
        {
            // Discipline sets the base tolerance, at the default spacing. The
            // member and squad parameters are not read here.
            return FormationLayout.SlotTolerance(
                DisciplinePolicy.FormationTolerance(discipline), FormationLayout.DefaultSpacing);
        }

        /// <summary>
        /// Whether the squad is in hostile contact: a threat near the captain AND a member
        /// answering it (firing, suppressed, or seen by it). The answer is cached for a short
        /// while so repeated asks cost one world scan.
        /// </summary>
        public static bool InContact(SquadRecord squad)
        {
            if (squad == null)
            {
                return false;
            }

            // A non-finite clock reads as no contact.
            double now = RankAndFileMod.GameClockSeconds() / RankAndFileMod.GameSecondsPerRealSecond;
            // A NaN clock would make the age comparison below always false, so this returns early
            // instead of caching a NaN timestamp.
            if (double.IsNaN(now))
            {
                return false;
            }

            // Repeated asks within 0.5 of the scaled clock (game seconds / 100) return the stored
            // answer. A clock that runs backwards gives a negative age, which also reuses the
            // answer.
            if (_contactAsked.TryGetValue(squad.Id, out (double, bool) asked)
                && now - asked.Item1 < 0.5)
            {
                return asked.Item2;
            }

            bool answer = ContactNow(squad);
            // Both true and false answers are cached, so a no-contact result also holds for the
            // window.
            _contactAsked[squad.Id] = (now, answer);
            return answer;
        }

        private static bool ContactNow(SquadRecord squad)
        {
            // Sight is judged from the captain, not from whichever member asked. Once engaged a
            // squad stays engaged until the captain no longer has a threat nearby.
            Human captain = CaptainOf(squad);
            // Losing the captain or his last threat within 80 m is the only place the engaged
            // latch clears.
            if (captain == null || ThreatsNear(captain, 1).Count == 0)
            {
                _engaged.Remove(squad.Id);
                return false;
            }

            // Once latched, the squad reports contact even if no member is still firing,
            // suppressed or seen.
            if (_engaged.Contains(squad.Id))
            {
                return true;
            }

            foreach (string id in squad.MemberIds)
            {
                Human h = null;
                // This is a linear scan of player humans for each member id, so the cost grows
                // with squad size times player count.
                foreach (Human candidate in RankAndFileMod.PlayerHumans())
                {
                    if (RankAndFileMod.IdOf(candidate) == id)
                    {
                        h = candidate;
                        break;
                    }
                }

                if (h == null || h.IsDeadOrDowned)
                {
                    continue;
                }

                try
                {
                    // Firing or holding any suppression above zero counts as answering without a
                    // sight check. Only otherwise are the three nearest threats asked whether they
                    // see him.
                    bool answering = h.Attack?.IsAttacking == true
                        || (_suppression != null && _suppression.ValueOf(id) > 0);
                    if (!answering)
                    {
                        var threats = ThreatsNear(h, 3);
                        answering = threats.Count > 0 && SeenNow(h, threats);
                    }

                    if (answering)
                    {
                        _engaged.Add(squad.Id);
                        return true;
                    }
                }
                catch
                {
                    // A member whose checks throw is skipped, not treated as answering.
                    continue;
                }
            }

            return false;
        }

        /// <summary>
        /// A point the man's pathfinder can actually reach: the slot if so, else the nearest
        /// reachable point within two tiles. An unreachable slot stays the slot.
        /// </summary>
        public static bool ReachableNear(Human h, Pos slot, out Pos stand)
        {
            stand = slot;
            try
            {
                // With the slot itself reachable, stand stays the slot and no ring is searched.
                if (h.PathFinder.IsPathReachable(Vec(slot), PathEndBehavior.End))
                {
                    return true;
                }

                // Rings 1 and 2 are Chebyshev squares around the slot: 8 and 16 tiles. Ring 2 is
                // searched only when nothing in ring 1 was reachable.
                for (int ring = 1; ring <= 2; ring++)
                {
                    Pos best = slot;
                    double bestD = double.MaxValue;
                    bool found = false;
                    for (int dx = -ring; dx <= ring; dx++)
                    {
                        for (int dz = -ring; dz <= ring; dz++)
                        {
                            // This keeps only the ring's border tiles, since the inner tiles were
                            // checked on an earlier ring.
                            if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring)
                            {
                                continue;
                            }

                            var c = new Pos(slot.X + dx, slot.Y, slot.Z + dz);
                            double d = (double)dx * dx + (double)dz * dz;
                            // A tile no nearer than the best found so far is skipped before the
                            // pathfinder is asked, which saves queries. On ties the first tile
                            // found is kept.
                            if (d >= bestD)
                            {
                                continue;
                            }

                            if (h.PathFinder.IsPathReachable(Vec(c), PathEndBehavior.End))
                            {
                                best = c;
                                bestD = d;
                                found = true;
                            }
                        }
                    }

                    if (found)
                    {
                        // This is the Euclidean-nearest reachable tile on the ring. Y is copied
                        // from the slot, so height is not searched.
                        stand = best;
                        return true;
                    }
                }
            }
            catch
            {
            }

            // Failing or throwing leaves stand at the slot, as set at the start.
            return false;
        }

        public static Vector3 Vec(Pos p) => new Vector3((float)p.X, (float)p.Y, (float)p.Z);

        public static Human CaptainOf(SquadRecord squad)
        {
            if (squad == null || string.IsNullOrEmpty(squad.CaptainId))
            {
                return null;
            }

            // The first player human with the captain id is returned. A captain who is not a
            // player human yields null.
            foreach (Human h in RankAndFileMod.PlayerHumans())
            {
                if (RankAndFileMod.IdOf(h) == squad.CaptainId)
                {
                    return h;
                }
            }

            return null;
        }

        public static double DisciplineOf(Human member, SquadRecord squad)
        {
            // Captain rank and level come from the registry; the aura applies when the
            // captain is within its radius.
            Rank captainRank = Rank.None;
            int captainLevel = 0;
            bool captainNear = false;
            Human captain = CaptainOf(squad);
            // Rank, level and aura count only when the captain is both found on the map and
            // registered. Otherwise the defaults (None, 0, not near) apply.
            if (captain != null && _registry != null
                && _registry.TryGet(squad.CaptainId, out CaptainRecord captainRec))
            {
                captainRank = captainRec.Rank;
                captainLevel = captainRec.Level;
                double aura = AuraSpecs.For(captainRec).Radius;
                if (aura > 0)
                {
                    // This is a planar, squared comparison. For example, an aura of 6 admits
                    // members up to 36 in squared planar distance.
                    captainNear = PosOf(captain).PlanarDistanceSq(PosOf(member)) <= aura * aura;
                }
            }

            // This is the suppression fraction, not the raw value that ContactNow tests against
            // zero.
            double suppression = _suppression != null ? _suppression.FractionOf(RankAndFileMod.IdOf(member)) : 0;
            bool drilled = _drill != null && _drill.IsDrilled(RankAndFileMod.IdOf(member));
            bool chain = _drill != null && _drill.ChainOfCommand;
            bool veteran = squad != null && squad.IsVeteran;

            // Optional bonus from decorations; any failure counts as none.
            double decorations = 0;
            try
            {
                decorations = DecorationDiscipline?.Invoke(RankAndFileMod.IdOf(member), squad) ?? 0;
            }
            catch
            {
            }

            // The member's live morale shock (0 when none) thins discipline.
            return DisciplinePolicy.ComputeAll(
                captainLevel, captainRank, captainNear, suppression, drilled, chain, veteran,
                Shock.Value(RankAndFileMod.IdOf(member)), decorations);
        }

        /// <summary>
        /// Read-only handle on the member's live drill focus.
        /// </summary>
        internal static DrillFocus? DrillFocusOf(string id)
        {
            return _drill?.FocusOf(id);
        }

        public static SuppressionLevel SuppressionOf(Human member)
        {
            if (_suppression == null)
            {
                return SuppressionLevel.Calm;
            }

            Rank rank = Rank.None;
            int level = 0;
            // Members without a registry record are graded as Rank.None at level 0.
            if (_registry != null && _registry.TryGet(RankAndFileMod.IdOf(member), out CaptainRecord rec))
            {
                rank = rec.Rank;
                level = rec.Level;
            }

            return _suppression.LevelOf(RankAndFileMod.IdOf(member), rank, level);
        }

        /// <summary>
        /// The nearest live hostile agent to a member.
        /// </summary>
        public static Agent NearestThreat(Human h)
        {
            try
            {
                Map map = World.Active?.ActiveMap;
                if (map == null)
                {
                    return null;
                }

                // This has the same hostile filter as ThreatsNear but no range limit, so a threat
                // anywhere on the map can be returned.
                return map.GetSpawnedEntities<Agent>()
                    .Where(a => !a.IsDeadOrDowned && a.Faction != FactionDecOf.Player
                        && World.Active.FactionManager.GetRelationship(a.Faction, FactionDecOf.Player)
                           == FactionRelationship.Hostile)
                    .OrderBy(a => a.PositionWorld.DistanceSquaredTo(h.PositionWorld))
                    .FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The member's formation slot around the captain, including the captain's motion lead.
        /// The formation faces the mean position of nearby threats when there are any, else the
        /// captain's walked heading.
        /// </summary>
        public static bool SlotFor(Human member, SquadRecord squad, out Pos slot)
        {
            return SlotFor(member, squad, out slot, withLead: true);
        }

        /// <summary>
        /// The member's formation slot; with <paramref name="withLead"/> false the captain's
        /// motion lead is left out.
        /// </summary>
        public static bool SlotFor(Human member, SquadRecord squad, out Pos slot, bool withLead)
        {
            slot = default(Pos);
            if (squad == null || squad.FormationOff)
            {
                return false;
            }

            Human captain = CaptainOf(squad);
            if (captain == null)
            {
                return false;
            }

            // A member's slot index is his position in the squad's member order with the captain
            // removed. Reordering MemberIds reassigns slots.
            var others = squad.MemberIds.Where(id => id != squad.CaptainId).ToList();
            int idx = others.IndexOf(RankAndFileMod.IdOf(member));
            if (idx < 0)
            {
                return false;
            }

            Pos captainPos = PosOf(captain);

            // Facing is squad-level: every slot shares the bearing.
            double yaw;
            // Up to 8 threats within 80 m of the captain set the facing, so one flanking enemy
            // among many shifts the bearing only partly.
            var threats = ThreatsNear(captain, 8);
            if (threats.Count > 0)
            {
                // The threat mean is planar; its Y is set to 0 because FacingYaw is only fed X and
                // Z here.
                double ax = 0, az = 0;
                foreach (Agent t in threats)
                {
                    ax += t.PositionWorld.X;
                    az += t.PositionWorld.Z;
                }

                double facing = FormationField.FacingYaw(
                    captainPos, new Pos(ax / threats.Count, 0, az / threats.Count));
                // FacingHold smooths or holds the bearing per captain over a real-time clock (ms /
                // 1000), not the game clock.
                yaw = Front.Of(squad.CaptainId, facing, Godot.Time.GetTicksMsec() / 1000.0);
            }
            else
            {
                // A clear captain drops its held facing; the formation runs at the captain's
                // walked heading.
                Front.Forget(squad.CaptainId);
                yaw = Heading.Of(squad.CaptainId, captainPos);
            }

            Pos[] slots = FormationField.WorldSlots(captainPos, yaw, squad.Formation, others.Count);
            // This guards against the layout producing fewer slots than members.
            if (idx >= slots.Length)
            {
                return false;
            }

            // The lead is added on X and Z only, so the slot keeps the height given by the layout.
            Pos lead = withLead ? Motion.Lead(squad.CaptainId) : new Pos(0.0, 0.0, 0.0);
            slot = new Pos(slots[idx].X + lead.X, slots[idx].Y, slots[idx].Z + lead.Z);
            return true;
        }

        public static bool HasPawnUnderGuns(Agent enemy, Human pawn)
        {
            try
            {
                Map map = World.Active?.ActiveMap;
                if (map == null || enemy == null || enemy.IsDeadOrDowned)
                {
                    return false;
                }

                // Engagement radius: at least 3 m, widened to the range of a ranged weapon.
                double contactR = 3.0;
                // The active weapon is preferred; the inventory primary is the fallback. A melee
                // or missing weapon leaves the 3 m radius.
                Weapon wp = enemy.Combat?.ActiveWeapon ?? enemy.Inventory?.PrimaryWeapon;
                if (wp?.WeaponDec != null && wp.WeaponDec.IsRanged)
                {
                    // For example, a ranged weapon of range 40 gives a 40 m radius; a range below
                    // 3 still gives 3.
                    contactR = Math.Max(contactR, (double)wp.WeaponDec.Range);
                }

                Vector3 ep = enemy.PositionWorld;
                if (ep.DistanceSquaredTo(pawn.PositionWorld) > contactR * contactR)
                {
                    return false;
                }

                var origin = ep;
                // Range is checked first so the sight line is traced only for pawns already inside
                // the radius.
                return LineOfSight.IsVisibleTo(enemy, pawn, map, ref origin);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A member caught in the open: at most once per 20 s per man, raise the cascade, add a
        /// morale shock and a near-miss of suppression scaled by rank, drill, veterancy and mood,
        /// and show the pinned mood.
        /// </summary>
        public static void CaughtInOpen(Human h, SquadRecord squad)
        {
            try
            {
                string id = RankAndFileMod.IdOf(h);

                // Once per man per 20 s.
                ulong now = Godot.Time.GetTicksMsec();
                // The 20 000 ms throttle is per member id on real ticks. The timestamp is written
                // before any effect, so a later failure still uses up the window.
                if (_caughtAt.TryGetValue(id, out ulong atMs) && now - atMs < 20000)
                {
                    return;
                }

                _caughtAt[id] = now;

                try
                {
                    Pinned?.Invoke(id);
                }
                catch
                {
                }

                Rank rank = Rank.None;
                int level = 0;
                if (_registry != null && _registry.TryGet(id, out CaptainRecord rec))
                {
                    rank = rec.Rank;
                    level = rec.Level;
                }

                bool veteran = squad != null && squad.IsVeteran;
                bool drilled = _drill != null && _drill.IsDrilled(id);

                // NaN marks mood as unknown for ShockFor when there is no mood or reading it
                // throws.
                double mood = double.NaN;
                try
                {
                    if (h.Mood != null)
                    {
                        mood = h.Mood.CurrentMood;
                    }
                }
                catch
                {
                    // NaN stays: mood unknown
                }

                bool focusAndCover = _drill != null
                    && _drill.FocusOf(id).GetValueOrDefault() == DrillFocus.FireAndCover;

                double shock = ExposurePolicy.ShockFor(
                    rank, level, veteran, drilled, mood, focusAndCover);
                // The shock is added to the member's running total. DisciplineOf reads the total,
                // not this single hit.
                double total = Shock.Add(id, shock);

                double near = ExposurePolicy.SuppressionFor(rank, level);
                _suppression?.AddNearMiss(id, near);

                ShowPinnedStatus(h);

                Log.Info("[tac] caught in the open: " + id + " (" + rank
                    + " L" + level + (veteran ? ", veteran" : "")
                    + (drilled ? ", drilled" : "")
                    + ", mood " + (double.IsNaN(mood) ? "?" : mood.ToString("0.00"))
                    + ") — discipline −" + shock.ToString("0.00")
                    + " (shock now " + total.ToString("0.00")
                    + "), suppression +" + (near * SuppressionPolicy.NearMissAccrual).ToString("0")
                    + " → " + SuppressionOf(h) + ", status 'pinned down in the open'");
            }
            catch (Exception e)
            {
                Log.Warn("[tac] caught-in-open failed: " + e.Message);
            }
        }

        private static readonly Dictionary<string, ulong> _caughtAt =
            new Dictionary<string, ulong>(StringComparer.Ordinal);

        /// <summary>
        /// Shows the pinned-down mood on the member. The mood dec is looked up once; when it is
        /// missing a warning is logged once and nothing is shown.
        /// </summary>
        private static void ShowPinnedStatus(Human h)
        {
            if (!_pinnedTried)
            {
                _pinnedTried = true;
                try
                {
                    _pinnedMood = Database<MoodEffectDec>.Get(PinnedMoodDec);
                }
                catch
                {
                    // null below — the warn fires once, the status stays dark
                }

                if (_pinnedMood == null)
                {
                    Log.Warn("[tac] mood dec " + PinnedMoodDec
                        + " missing — no status shown");
                }
            }

            if (_pinnedMood != null && h.Mood != null)
            {
                // Each call adds a timed effect for the dec's duration. It runs at most once per
                // throttle window on the local path, but nothing here throttles the other path.
                h.Mood.AddTimedMoodEffect(_pinnedMood, _pinnedMood.DurationHours);
            }
        }

        /// <summary>
        /// The side effects of a caught-in-the-open decision made elsewhere, whose shock has
        /// already been added: raise the cascade, show the pinned mood and log.
        /// </summary>
        internal static void CaughtInOpenConsequences(Human h, double shock, double total)
        {
            try
            {
                // No throttle or shock is applied here; the caller has already added it and
                // supplies both figures for the log.
                string id = RankAndFileMod.IdOf(h);
                try
                {
                    Pinned?.Invoke(id);
                }
                catch
                {
                }

                ShowPinnedStatus(h);

                Log.Info("[tac] caught in the open (Combat Core): " + id
                    + " — discipline −" + shock.ToString("0.00")
                    + " (shock now " + total.ToString("0.00")
                    + ") → " + SuppressionOf(h) + ", status 'pinned down in the open'");
            }
            catch (Exception e)
            {
                Log.Warn("[tac] caught-in-open consequences failed: " + e.Message);
            }
        }

        /// <summary>
        /// The nearest live hostile agents within range of the man, nearest first. Scans the
        /// loaded map only.
        /// </summary>
        public static List<Agent> ThreatsNear(Human h, int max = 3, double rangeM = 80.0)
        {
            try
            {
                Map map = World.Active?.ActiveMap;
                if (map == null)
                {
                    return new List<Agent>();
                }

                // This compares squared distances, so the 80 m default range becomes 6400 with no
                // square root.
                double r2 = rangeM * rangeM;
                return map.GetSpawnedEntities<Agent>()
                    .Where(a => !a.IsDeadOrDowned && a.Faction != FactionDecOf.Player
                        && World.Active.FactionManager.GetRelationship(a.Faction, FactionDecOf.Player)
                           == FactionRelationship.Hostile
                        && a.PositionWorld.DistanceSquaredTo(h.PositionWorld) <= r2)
                    .OrderBy(a => a.PositionWorld.DistanceSquaredTo(h.PositionWorld))
                    .Take(max)
                    .ToList();
            }
            catch
            {
                return new List<Agent>();
            }
        }

        /// <summary>
        /// Whether the man, at <paramref name="at"/> in the given posture, has line of sight to
        /// any threat.
        /// </summary>
        public static bool SeenAt(Human h, List<Agent> threats, Vector3 at, PostureType posture)
        {
            Map map = World.Active?.ActiveMap;
            if (map == null)
            {
                return false;
            }

            Vector3 ignored = default(Vector3);
            foreach (Agent t in threats)
            {
                // The man is the viewer here, placed at the given point and posture. This is the
                // reverse of SeenNow, where each threat is the viewer.
                if (LineOfSight.IsVisibleTo(h, t, map, at, posture, ref ignored))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Can ANY threat see the man where he stands right now?
        /// </summary>
        public static bool SeenNow(Human h, List<Agent> threats)
        {
            Map map = World.Active?.ActiveMap;
            if (map == null)
            {
                return false;
            }

            Vector3 ignored = default(Vector3);
            foreach (Agent t in threats)
            {
                // Each threat looks at the man from its own position; the origin output is
                // discarded.
                if (LineOfSight.IsVisibleTo(t, h, map, ref ignored))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Candidate cover tiles around a pawn, hidden from the threats when prone, with the
        /// crouching and standing checks already answered. Unsorted.
        /// </summary>
        public static List<CoverCandidate> CoverCandidatesNear(Human pawn, List<Agent> threats, int radiusTiles = CoverRadiusTiles)
        {
            var candidates = new List<CoverCandidate>();
            try
            {
                // With no threats every tile counts as hidden, so the scan is skipped rather than
                // filling the list.
                if (threats == null || threats.Count == 0)
                {
                    return candidates;
                }

                var here = pawn.PositionWorld.ToMapSpace();
                var probe = new List<Vector3I>();
                for (int dx = -radiusTiles; dx <= radiusTiles; dx++)
                {
                    for (int dz = -radiusTiles; dz <= radiusTiles; dz++)
                    {
                        if (dx == 0 && dz == 0)
                        {
                            continue;
                        }

                        int d2 = dx * dx + dz * dz;
                        if (d2 > radiusTiles * radiusTiles)
                        {
                            continue;
                        }

                        // Every tile within three, then every other tile further out.
                        if (d2 <= CoverDenseTiles * CoverDenseTiles || ((dx & 1) == 0 && (dz & 1) == 0))
                        {
                            probe.Add(new Vector3I(here.X + dx, here.Y, here.Z + dz));
                        }
                    }
                }

                // Nearest the man first, so the tile budget is spent close to him.
                probe.Sort((a, b) =>
                    (((a.X - here.X) * (a.X - here.X)) + ((a.Z - here.Z) * (a.Z - here.Z)))
                        .CompareTo(((b.X - here.X) * (b.X - here.X)) + ((b.Z - here.Z) * (b.Z - here.Z))));

                foreach (var tile in probe.Take(radiusTiles > CoverRadiusTiles ? CoverMaxTilesWide : CoverMaxTiles))
                {
                    var pos = tile.ToWorldSpace();
                    // Only tiles hidden when prone become candidates. The crouching and standing
                    // checks run only for those tiles, to save sight traces.
                    if (!SeenAt(pawn, threats, pos, PostureTypeOf.Prone))
                    {
                        bool crouch = !SeenAt(pawn, threats, pos, PostureTypeOf.Crouching);
                        bool prone = crouch && !SeenAt(pawn, threats, pos, PostureTypeOf.Standing);
                        candidates.Add(new CoverCandidate(
                            new Pos(pos.X, pos.Y, pos.Z), prone, crouch, true));
                    }
                }
            }
            catch (Exception e)
            {
                // A failure partway returns the candidates gathered so far rather than an empty
                // list.
                Log.Warn("[tac] cover scan failed: " + e.Message);
            }

            return candidates;
        }
    }
}
