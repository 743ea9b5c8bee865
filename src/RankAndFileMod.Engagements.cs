using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using AshForge.ModLoader;


namespace RankAndFile;

public sealed partial class RankAndFileMod: IAshForgeModContext
{
    private void LoadDoctrines(ModSaveLoad info)
    {
        DoctrineAdapter.Book = LoadRoster<DoctrineBook>(info, DoctrineBook.Deserialize)
                               ?? new DoctrineBook();
        Log.Info("custom doctrines loaded: " + DoctrineAdapter.Book.Count
                 + " (existed=" + (info != null && info.Existed) + ").");
    }

    /// <summary>
    /// Restore the colonist-bar order and hand it to the bar's composition —
    /// the saved order survives a load rather than resetting to recruitment
    /// order.
    /// </summary>
    private void LoadBarOrder(ModSaveLoad info)
    {
        List<string> order = LoadRoster<List<string>>(info, blob =>
            ColonistBarOrder.DeserializeOrder(blob, IdentityBridge.FromPersistedKey))
                             ?? new List<string>();
        ColonistBar.CustomOrder = order;
        Log.Info("bar order loaded: " + order.Count + " pawn(s) (existed="
                 + (info != null && info.Existed) + ").");
    }
    /// <summary>
    /// Write the foreign-service record for the save, prefixed with the
    /// save's nonce. Fenced off when the identity bridge is not installed;
    /// null when no pawn order is staged for this save.
    /// </summary>
    private string SaveForeignService()
    {
        if (!IdentityBridge.Installed)
        {
            throw new NotSupportedException(PersistenceFenceMessage);
        }
        // Fail closed at the writer too: with no order staged there is no
        // way to bind a roster key at load. Skip the blob instead so the
        // damage stays visible as a missing section.
        if (!IdentityBridge.HasStagedOrder)
        {
            Log.Warn("[identity] no pawn order staged for this save — "
                     + "skipping the foreign-service blob.");
            return null;
        }
        // The nonce goes in front of the serialized blob so that LoadRoster can reject a sidecar
        // written for a different save.
        return WithNonce(_foreign.Serialize(IdentityBridge.ToPersistedKey));
    }

    private void LoadForeignService(ModSaveLoad info)
    {
        _foreign = LoadRoster<ForeignServiceRegistry>(info, blob =>
            ForeignServiceRegistry.Deserialize(blob, IdentityBridge.FromPersistedKey))
                   ?? new ForeignServiceRegistry();
        // Any engagement still open from the previous world is dropped, so its latches cannot
        // credit squads from the newly loaded roster.
        _engagement.Abandon();
        Log.Info("foreign service loaded: " + _foreign.Log.Count
                 + " history line(s) (existed=" + (info != null && info.Existed) + ").");
    }

    /// <summary>
    /// Restore the squads and rebind the squad controls and the tactical
    /// runtime to the restored roster.
    /// </summary>
    private void LoadSquads(ModSaveLoad info)
    {
        _squads = LoadRoster<SquadRoster>(info, blob =>
            SquadRoster.Deserialize(blob, IdentityBridge.FromPersistedKey))
                  ?? new SquadRoster();
        // Controls are rebound before the runtime is reinstalled, so both read the same new roster
        // object.
        SquadControl.Rebind(_squads);
        // A freshly-loaded world needs the context re-installed onto the NEW
        // roster.
        TacticalRuntime.Install(_registry, _squads, _suppression, _officers,
                                _drill);
        // Structure lookups cached against the old world are discarded once the roster is swapped.
        StructureAdapter.Invalidate();
        Log.Info("squads loaded: " + _squads.Count + " squad(s) (existed="
                 + (info != null && info.Existed) + ").");
    }
    /// <summary>
    /// Shared roster recovery for the typed blobs. A roster is restored only
    /// when the identity bridge is installed, the save carries a resolved
    /// pawn order and the blob's nonce matches this save; otherwise the
    /// caller starts from an empty roster.
    /// </summary>
    private static T LoadRoster<T>(ModSaveLoad info, Func<string, T> parse)
        where T : class
    {
        // An absent record, a record that did not exist, or an empty payload all return null, and
        // every caller then substitutes a fresh empty roster.
        if (info is not { Existed: true } || string.IsNullOrEmpty(info.Data))
        {
            return null;
        }
        if (!IdentityBridge.Installed)
        {
            // Without the bridge a rebind would attach records to arbitrary
            // pawns.
            Log.Warn("[identity] a saved roster exists but the bridge is not "
                     + "installed — refusing to restore it rather than rebind "
                     + "records to arbitrary pawns.");
            return null;
        }
        if (!IdentityBridge.HasResolvedOrder)
        {
            // No pawn order to bind keys through: binding by loader order
            // would attach captains and squads to arbitrary pawns. Start clean.
            Log.Info("[identity] this save carries no Rank and File pawn "
                     + "order (saved before the mod was added) — starting "
                     + "from an empty roster.");
            return null;
        }
        // The blob carries the save's nonce (see WithNonce for why): a
        // mismatch means sidecar and save were not written together, and
        // applying them would bind one save's rosters onto another save's
        // pawns. Start the roster clean rather than rebind arbitrarily.
        SplitNonce(info.Data, out string nonce, out string blob);
        if (!IdentityBridge.NonceMatches(nonce))
        {
            Log.Warn("[identity] the saved roster does not belong to this save "
                     + "file (sidecar and save were not written together) — "
                     + "resetting the roster rather than binding records to "
                     + "the wrong pawns.");
            return null;
        }
        // The parser sees only the payload after the nonce line, never the prefix.
        return parse(blob);
    }

    /// <summary>
    /// Prefix a blob with the staged save nonce, so a load can tell whether
    /// the blob and the save were written together.
    /// </summary>
    private static string WithNonce(string blob) =>
        NoncePrefix + IdentityBridge.StagedNonce + "\n" + blob;

    /// <summary>
    /// Strip a present nonce prefix. Pre-nonce blobs have none.
    /// </summary>
    private static void SplitNonce(string data, out string nonce, out string blob)
    {
        nonce = null;
        blob = data ?? "";
        if (!blob.StartsWith(NoncePrefix, StringComparison.Ordinal))
        {
            // Data without the prefix passes through whole with a null nonce, so the nonce check
            // decides whether such a blob is accepted.
            return;
        }
        int eol = blob.IndexOf('\n');
        if (eol < 0)
        {
            blob = "";
            return;
        }
        // A prefix with no newline after it yields a null nonce and an empty blob rather than
        // treating the whole text as payload. Example: "prefix + abc\nXYZ" gives nonce "abc" and
        // blob "XYZ"; surrounding whitespace in the nonce is trimmed.
        nonce = blob.Substring(NoncePrefix.Length, eol - NoncePrefix.Length)
                    .Trim();
        blob = blob.Substring(eol + 1);
    }

    /// <summary>
    /// Rebuild the ledger-borrowing drivers against the current registry.
    /// </summary>
    private void RebindDrivers()
    {
        ResearchGates.Done = ResearchComplete;
        // Each driver is rebuilt on the current registry. Keeping the previous instances would
        // leave them reading a stale registry.
        _aura = new AuraDriver(_registry);
        _command = new CommandDriver(_registry);
        // Ordered command: each tactic resolves to its own order handler;
        // an unknown tactic orders nothing.
        _command.Effect = (id, def) =>
        {
            if (def.Id == TacticCatalog.FallBack.Id) { return FallBackOrdered(id); }
            if (def.Id == TacticCatalog.SetAmbush.Id) { return AmbushOrdered(id); }
            if (def.Id == TacticCatalog.Charge.Id)    { return ChargeOrdered(id); }
            if (def.Id == TacticCatalog.SuppressingVolley.Id) { return VolleyOrdered(id); }
            if (def.Id == TacticCatalog.Flank.Id) { return FlankOrdered(id); }
            if (def.Id == TacticCatalog.GuardPost.Id) { return GuardOrdered(id); }
            if (def.Id == TacticCatalog.Patrol.Id) { return PatrolOrdered(id); }
            if (def.Id == TacticCatalog.FocusFire.Id) { return FocusFireOrdered(id); }
            if (def.Id == TacticCatalog.Rally.Id) { return RallyOrdered(id); }
            return null;
        };
        // The drill driver must exist before the runtime install below, since it is passed into
        // that install.
        _drill = new DrillDriver(_registry, PawnById, m => Info(m));
        // Deferred share-load: the restored drill roster is handed to the
        // driver as soon as the driver exists.
        if (_drilledLoaded != null)
        {
            // A drill roster restored before the driver existed is applied here; without this step
            // it would be lost.
            _drill.Load(_drilledLoaded);
        }
        // Rebuild the menu's context with the new drivers.
        TacticalRuntime.Install(_registry, _squads, _suppression, _officers,
                                _drill);
    }

    /// <summary>
    /// Arm the core link, run the stance ticks, and decay suppression and
    /// shock on their own clock.
    /// </summary>
    private void SuppressionTick()
    {
        CoreLink.CombatActions = CombatActionsOf;
        // With no command driver yet, the rally bonus is zero.
        CoreLink.RallyBonusOf = id => _command != null ? _command.Rally.BonusOf(id) : 0d;
        CoreLink.TryLink();
        // Each stance tick is isolated, so a failure in one still lets the other tick and the
        // decay below run.
        try { AmbushStanceTick(); } catch (Exception ex) { Log.Warn("[tac] ambush stance tick failed: " + ex.Message); }
        try { BoundingStanceTick(); } catch (Exception ex) { Log.Warn("[tac] bounding stance tick failed: " + ex.Message); }
        // Suppression and shock decay over the same elapsed span. Both read this one clock
        // reading, so they stay in step.
        double elapsed = ElapsedTunedSeconds(ref _lastSuppressionClock);
        _suppression.DecayAll(elapsed,
                              // A drilled squad's suppression recovery is
                              // scaled by its drill.
                              id => _drill != null
                                  ? _drill.SuppressionDecayMult(id) : 1.0);
        TacticalRuntime.Shock.DecayAll(elapsed);
    }

    /// <summary>
    /// Motion re-check: unit-driven formation state changes
    /// (move ordered, arrived, engaged) are noticed within a beat
    /// without a save/load round cycle.
    /// </summary>
    private void FormationTick()
    {
        _formationAcc += ElapsedTunedSeconds(ref _lastFormationClock);
        // Time accumulates across calls. Example: ticks of 0.4, 0.4 and 0.3 tuned seconds fire
        // once at 1.1, and the whole 1.1 is passed on.
        if (_formationAcc < 1.0)
        {
            // Once per tuned second is plenty.
            return;
        }
        FormationMotion.Tick(_formationAcc);
        // The accumulator resets to zero, not to the remainder, so any excess beyond one second is
        // not carried into the next beat.
        _formationAcc = 0.0;
    }

    /// <summary>
    /// The game's own clock in game seconds; NaN when no world is
    /// ticking (menu).
    /// </summary>
    internal static double GameClockSeconds()
    {
        try
        {
            Ascent.Worlds.World world = Ascent.Worlds.World.Active;
            if (world == null || world.Time == null)
            {
                return double.NaN;
            }
            return world.Time.CurrentTime.TotalSeconds;
        }
        catch
        {
            return double.NaN;
        }
    }

    /// <summary>
    /// Game seconds elapsed since the last call, converted to tuned seconds.
    /// <paramref name="last"/> starts NaN (the first call only latches).
    /// Zero while unclocked or when the clock has not advanced.
    /// </summary>
    private static double ElapsedTunedSeconds(ref double last)
    {
        double now = GameClockSeconds();
        if (double.IsNaN(now))
        {
            return 0.0;
        }
        if (double.IsNaN(last))
        {
            // The first call only records the clock reading, so a freshly loaded world never sees
            // a huge jump from game start.
            last = now;
            return 0.0;
        }
        double elapsed = now - last;
        last = now;
        // A clock that stalled or ran backwards, for example after a load, gives zero rather than
        // negative decay.
        if (elapsed <= 0.0)
        {
            return 0.0;
        }
        // Example: if GameSecondsPerRealSecond is 60, then 120 game seconds become 2 tuned
        // seconds.
        return elapsed / GameSecondsPerRealSecond;
    }

    /// <summary>
    /// Command cadence: the command driver ticks and prunes on its own
    /// clock, independent of formation motion.
    /// </summary>
    private void CommandTick()
    {
        // Combat is live hostiles, or the development bypass.
        bool inCombat = _inCombatDev || AnyHostilePresent();
        // The elapsed time is taken even if the driver is null, so the command clock keeps
        // latching while no driver exists.
        _command?.Tick(ElapsedTunedSeconds(ref _lastCommandClock), inCombat,
                       StructureAdapter.CommandPostPresent());
        _command?.Prune();
    }

    /// <summary>
    /// Tactical Drill upkeep. Same dev bypass as command: the
    /// development-only switch treats squad members as under fire.
    /// </summary>
    private void DrillTick()
    {
        _drill?.Tick(ElapsedTunedSeconds(ref _lastDrillClock),
                     _inCombatDev || AnyHostilePresent());
    }

    /// <summary>
    /// Engagement detection. Outside an engagement, run the presence sweeps
    /// and clear stale latches. While an engagement is active and a hostile
    /// is present, latch the committed squads, the hostile count, the
    /// diplomatic presence (throttled) and the Standard; once the hostiles
    /// that were seen are gone, close the engagement.
    /// </summary>
    private void EngagementTick()
    {
        try
        {
            if (!_engagement.Active)
            {
                // The presence sweeps run only between engagements.
                CommanderSweep();
                LifesaverSweep();
                // Safety: a stale committed count or fight intent left
                // behind is cleared.
                if (_sawHostiles || _engagedSquads.Count > 0)
                {
                    _sawHostiles = false;
                    _engagedSquads.Clear();
                    ClearFightLatches();
                    _alliesPresent.Clear();
                    _defendedSiteFactionId = null;
                }
                return;
            }

            // While hostiles remain, the engagement is only observed. It closes on the first tick
            // after they are gone.
            if (AnyHostilePresent())
            {
                _sawHostiles = true;
                LatchCommittedSquads();
                _engagement.NoteHostiles(HostileCount());
                // The diplomatic presence sweep runs on its own throttle.
                if (--_diploLatchSkip <= 0)
                {
                    _diploLatchSkip = 4;
                    LatchDiplomaticPresence();
                }
                // Was the Standard up at any point in the fight (not just at the
                // end)? — set here while it is observed.
                _engagement.NoteStandardsIntact(StructureAdapter.AnyStandardPlanted());
                return;
            }

            // Nothing hostile was ever seen in this engagement: nothing to close.
            if (!_sawHostiles)
            {
                return;
            }

            // No hostile remains → the battle is over.
            EndEngagement(AnyPlayerHumanAlive());
        }
        catch (Exception ex)
        {
            Log.Warn("[fight] tick failed (non-fatal): " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Mark committed squads from direct observation: a drafted
    /// player-human means "my squad is in this fight."
    /// </summary>
    private void LatchCommittedSquads()
    {
        foreach (Ascent.Entities.Human p in PlayerHumans())
        {
            if (p == null || IsDeadOrDowned(p))
            {
                continue;
            }
            try
            {
                // Only drafted pawns count as committed. A pawn whose combat state throws while
                // being read is skipped rather than counted.
                if (p.Combat == null || !p.Combat.IsDrafted)
                {
                    continue;
                }
            }
            catch
            {
                continue;
            }
            string id = IdOf(p);
            if (string.IsNullOrEmpty(id))
            {
                continue;
            }
            // Committed pawns are collected in a set, so the count reported below covers every
            // drafted pawn seen during the fight, squad or not.
            _fightCommitted.Add(id);
            SquadRecord squad = _squads.SquadOf(id);
            if (squad != null)
            {
                _engagedSquads.Add(squad.Id);
                LatchFightFacts(squad);
                // Squad membership is what links a pawn's fight facts and Standard presence to
                // that squad.
                LatchAtStandard(p, squad);
            }
        }
        _engagement.NoteCommitted(_fightCommitted.Count);
    }

    /// <summary>
    /// The Foreign Service presence sweep: latch the
    /// diplomatic facts the engagement-end triggers read — the defended site
    /// and each allied platoon visibly present on the map.
    /// Detection only; nothing is awarded here.
    /// </summary>
    private void LatchDiplomaticPresence()
    {
        try
        {
            string defended = ForeignServiceAdapter.DefendedAlliedSite();
            if (!string.IsNullOrEmpty(defended))
            {
                // A later sweep that finds no defended site leaves the one found earlier in place.
                _defendedSiteFactionId = defended;
            }
            foreach (AwardingFaction candidate in ForeignServiceAdapter.AwardCandidates())
            {
                if (candidate.PresentOnMap && !string.IsNullOrEmpty(candidate.FactionId))
                {
                    // Allies seen at any point accumulate, so one that leaves before the end still
                    // counts.
                    _alliesPresent.Add(candidate.FactionId);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn("[fs] presence latch failed (non-fatal): " + ex.Message);
        }
    }

    /// <summary>
    /// Close an engagement and credit the committed squads.
    /// </summary>
    private void EndEngagement(bool won)
    {
        EngagementReport report = _engagement.End(won);
        // The combat ledger closes together with the engagement, before any credit is handed out.
        CombatLog.Ledger.CloseBattle();

        // Credit ONLY committed squads; a wiped-out squad gets no
        // history line.
        List<string> toCredit = new List<string>(_engagedSquads);
        _engagedSquads.Clear();
        _sawHostiles = false;
        Info("[fight] engagement over — " + (won ? "won" : "lost")
             + ", committed " + report.FriendlyStrength + ", casualties "
             + report.FriendlyCasualties + ", squads involved " + toCredit.Count
             + (report.MajorFight ? ", major" : "") + ".");

        foreach (string squadId in toCredit)
        {
            // A squad disbanded during the fight is skipped.
            if (!_squads.TryGet(squadId, out SquadRecord record))
            {
                continue;
            }
            bool anyAlive = AnyMemberAlive(record);
            // The engagement is credited before the survival check is acted on, so the roster is
            // told about a wiped-out squad too; only the history line and messages are skipped.
            bool graduated = _squads.CreditEngagement(squadId, won, anyAlive);
            if (!anyAlive)
            {
                Warn("[fight] " + record.Name + " was wiped out — no credit.");
                continue;
            }
            RecordHistory(record, HistoryKind.Battle,
                          (won ? "won" : "lost") + " · engagement " + record.Battles
                          + (report.FriendlyCasualties > 0
                                 ? " · " + report.FriendlyCasualties
                                     + " colony casualt" + (report.FriendlyCasualties == 1 ? "y" : "ies")
                                 : ""));
            if (graduated)
            {
                Info("[fight] ★ " + VeterancyPolicy.GraduationLine(record.Name, record.Battles));
                OnGraduated(record);
            }
            else
            {
                Info("[fight] " + record.Name + " came through it ("
                     + record.Battles + " engagement(s)"
                     + (record.IsVeteran ? ", veteran unit" : "") + ").");
            }
        }

        // Decorations and foreign awards both consume the same report and committed list.
        AwardDecorations(report, toCredit, won);

        // Foreign Service: the SAME engagement record, one further consumer.
        IssueForeignAwards(report, toCredit);
    }

    /// <summary>
    /// Evaluate the foreign-service deeds over this engagement and issue
    /// them to the surviving captains of the committed squads. On a won
    /// engagement, cooperation is credited to each allied faction present.
    /// </summary>
    private void IssueForeignAwards(EngagementReport report, List<string> committed)
    {
        try
        {
            List<ForeignDeed> deeds = ForeignServiceTriggers.Evaluate(report);
            List<AwardingFaction> candidates = ForeignServiceAdapter.AwardCandidates();
            // A faction latched as present during the fight counts as
            // present on the map.
            for (int i = 0; i < candidates.Count; i++)
            {
                AwardingFaction c = candidates[i];
                if (!c.PresentOnMap && _alliesPresent.Contains(c.FactionId))
                {
                    // AwardingFaction is copied in and written back by index. This matters if it
                    // is a struct, where changing the loop copy alone would be lost.
                    c.PresentOnMap = true;
                    candidates[i] = c;
                }
            }
            // Sustained cooperation: shared victory this engagement.
            if (report.Won)
            {
                foreach (AwardingFaction faction in candidates)
                {
                    if (faction.PresentOnMap
                        && faction.AcceptsRelationshipChange
                        && ForeignServiceTriggers.IsSustainedCooperation(
                               _foreign.CreditCooperation(faction.FactionId))
                        && !deeds.Contains(ForeignDeed.SustainedCooperation))
                    {
                        deeds.Add(ForeignDeed.SustainedCooperation);
                    }
                }
            }
            if (deeds.Count == 0)
            {
                Info("[fs] no deeds earned this engagement.");
                return;
            }
            Info("[fs] deeds earned: " + string.Join(", ", deeds) + ".");
            // Deeds are evaluated and logged before the research gate, so the player sees what was
            // earned even when nothing can be accepted.
            if (!ForeignServiceAdapter.ProtocolsResearched)
            {
                Info("[fs] ... but Foreign Service Protocols is not "
                     + "researched, so nothing can be accepted (§9.5).");
                return;
            }
            List<KeyValuePair<string, string>> recipients =
                AwardRecipients(committed);
            if (recipients.Count == 0)
            {
                Info("[fs] ... but no surviving captain was in it, so "
                     + "there is nobody to decorate.");
                return;
            }
            ForeignServiceAdapter.ReadBands(out double minNeutral,
                                            out double minFriendly,
                                            out double maxStanding);
            long now = ForeignServiceAdapter.NowTicks();
            bool printedRefusals = false;
            foreach (KeyValuePair<string, string> recipient in recipients)
            {
                IssuancePlan plan = ForeignServiceIssuance.Plan(
                    deeds, candidates, _defendedSiteFactionId,
                    _foreign.AwardsOf(recipient.Key),
                    minNeutral, minFriendly, maxStanding, now, ForeignServiceAdapter.BaseCooldownTicks, null);
                // The same refusals would repeat for every recipient in a
                // big engagement; the line is about the engagement, so it
                // prints once.
                if (!printedRefusals)
                {
                    printedRefusals = true;
                    foreach (string refusal in plan.Refusals)
                    {
                        Info("[fs] not awarded — " + refusal);
                    }
                }
                foreach (PlannedAward pick in plan.Awards)
                {
                    ForeignMedal medal = ForeignMedalCatalog.ById(pick.MedalId);
                    // An award whose medal id is not in the catalogue is dropped without a
                    // message.
                    if (medal != null)
                    {
                        GrantForeignAward(recipient.Key, recipient.Value,
                                          pick.FactionId, medal, pick.Tier,
                                          pick.Deed.ToString(), now);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn("[fs] award issuance failed (non-fatal): " + ex.Message);
        }
    }

    /// <summary>
    /// One awarded decoration made true, in order: registry, the faction's
    /// standing effect, then the medal's trait. A faction that cannot be
    /// resolved warns and skips the standing effect; it never takes the
    /// award with it.
    /// </summary>
    private bool GrantForeignAward(string holderId, string holderName,
                                   string factionId, ForeignMedal medal,
                                   AwardTier tier, string why, long now)
    {
        // A new record is built unflagged and timestamped with the same tick value used for the
        // plan.
        AwardRecord record = new AwardRecord(factionId, medal.MedalId,
                                             (int)tier, now, false);
        // False on a refused grant: the effect is not applied.
        if (!_foreign.Grant(holderId, holderName, record, medal, now))
        {
            return false;
        }
        Info("[fs] ★ " + factionId + " awards " + medal.Label + " (" + tier
             + ") to " + holderName + " for " + why + ".");
        // The citation credit for this holder and faction feeds the
        // standing effect.
        double credited = CreditCitation(holderId, factionId);
        Ascent.Worlds.FactionDec factionDec = ForeignServiceAdapter.FactionDecFor(factionId);
        if (factionDec == null)
        {
            Warn("[fs] could not resolve " + factionId
                 + " — the medal stands, its standing effect does not.");
        }
        else if (!ForeignServiceAdapter.ApplyGrantEffects(factionDec, medal, tier,
                                                          credited))
        {
            Info("[fs] " + factionId + " does not move on relations, so "
                 + "the award is honorary.");
        }
        // A trait is applied only if the holder's pawn can still be found. A missing pawn keeps
        // the registry award but gets no trait.
        if (!string.IsNullOrEmpty(medal.TraitDecName))
        {
            Ascent.Entities.Human pawn = PawnById(holderId);
            if (pawn != null)
            {
                ApplyTrait(pawn, medal.TraitDecName);
            }
        }
        return true;
    }

    /// <summary>
    /// Rename a squad through the roster, recording the old name in its
    /// history.
    /// </summary>
    private void RenameSquad(string squadId, string name)
    {
        if (!_squads.TryGet(squadId, out SquadRecord record))
        {
            return;
        }
        string old = record.Name;
        // The name is read back from the record after the rename, since the roster may store a
        // different form of the requested name.
        if (!_squads.Rename(squadId, name))
        {
            // A refused rename leaves the squad as it was.
            return;
        }
        // History is written only when the name actually changed, so renaming a squad to its
        // current name adds no line.
        if (old != record.Name)
        {
            RecordHistory(record, HistoryKind.Renamed, "was " + old);
        }
        Info("squad renamed to " + record.Name + ".");
    }


    /// <summary>
    /// Disband a squad through the roster (the deliberate teardown path).
    /// </summary>
    private SquadRecord DisbandSquad(string squadId)
    {
        // Record BEFORE release, while the members are still listed.
        if (_squads.TryGet(squadId, out SquadRecord gone) && gone != null)
        {
            // The member count is read before Disband releases the members, since afterwards the
            // count would no longer be available.
            RecordHistory(gone, HistoryKind.Disbanded,
                          gone.MemberIds.Count + " member"
                          + (gone.MemberIds.Count == 1 ? "" : "s") + " stood down");
        }
        return _squads.Disband(squadId);
    }

    /// <summary>
    /// The living captains of the committed squads, each once, as
    /// (pawn id, name) pairs.
    /// </summary>
    private List<KeyValuePair<string, string>> AwardRecipients(List<string> committed)
    {
        List<KeyValuePair<string, string>> recipients =
            new List<KeyValuePair<string, string>>();
        // Ordinal de-duplication means a captain of several committed squads is decorated only
        // once.
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        if (committed == null)
        {
            return recipients;
        }
        foreach (string squadId in committed)
        {
            if (!_squads.TryGet(squadId, out SquadRecord squad) || squad == null
                || string.IsNullOrEmpty(squad.CaptainId)
                || !seen.Add(squad.CaptainId))
            {
                continue;
            }
            Ascent.Entities.Human captain = PawnById(squad.CaptainId);
            // Downed captains are skipped along with dead ones, so only a standing captain
            // receives awards.
            if (captain != null && !IsDeadOrDowned(captain))
            {
                recipients.Add(new KeyValuePair<string, string>(
                    squad.CaptainId, NameOf(captain)));
            }
        }
        return recipients;
    }

    /// <summary>
    /// Debug aid: order every drafted squad member to move on the nearest
    /// hostile through the game's own move task.
    /// </summary>
    private void AdvanceOnHostiles()
    {
        List<Ascent.Entities.Human> hostiles = HostileHumans();
        if (hostiles.Count == 0)
        {
            Warn("no hostiles on the map — spawn a raid first.");
            return;
        }
        int n = 0;
        foreach (Ascent.Entities.Human pawn in PlayerHumans())
        {
            if (pawn == null || IsDeadOrDowned(pawn))
            {
                continue;
            }
            try
            {
                if (pawn.Combat == null || !pawn.Combat.IsDrafted)
                {
                    continue;
                }
            }
            catch
            {
                continue;
            }
            if (_squads.SquadOf(IdOf(pawn)) == null)
            {
                continue; // only move the squad, not stray colonists
            }
            // Nearest hostile by squared world distance.
            Ascent.Entities.Human nearest = null;
            double best = double.MaxValue;
            foreach (Ascent.Entities.Human hostile in hostiles)
            {
                // Squared distance is enough to compare distances and avoids a square root for
                // each hostile.
                double d = pawn.PositionWorld.DistanceSquaredTo(hostile.PositionWorld);
                if (d < best)
                {
                    best = d;
                    nearest = hostile;
                }
            }
            if (nearest == null)
            {
                continue;
            }
            try
            {
                Ascent.AI.TaskMove move = new Ascent.AI.TaskMove(
                    pawn, nearest.PositionWorld, false, false);
                // A move that cannot complete is never enqueued and does not add to the count.
                if (!move.CanComplete())
                {
                    continue;
                }
                pawn.Tasks.Enqueue(move, true);
                n++;
            }
            catch (Exception ex)
            {
                Log.Warn("[fight] advance order failed: " + ex.Message);
            }
        }
        Info("[fight] " + n + " drafted squad member(s) advancing on "
             + hostiles.Count + " hostile(s).");
    }

    /// <summary>
    /// New-game tutorial tick. Runs once a world is loaded and lets each
    /// tip fire once its condition holds.
    /// </summary>
    private void TutorialTick()
    {
        // No UI (headless / tests) means nothing to show — and nothing
        // to acknowledge, so the tips must not arm either.
        if (Ascent.UI.GameUI.Instance == null)
        {
            return;
        }
        _tutorialTicks++;
        WelcomeTick();

        // A Field Manual window is the player's own reading detour. Hold
        // every tip until the window closes.
        if (FieldManualWindow.IsOpen)
        {
            return;
        }

        Tutorials.Tick(name =>
        {
            switch (name)
            {
                case "RankAndFile_Overview":
                    // Short in-map grace beat before the first card appears.
                    return _tutorialTicks >= OverviewAfterTicks;
                case "RankAndFile_Combat":
                    return _engagement.Active;
                case "RankAndFile_EnemyOfficers":
                    return _officers.Forces.Count > 0;
                case "RankAndFile_Standards":
                    return StructureAdapter.HomeStandards().Count > 0;
                default:
                    // Tip names that are not listed never fire.
                    return false;
            }
        });
    }
}
