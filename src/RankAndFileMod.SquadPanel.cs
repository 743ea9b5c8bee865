/*
 * Wires the squad management panel to the mod's squad, rank, drill, doctrine, kit and decoration
 * state, and adds developer console helpers. SquadPanelHostFor returns a host whose delegates
 * close over the mod's fields, so each call reads live state when the panel invokes it rather than
 * a stored snapshot. Columns builds the per-pawn rows and resets the kit stock cache, and the
 * KitStatus calls for the rows that follow then share one stock walk until IssueKit or the next
 * Columns call clears it. Actions that grant a capability check a research gate first and flash
 * the locked message instead of changing anything. The dev helpers rebuild squads, probe cover
 * with timed world labels, spawn items and fire projectiles for testing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using AshForge;
using AshForge.ModLoader;
using D = Dec.Dec;
using Ascent;
using Ascent.Entities;
using Ascent.Engine;
using Ascent.UI;
using Ascent.Worlds;
using Godot;

namespace RankAndFile
{
    public sealed partial class RankAndFileMod : IAshForgeModContext
    {
        /// <summary>
        /// Builds a fresh host each call. Every lambda captures this mod instance, so squads
        /// created, renamed or disbanded after construction are still seen. Lookups by squad id go
        /// through _squads.TryGet, and an unknown id makes each action a no-op or return its empty
        /// value.
        /// </summary>
        private SquadPanelHost SquadPanelHostFor()
        {
            return new SquadPanelHost
            {
                Columns = () =>
                {
                    // Clearing here is what makes the cache per-refresh: KitStatus refills it on
                    // first use, so rows drawn after this call see one consistent stock count.
                    _kitStockCache = null; // fresh kit count per refresh
                    List<PanelPawn> pawns = new List<PanelPawn>();
                    foreach (Human h in PlayerHumans())
                    {
                        // A null entry is skipped. A pawn is dropped only when IsDeadOrDowned
                        // holds and Health.IsDead is also true, so a downed but living colonist
                        // still gets a row.
                        if (h == null || IsDeadOrDowned(h) && h.Health.IsDead)
                        {
                            continue;
                        }

                        string id = IdOf(h);
                        CaptainRecord cr;
                        // Officer status comes from the captain registry; cr is only meaningful
                        // when this returns true, which is why every use of cr below is behind the
                        // officer check.
                        bool officer = _registry.TryGet(id, out cr);
                        // Null when there is no drill driver or the pawn has no drill focus;
                        // Drilled, DrillFocus and DrillHours all key off this single lookup.
                        DrillFocus? df = _drill?.FocusOf(id);
                        // Officers get Private as a placeholder grade and their rank order and
                        // name from the record. Enlisted pawns get a grade from their combat
                        // action count, rank order 0 and no rank name. A pawn with no focus shows
                        // Combined with 0 hours.
                        pawns.Add(new PanelPawn
                        {
                            Id = id,
                            Name = NickOf(h) ?? NameOf(h),
                            IsOfficer = officer,
                            Grade = officer ? EnlistedGrade.Private : EnlistedGrades.For(CombatActionsOf(id)),
                            RankOrder = officer ? RankInfo.Order(cr.Rank) : 0,
                            RankName = officer ? RankInfo.Name(cr.Rank) : null,
                            Drilled = df != null,
                            DrillFocus = df ?? DrillFocus.Combined,
                            DrillHours = df != null ? _drill.DrilledHoursLeft(id) : 0
                        });
                    }

                    // Squad-level columns are resolved through these callbacks: stance id to
                    // display name, squad to its effective doctrine name, plus patches, honours
                    // and member cap.
                    return SquadPanelData.Build(_squads.All, pawns,
                        st => StanceCatalog.Get(st).Name,
                        sq => DoctrineAdapter.EffectiveOf(sq).Name,
                        SquadPatchesFor, // uniform as patches
                        HonoursOf, // honours
                        CapOf);
                },
                // ---- kit --------------------------------------------
                KitMatches = () => KitKinds.All.Sum(k => KitAdapter.TypesInGame(k.Id)),
                KitMatchesFor = KitAdapter.TypesInGame,
                KitStatus = (sid, kind) =>
                {
                    // An unknown squad reports (0, 0, 0, 0), the same as a squad with nothing
                    // asked for that kind.
                    if (!_squads.TryGet(sid, out SquadRecord sq))
                    {
                        return (0, 0, 0, 0);
                    }
                    // one stock walk shared by the panel rows until the next refresh
                    List<KitStock> stock = _kitStockCache ??= KitAdapter.Stock();
                    (int have, int need, int inStock) = KitAdapter.Status(sq, kind, PawnById, stock);
                    // want is the requested count stored on the squad for this kind, 0 when the
                    // kind has no entry; the tuple returned is (want, have, need, inStock).
                    int want = sq.Kit.TryGetValue(kind, out int w) ? w : 0;
                    return (want, have, need, inStock);
                },
                SetKit = (sid, kind, want) =>
                {
                    // Missing squad: the edit is dropped silently, with no flash.
                    if (!_squads.TryGet(sid, out SquadRecord sq))
                    {
                        return;
                    }

                    // Gate the grant, not the panel. want==0 always clears.
                    if (want != 0 && !ResearchGates.IsOpen(GatedFeature.KitSlots))
                    {
                        ColonistBar.Flash(ResearchGates.Locked(GatedFeature.KitSlots));
                        return;
                    }

                    // Zero removes the entry rather than storing 0, so KitStatus then reads want
                    // as 0 through its missing-key path. Any other value overwrites the stored
                    // count.
                    if (want == 0)
                    {
                        _ = sq.Kit.Remove(kind);
                    }
                    else
                    {
                        sq.Kit[kind] = want;
                    }
                },
                // Doctrine
                DoctrinePreview = sid =>
                {
                    // An unknown squad yields a "?" name and three empty strings, so the preview
                    // still has four fields to draw.
                    if (!_squads.TryGet(sid, out SquadRecord sq))
                    {
                        return ("?", "", "", "");
                    }

                    // The effective doctrine gives the name, blurb and whether it is custom; the
                    // plan is what would actually be issued to the members now.
                    EffectiveDoctrine eff = DoctrineAdapter.EffectiveOf(sq);
                    DoctrinePlan p = DoctrineAdapter.Preview(sq, PawnById);
                    // Picks the text when the plan issues no armour. A custom doctrine with an
                    // empty outfit list reads "none named"; a custom one that lists items none of
                    // which were planned reads "none of it in stock"; a built-in doctrine reads
                    // "none worth its weight in stock". Otherwise each planned dec id is shown by
                    // its apparel label.
                    string outfit = p.Outfit.Count == 0
                        ? (eff.IsCustom
                            ? eff.Custom.Outfit.Count == 0
                                ? "armour: none named"
                                : "armour: none of it in stock"
                            : "armour: none worth its weight in stock")
                        : "armour: " + string.Join(", ",
                            p.Outfit.Select(id =>
                            {
                                // A lookup that returns null or throws falls back to the raw dec
                                // id, so one bad id cannot break the whole preview line.
                                try
                                {
                                    return Dec.Database<ApparelDec>.Get(id)?.Label ?? id;
                                }
                                catch
                                {
                                    return id;
                                }
                            }));
                    return (
                        eff.Name,
                        eff.Blurb,
                        DoctrinePlanner.Summary(p, DoctrineNickname),
                        outfit);
                },
                CustomOf = sid =>
                {
                    // Returns the effective doctrine's Custom value, or null when the squad id is
                    // unknown.
                    return _squads.TryGet(sid, out SquadRecord sq)
                        ? DoctrineAdapter.EffectiveOf(sq).Custom
                        : null;
                },
                NewCustom = sid =>
                {
                    // Returns the new doctrine's id, or null when the squad is unknown or the gate
                    // is closed; in both cases nothing is created.
                    if (!_squads.TryGet(sid, out SquadRecord sq))
                    {
                        return null;
                    }

                    if (!ResearchGates.IsOpen(GatedFeature.CustomDoctrines))
                    {
                        ColonistBar.Flash(ResearchGates.Locked(GatedFeature.CustomDoctrines));
                        return null;
                    }

                    // seeded from what the standing doctrine produces NOW, so the first
                    // edit changes one thing rather than silently replacing the kit
                    EffectiveDoctrine standing = DoctrineAdapter.EffectiveOf(sq);
                    DoctrinePlan plan = DoctrineAdapter.Preview(sq, PawnById);
                    // The name joins the squad name and the standing doctrine name, for example
                    // squad "Bravo" on "Rifles" gives "Bravo Rifles". The weapon is the plan's
                    // pick when it has one, else null, and spare magazines are copied from the
                    // standing doctrine.
                    CustomDoctrine c = DoctrineAdapter.Book.Create(sq.Name + " " + standing.Name,
                        plan.HasPick ? plan.Pick.Id : null, standing.SpareMagazines);
                    // The outfit is copied from the planned apparel, not from the standing
                    // doctrine's list, so only items the plan could issue are seeded.
                    c.Outfit.AddRange(plan.Outfit);
                    // The squad is pointed at the new doctrine right away, so the next preview and
                    // CustomOf call read it back.
                    _ = _squads.SetCustomDoctrine(sid, c.Id);
                    Info("[doctrine] new custom " + c.Id + " '" + c.Name + "' for " + sq.Name + ": "
                         + (c.Weapon ?? "no weapon") + " + " + c.Outfit.Count.ToString()
                         + " armour, " + c.SpareMagazines.ToString() + " spare mags");
                    return c.Id;
                },
                WeaponChoices = () => DoctrineAdapter.AvailableWeapons()
                    .Where(w => w.Available > 0).Select(w =>
                        (w.Id, WeaponLabel(w.Id), w.Available)).ToList(),
                ApparelChoices = () => DoctrineAdapter.AvailableApparel()
                    .Where(a => a.Available > 0).Select(a =>
                        (a.Id, ApparelLabel(a.Id), a.Available)).ToList(),
                ItemLabel = dec =>
                {
                    // Tries the weapon database first and then apparel; a name in neither returns
                    // unchanged, and any exception from either lookup also returns the raw name.
                    try
                    {
                        string label = Dec.Database<WeaponDec>.Get(dec)?.Label;
                        if (label == null)
                        {
                            label = Dec.Database<ApparelDec>.Get(dec)?.Label ?? dec;
                        }

                        return label;
                    }
                    catch
                    {
                        return dec;
                    }
                },
                CustomChanged = id =>
                {
                    // Only logs the doctrine's current contents; an id not found in the book
                    // produces no log.
                    CustomDoctrine c = DoctrineAdapter.Book.Get(id);
                    if (c != null)
                    {
                        Info("[doctrine] custom " + id + " '" + c.Name + "': "
                             + (c.Weapon ?? "no weapon") + " + [" + string.Join(", ", c.Outfit)
                             + "], " + c.SpareMagazines.ToString() + " spare mags");
                    }
                },
                DeleteCustom = id =>
                {
                    int cleared = 0;
                    // Walks a copied list so squads can be repointed while iterating. Every squad
                    // using this doctrine is moved back to its built-in one before the doctrine
                    // leaves the book, so none is left pointing at a removed id.
                    foreach (SquadRecord x in _squads.All.ToList())
                    {
                        if (x.CustomDoctrineId == id)
                        {
                            _ = _squads.SetCustomDoctrine(x.Id, null);
                            cleared++;
                        }
                    }

                    DoctrineAdapter.Book.Remove(id);
                    Info("[doctrine] deleted custom " + id + " — " + cleared.ToString()
                         + " squad(s) back on their built-in doctrine");
                },
                // Drill
                DrillState = () =>
                {
                    // Without a drill driver the panel gets a placeholder: not running, no
                    // progress, Combined focus and a note saying why.
                    if (_drill == null)
                    {
                        return (false, "", DrillFocus.Combined, "no drill driver", false);
                    }

                    // masterHeld is filled by MasterNote's out parameter and returned beside the
                    // note text, so the tuple is (running, progress line, focus, master note,
                    // master held).
                    return (_drill.Running, _drill.ProgressLine(), _drill.Focus,
                        _drill.MasterNote(out bool masterHeld), masterHeld);
                },
                CycleDrillFocus = dir =>
                {
                    // Focus cannot change while a drill runs, so a running drill keeps the focus
                    // it started with.
                    if (_drill == null || _drill.Running)
                    {
                        return;
                    }

                    // A negative dir steps back; zero or positive steps forward.
                    _drill.Focus = dir < 0
                        ? DrillCatalog.Prev(_drill.Focus)
                        : DrillCatalog.Next(_drill.Focus);
                },
                DrillNow = sid =>
                {
                    // Null means nothing was attempted; a string is always returned once TryBegin
                    // has been called, whether it started or not.
                    if (_drill == null || !_squads.TryGet(sid, out SquadRecord sq))
                    {
                        return null;
                    }

                    // TryBegin takes the squad's member ids and reports a reason either way; the
                    // reason is logged on success too, and the returned text names the current
                    // focus only when the status is Ok.
                    DrillStatus st = _drill.TryBegin(sq.MemberIds, out string why);
                    Info("[drill] " + sq.Name + ": " + why);
                    return st == DrillStatus.Ok ? sq.Name + " drill: " + DrillCatalog.Get(_drill.Focus).Name : "Drill refused — " + why;
                },
                EndDrill = () =>
                {
                    // Null when there is no driver or nothing is running, so the panel only shows
                    // a message when a drill was really ended.
                    if (_drill == null || !_drill.Running)
                    {
                        return null;
                    }

                    _drill.End("called off");
                    return "Drill called off";
                },
                CycleDoctrine = (sid, dir) =>
                {
                    // Steps from the squad's effective doctrine key in direction dir over the
                    // doctrines the resolver knows, including the custom book, and applies the
                    // result to this squad.
                    if (!_squads.TryGet(sid, out SquadRecord sq))
                    {
                        return;
                    }

                    DoctrineResolver.Apply(_squads, sid,
                        DoctrineResolver.Step(DoctrineAdapter.EffectiveOf(sq).Key, dir,
                            DoctrineAdapter.Book));
                },
                IssueDoctrine = sid =>
                {
                    // Returns null for an unknown squad; otherwise a status line for the panel.
                    if (!_squads.TryGet(sid, out SquadRecord sq))
                    {
                        return null;
                    }

                    // Weapons are issued before apparel. Both reasons are logged, but only the
                    // weapon reason goes back to the panel.
                    DoctrineAdapter.ApplyToSquad(sq, PawnById,
                        out string why);
                    DoctrineAdapter.ApplyApparelToSquad(sq, PawnById, out string outfitWhy);
                    Info("[doctrine] " + sq.Name + " — " + why + " / " + outfitWhy);
                    return sq.Name + ": " + why;
                },
                AutoMaintainOf = sid =>
                {
                    return _squads.TryGet(sid, out SquadRecord sq) && sq.AutoMaintain;
                },
                ToggleAutoMaintain = sid =>
                {
                    // Unknown squad: no change and no message.
                    if (!_squads.TryGet(sid, out SquadRecord sq))
                    {
                        return;
                    }

                    // Switching it on re-points a squad's doctrine/kit each dispatch —
                    // a capability to gate, same shape as every other panel action.
                    if (!sq.AutoMaintain && !ResearchGates.IsOpen(GatedFeature.AutoMaintain))
                    {
                        ColonistBar.Flash(ResearchGates.Locked(GatedFeature.AutoMaintain));
                        return;
                    }

                    sq.AutoMaintain = !sq.AutoMaintain;
                    // Removing the squad's entry from _autoMaintainAt applies after either flip.
                    _ = _autoMaintainAt.Remove(
                        sid); // go on maintaining it on the next due dispatch
                    Info(sq.Name + " auto-maintain " + (sq.AutoMaintain ? "ON" : "OFF")
                         + ".");
                },
                IssueKit = sid =>
                {
                    // Unlike SetKit, a closed gate here returns the locked text to the panel
                    // rather than flashing it.
                    if (!_squads.TryGet(sid, out SquadRecord sq))
                    {
                        return null;
                    }

                    // Issuing a non-empty kit is the capability; the editor stays open.
                    if (!ResearchGates.IsOpen(GatedFeature.KitSlots))
                    {
                        return ResearchGates.Locked(GatedFeature.KitSlots);
                    }

                    // Apply moves items, so the cached stock no longer matches; clearing it makes
                    // the next KitStatus walk the stock again.
                    KitAdapter.Apply(sq, PawnById, out string why);
                    _kitStockCache = null; // fresh stock for the panel rows
                    Info(why);
                    return why;
                },
                // Membership
                Move = (pawnId, squadId) => ReassignPawn(pawnId, squadId),
                Create = () =>
                {
                    // With colonists selected, the new squad is built from the selection;
                    // otherwise an empty squad is made with the next free name from the existing
                    // squad names.
                    if (SelectedPlayerHumans().Count > 0)
                    {
                        NewSquadFromSelection();
                        return;
                    }

                    SquadRecord n = _squads.Create(
                        SquadPanelData.NextName(_squads.All.Select(x => x.Name)));
                    RecordHistory(n, HistoryKind.Formed, null);
                    Info("created " + n.Name + " (empty — drag colonists into it).");
                },
                Rename = (sid, name) => { RenameSquad(sid, name); },
                StandardStatus = StandardStatus,
                ClaimStandard = ClaimNearestStandard,
                ReleaseStandard = ReleaseStandard,
                EmblemOf = EmblemOf,
                OpenEmblemEditor = OpenEmblemEditor,
                RenameHonour = (sid, i, name) =>
                {
                    // Squads with no decoration record are ignored.
                    if (!_decor.Squads.TryGetValue(sid, out SquadDecorations d))
                    {
                        return;
                    }

                    // before is null for an out-of-range index. The rename is logged only when the
                    // rule returned a name and it differs from the old one, so a rejected or
                    // unchanged rename stays silent.
                    string before = i >= 0 && i < d.Honours.Count ? d.Honours[i].Name : null;
                    string after = DecorationRules.RenameHonour(d, i, name);
                    if (after != null && after != before)
                    {
                        Info("[decor] honour renamed: '" + before + "' -> '" + after + "'.");
                    }
                },
                Disband = sid =>
                {
                    // A null return means no squad was disbanded, which is reported as such.
                    SquadRecord gone = DisbandSquad(sid);
                    Info(gone != null
                        ? "disbanded " + gone.Name + " — members unassigned."
                        : "nothing disbanded.");
                },
                OpenHistory = () => UnitHistoryWindow.Open(UnitHistoryHostFor()),
                OpenBounties = () => BountyBoard.Open(BountyBoardHostFor()),
                MakeLeader = (sid, pid) =>
                {
                    // Only pawns the registry holds as officers may lead; the success message
                    // appears only when SetCaptain reports a change.
                    if (!_registry.IsOfficer(pid))
                    {
                        Warn("only an officer can lead a squad.");
                        return;
                    }

                    if (_squads.SetCaptain(sid, pid))
                    {
                        Info(NameOf(PawnById(pid)) + " now leads the squad.");
                    }
                },
                OpenDetail = sid =>
                {
                    // Empty squads open nothing, since there is no pawn to anchor the card on.
                    if (!_squads.TryGet(sid, out SquadRecord sq) || sq.MemberIds.Count == 0)
                    {
                        return;
                    }

                    // anchor the roster card on the squad's captain, else its first member
                    string anchor = !string.IsNullOrEmpty(sq.CaptainId) ? sq.CaptainId : sq.MemberIds[0];
                    SquadRosterPanel.Open(() => BuildRosterData(anchor), a => RosterAction(a, anchor));
                },
                SelectPawn = pid => SelectPawnById(pid, additive: false),
                SelectSquad = sid =>
                {
                    if (!_squads.TryGet(sid, out SquadRecord sq))
                    {
                        return;
                    }

                    // Replaces the selection rather than adding to it. Only member ids that match
                    // a current player human are selected, compared ordinally.
                    Selection.Clear();
                    HashSet<string> members = new HashSet<string>(sq.MemberIds, StringComparer.Ordinal);
                    foreach (Human h in PlayerHumans())
                    {
                        if (members.Contains(IdOf(h)))
                        {
                            Selection.Select(h);
                        }
                    }
                },
            };
        }

        /// <summary>
        /// Counts, per kit kind, how many weapon and apparel decs match it. The table is built on
        /// the first call and reused for every later call; an unknown kind returns 0.
        /// </summary>
        private int KitMatchCount(string kindId)
        {
            if (_kitCounts == null)
            {
                // The dictionary is assigned before the scan, so if the scan throws, the counts
                // filled so far stay and the scan is not retried on later calls.
                _kitCounts = new Dictionary<string, int>(StringComparer.Ordinal);
                try
                {
                    foreach (KitKinds.Kind k in KitKinds.All)
                    {
                        int n = 0;
                        foreach (WeaponDec d in Dec.Database<WeaponDec>.List)
                        {
                            // A weapon is matched on its tag dec names plus its own dec name;
                            // missing tags count as none. Weapons pass true, false as the last two
                            // arguments and apparel passes false, true.
                            if (KitKinds.Matches(k, (d.WeaponTags ?? new List<EquipmentTag>()).Select(t => ((D)t)?.DecName).Concat(new[] { d.DecName }), true, false))
                            {
                                n++;
                            }
                        }

                        foreach (ApparelDec a in Dec.Database<ApparelDec>.List)
                        {
                            if (KitKinds.Matches(k, (a.ApparelTags ?? new List<string>()).Concat(new[] { a.DecName }), false, true))
                            {
                                n++;
                            }
                        }

                        _kitCounts[k.Id] = n;
                    }

                    Log.Info("[squads] kit kinds matched: " + string.Join(", ",
                        _kitCounts.Select(kv => kv.Key + "=" + kv.Value.ToString())));
                }
                catch (Exception e)
                {
                    Log.Warn("[squads] kit scan failed: " + e.Message);
                }
            }

            return _kitCounts.TryGetValue(kindId, out int v) ? v : 0;
        }

        // ---------------- dev ----------------
        private void DevSplitIntoSquads(int n)
        {
            // Clamps the squad count to 1..8, so 0 becomes 1 and 12 becomes 8.
            n = Math.Max(1, Math.Min(8, n));
            // Existing squads are disbanded first, so a rerun starts from no squads.
            foreach (SquadRecord existing in _squads.All.ToList())
            {
                _ = _squads.Disband(existing.Id); // back to the landing zone
            }

            List<SquadRecord> made = new List<SquadRecord>();
            for (int i = 0; i < n; i++)
            {
                made.Add(_squads.Create("Squad " + (i + 1).ToString()));
            }

            int k = 0;
            foreach (Human h in PlayerHumans())
            {
                // leave one colonist in four unassigned, so the landing zone shows too
                if (k % 4 == 3)
                {
                    k++;
                    continue;
                }

                SquadRecord sq = made[k % n];
                k++;
                string id = IdOf(h);
                // The first officer to reach a squad without a captain becomes its captain; every
                // other colonist is added as a member within the squad's cap.
                if (_registry.IsOfficer(id) && string.IsNullOrEmpty(sq.CaptainId))
                {
                    _ = _squads.SetCaptain(sq.Id, id);
                }
                else
                {
                    _ = _squads.AddMember(sq.Id, id, CapOf(sq));
                }
            }

            Info("[dev] colony split into " + n.ToString() + " squad(s).");
        }

        // The DLC's cover selector on one named colonist's current position — what it
        // would hide in and where it would be seen standing — without waiting for a
        // firefight. Stand a squad in the open, `raid` near it, then
        // `coverprobe <nick>` and look at the tiles listed.
        private void DevCoverProbe(string nick, bool core = false)
        {
            // In core mode both delegates must be linked before anything else is read, since the
            // tile scan and the control walk both call them.
            if (core)
            {
                // the Combat Core's own reader, reached through delegates
                if (CoreLink.CoverTiles == null || CoreLink.SeenStandingAt == null)
                {
                    Warn("coverprobe core: the Combat Core is not linked.");
                    return;
                }
            }

            Human h = PlayerHumans().FirstOrDefault(x =>
                string.Equals(x.Nickname, nick, StringComparison.OrdinalIgnoreCase));
            if (h == null)
            {
                Warn("no colonist nicknamed '" + nick + "'.");
                return;
            }

            // Threats are looked up near the colonist, and the probe stops when there are none
            // within 120 m, because every visibility test needs at least one.
            List<Agent> threats = TacticalRuntime.ThreatsNear(h, 3, 120);
            if (threats.Count == 0)
            {
                Warn("no hostiles within 120 m — `raid` first.");
                return;
            }

            Vector3 home = h.PositionWorld;
            bool seenStanding = TacticalRuntime.SeenNow(h, threats);
            // Up to four predicted hidden tiles. In core mode they come from the linked reader's
            // dictionaries, keeping entries whose usable flag is true and rebuilding a position
            // from x, y and z; otherwise from candidates near the colonist that are hidden
            // standing.
            List<CoverCandidate> hidden = core
                ? CoreLink.CoverTiles(h, 0)
                    .Where(d => d["usable"] is true)
                    .Select(d => new CoverCandidate(
                        new Pos(Convert.ToDouble(d["x"]), Convert.ToDouble(d["y"]),
                            Convert.ToDouble(d["z"])),
                        true, true, true))
                    .Take(4)
                    .ToList()
                : TacticalRuntime.CoverCandidatesNear(h, threats, TacticalRuntime.CoverRadiusTiles).Where(c => c.HiddenStanding)
                    .Take(4).ToList();

            // same walk with the hidden filter OFF, as a control for the selector
            List<(Pos At, bool Filtered)> visible = new List<(Pos, bool)>();
            Vector3I hMap = home.ToMapSpace();
            // Scans a 7 by 7 square of tiles around the colonist, skipping its own tile, column by
            // column from dx = -3, and stops at the first three tiles where a standing colonist
            // would be seen.
            for (int dx = -3; dx <= 3 && visible.Count < 3; dx++)
            {
                for (int dz = -3; dz <= 3 && visible.Count < 3; dz++)
                {
                    if (dx == 0 && dz == 0)
                    {
                        continue;
                    }

                    Vector3 w = new Vector3I(hMap.X + dx, hMap.Y, hMap.Z + dz).ToWorldSpace();
                    if (core
                        ? CoreLink.SeenStandingAt(h, w.X, w.Y, w.Z)
                        : TacticalRuntime.SeenAt(h, threats, w, PostureTypeOf.Standing))
                    {
                        visible.Add((new Pos(w.X, w.Y, w.Z), false));
                    }
                }
            }

            // Hidden tiles come first, flagged true, then control tiles flagged false, so at most
            // seven entries are listed.
            List<(Pos At, bool Filtered)> all =
                hidden.Select(c => (c.At, true)).Concat(visible).ToList();

            Info("[probe] " + (core ? "(Combat Core) " : "") + nick + ": " + threats.Count
                 + " threat(s), nearest " + Math.Sqrt(threats[0].PositionWorld
                     .DistanceSquaredTo(home)).ToString("0") + " m; seen where it stands="
                 + seenStanding.ToString() + "; predicted hidden=" + hidden.Count.ToString()
                 + ", predicted visible (control)=" + visible.Count.ToString());

            // Markers are placed only when the main loop is a SceneTree; the log line above is
            // written either way.
            SceneTree tree = Engine.GetMainLoop() as SceneTree;
            int i = 0;
            if (tree != null)
            {
                ShowMarkers();
            }

            // labels the listed tiles in the world for a short while
            void ShowMarkers()
            {
                var root = tree.Root;

                // Places the marker for entry i. i advances only after a marker is placed, so when
                // the map is missing or the tile lookup returns null the next timer tries the same
                // entry again.
                void Place()
                {
                    if (i >= all.Count || h.ActiveMap == null)
                    {
                        return;
                    }

                    (Pos at, bool filtered) = all[i];
                    Vector3I t = TacticalRuntime.Vec(at).ToMapSpace();
                    Tile tile = h.ActiveMap.GetTileAt(t);
                    if (tile == null)
                    {
                        return;
                    }

                    // world text drawn on top of everything, readable at any distance
                    Label3D num = new Label3D();
                    // The large number counts down: with five entries the first marker reads 5 and
                    // the last 1, while the tag below counts up from 1. Hidden tiles are lime and
                    // control tiles red.
                    num.Text = (all.Count - i).ToString() + (filtered ? "·S" : "·F");
                    num.Modulate = filtered ? Colors.Lime : Colors.Red;
                    num.OutlineModulate = Colors.Black;
                    num.FontSize = 96;
                    num.OutlineSize = 16;
                    num.Billboard = BaseMaterial3D.BillboardModeEnum.Enabled;
                    // Without the depth test and with top render priority, the text shows through
                    // terrain and other geometry.
                    num.NoDepthTest = true;
                    num.RenderPriority = 127;
                    root.AddChild(num);
                    num.Owner = root;
                    // Placed on the tile one step up on Z and nudged 0.05 up in world space; the
                    // tag sits 0.55 above the number.
                    num.GlobalPosition = new Vector3I(tile.GlobalMapPosition.X, tile.GlobalMapPosition.Y,
                        tile.GlobalMapPosition.Z + 1).ToWorldSpace() + new Vector3(0, 0.05f, 0);

                    Label3D tag = new Label3D();
                    tag.Text = (filtered ? "hidden+standing" : "unhidden, control")
                              + " ±" + (i + 1).ToString();
                    tag.Modulate = filtered ? Colors.Lime : Colors.Red;
                    tag.OutlineModulate = Colors.Black;
                    tag.FontSize = 48;
                    tag.OutlineSize = 10;
                    tag.Billboard = BaseMaterial3D.BillboardModeEnum.Enabled;
                    tag.NoDepthTest = true;
                    tag.RenderPriority = 127;
                    root.AddChild(tag);
                    tag.Owner = root;
                    tag.GlobalPosition = num.GlobalPosition + new Vector3(0, 0.55f, 0);
                    i++;
                }

                // first marker after a few seconds, then one every two seconds
                float t = 4f;
                foreach (var (_, filtered) in all)
                {
                    SceneTreeTimer tm = root.GetTree().CreateTimer(t);
                    tm.Timeout += () =>
                    {
                        Place();
                        root.PropagateCall("queue_redraw");
                    };
                    t += 2f;
                }

                // At 12 s the root's children are scanned and those that are CanvasItems with
                // names starting with DevProbe are queued for freeing.
                SceneTreeTimer timer = root.GetTree().CreateTimer(12f);
                timer.Timeout += () =>
                {
                    foreach (Node n in root.GetChildren())
                    {
                        if ((n as CanvasItem)?.Name.ToString().StartsWith("DevProbe")
                            == true)
                        {
                            n.QueueFree();
                        }
                    }
                };
            }
        }

        private void DevSpawnItem(string decName, int n, string beside = null, int stack = 1)
        {
            // Items go beside the named pawn, or the first player human when no name is given;
            // with no pawn or no dec name the usage line is shown.
            Human at = beside != null ? DevPawn(beside) : PlayerHumans().FirstOrDefault();
            if (at == null || string.IsNullOrEmpty(decName))
            {
                Warn("spawnitem <DecName> [n] [beside] [stack]");
                return;
            }

            EntityDec dec = Dec.Database<EntityDec>.Get(decName);
            if (dec == null)
            {
                Warn("no dec '" + decName + "'.");
                return;
            }

            Vector3I tile = at.PositionWorld.ToMapSpace();
            // Each item lands on its own tile: +3+i along X and +2 along Z from the pawn's tile,
            // so n = 3 fills X+3, X+4 and X+5.
            for (int i = 0; i < n; i++)
            {
                Entity e = dec.MakeEntity();
                // The stack size is applied only when above 1 and only to entities that are Items.
                if (stack > 1 && e is Item it)
                {
                    // MakeEntity rolls the dec's natural count; use the asked-for stack
                    it.StackCount = stack;
                }

                e.Spawn(World.Active.ActiveMap,
                    new Vector3I(tile.X + 3 + i, tile.Y, tile.Z + 2).ToWorldSpace(), true);
            }

            Info("[dev] spawned " + n.ToString() + " × " + decName
                 + (stack > 1 ? " ×" + stack.ToString() : "") + " beside " + NickOf(at) + ".");
        }

        private void DevSnipe(string nick, int n, bool boss = false)
        {
            Human shooter = PlayerHumans().FirstOrDefault(x =>
                x != null && string.Equals(NickOf(x), nick, StringComparison.OrdinalIgnoreCase));
            if (shooter == null)
            {
                Warn("snipe <nick> [n] [boss]");
                return;
            }

            // boss: the named bounty hostiles. Otherwise the nearest hostile agent.
            Agent target = boss
                ? HostileHumans().FirstOrDefault(x =>
                    _bountyOfficers.ContainsKey(IdOf(x) ?? ""))
                : TacticalRuntime.NearestThreat(shooter);
            if (target == null)
            {
                Warn("no hostile — `raid` first.");
                return;
            }

            // start the round 1 m out from the shooter, at chest height
            ProjectileDec pd = Dec.Database<WeaponDec>.Get("HuntingRifle")?.Ammo?.ProjectileDec;
            if (pd == null)
            {
                Warn("no projectile dec.");
                return;
            }

            Vector3 from = shooter.PositionWorld + new Vector3(0, 1.1f, 0);
            Vector3 target0 = target.PositionWorld + new Vector3(0, 1.1f, 0);
            Vector3 dir = target0 - from;
            // Flattening dir keeps the 1 m step horizontal, so the round still starts at the
            // shooter's chest height.
            dir.Y = 0;
            dir = dir.Normalized();
            from += dir * 1f;
            // In boss mode a target more than 50 m from the start point has the start moved to 15
            // m short of it along dir, at the target's chest height; an 80 m shot starts 15 m out.
            if (boss && (target0 - from).Length() > 50f)
            {
                from = target0 - dir * 15f; // clamp to 15 m
            }

            for (int i = 0; i < n; i++)
            {
                // Stops at the first entity that is not a Projectile; rounds already fired stay in
                // flight.
                if (!(pd.MakeEntity() is Projectile bullet))
                {
                    Warn("projectile dec did not make a Projectile.");
                    return;
                }

                bullet.Spawn(World.Active.ActiveMap, from, true);
                bullet.LaunchAt(target0, Vector2.Zero, shooter);
            }

            Info("[dev] " + nick + " fired " + n.ToString() + " round(s) at "
                 + target.ShortNameOrLabel + ", "
                 + Math.Sqrt(target.PositionWorld.DistanceSquaredTo(shooter.PositionWorld))
                     .ToString("0.0") + " tiles away.");
        }

        // Dev/verification aid: manufacture a whole squad around a promoted officer,
        // so summons, follow, patrol and the look can be exercised without
        // recruiting people. Existing squads are disbanded first so re-runs
        // are idempotent.
        private void DevSquadUp(string captain, string shape)
        {
            // The captain must resolve to a pawn that the registry holds as an officer, or nothing
            // is changed.
            Human officer = DevPawn(captain);
            if (officer == null || !_registry.IsOfficer(IdOf(officer)))
            {
                Warn("squadup <officer> [Wedge|Line|Column|Loose] — promote the captain first");
                return;
            }

            // Parses the shape ignoring case; anything unparseable, Loose or not, falls back to
            // Line only when it fails to parse.
            if (!Enum.TryParse(shape, true, out FormationShape fs))
            {
                fs = FormationShape.Line;
            }

            // Every existing squad is disbanded before Alpha is made, so each run leaves exactly
            // one squad.
            foreach (SquadRecord old in _squads.All.ToList())
            {
                _ = _squads.Disband(old.Id);
            }

            SquadRecord sq = _squads.Create("Alpha");
            _ = _squads.SetCaptain(sq.Id, IdOf(officer));
            // Adds every player human to Alpha, each within the squad's cap.
            foreach (Human h in PlayerHumans())
            {
                _ = _squads.AddMember(sq.Id, IdOf(h), CapOf(sq));
            }

            _ = _squads.SetFormation(sq.Id, fs);
            Info("[dev] squad Alpha: " + sq.MemberIds.Count.ToString() + " member(s), captain "
                 + NickOf(officer) + ", " + fs + ", stance " + sq.Stance);
        }

        /// <summary>The doctrine preview's name for a weapon dec: its label, else the dec name.</summary>
        private static string DoctrineNickname(string dec) => WeaponLabel(dec);
    }
}
