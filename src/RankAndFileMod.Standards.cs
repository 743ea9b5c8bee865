/*
 * Ties the mod's squads to the standards planted on the home map, and to the unit history,
 * announcements and field manual around them. Each emblem tick walks the map's standard entities
 * and fixes their cloth materials. It swaps in a squad's flag texture only when the computed flag
 * tag differs from the one last applied, and remembers each node's first texture so plain cloth
 * can be restored. Claims are made and released on request, and each standards tick reconciles
 * them against the live map and squad roster; a loss during an engagement becomes shock, mood,
 * history and a dispatch. InstallStandards and WireManual assign delegates on other components,
 * and those hooks act only after these methods have run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Dec;
using AshForge.ModLoader;
using Godot;


namespace RankAndFile;

public sealed partial class RankAndFileMod : IAshForgeModContext
{
    /// <summary>
    /// Places each squad's chosen emblem and flag colours onto the standard it has claimed, and keeps every standard's cloth two-sided, unlit by specular and glowing. Enemy standards get the material fix but no squad emblem. Each carrier is only retextured when its flag changes.
    /// </summary>
    private void EmblemTick()
    {
        // Any exception is logged as a warning and ends the tick; the next tick starts over, with
        // only the per-node dictionaries and the warning flag carried between ticks.
        try
        {
            Map map = World.Active?.HomeMap;
            // Work happens only while the home map is the active map and the reflected render-node
            // field was found; otherwise no material is touched.
            if (map == null || RenderNodeField == null || map != World.Active?.ActiveMap) return;
            // Squads this tick, by standard key.
            var squadByKey = new Dictionary<string, SquadRecord>(StringComparer.Ordinal);
            foreach (SquadRecord sq in _squads.All)
            {
                // Null squads and squads with no claim are skipped. If two squads ever report the
                // same key, the one later in _squads.All wins, because entries are assigned rather
                // than added.
                string key = sq == null ? null : Standards.KeyOf(sq.Id);
                if (key != null) squadByKey[key] = sq;
            }
            foreach (StaticEntity entity in map.GetSpawnedEntities<StaticEntity>())
            {
                string name = entity?.Dec?.DecName;
                // Enemy standards are matched by exact dec name, and own standards through
                // StructurePolicy.IsStandard; every other static entity is passed over.
                bool enemyFlag = name == EnemyStandardDec; // an enemy standard
                if (!StructurePolicy.IsStandard(name) && !enemyFlag) continue;
                // The mesh node is read by reflection through RenderNodeField. A renderer of
                // another type, or a freed node, leaves nothing to retexture.
                MeshInstance3D node = (entity.Renderer as MeshRenderer) is MeshRenderer mr
                    ? RenderNodeField.GetValue(mr) as MeshInstance3D : null;
                if (node == null || !GodotObject.IsInstanceValid(node)) continue;
                // Only a BaseMaterial3D override can be adjusted. The warning is logged once,
                // through _emblemWarned, and any such standard is skipped on every tick.
                if (node.MaterialOverride is not BaseMaterial3D mat)
                {
                    if (!_emblemWarned) { _emblemWarned = true;
                        Log.Warn("[emblems] a standard's material is " + (node.MaterialOverride?.GetType().Name ?? "null") + ", not a BaseMaterial3D — emblems off"); }
                    continue;
                }
                // Each property is written only when it differs, so steady ticks do not rewrite
                // material state.
                if (mat.CullMode != BaseMaterial3D.CullModeEnum.Disabled) mat.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
                if (mat.SpecularMode != BaseMaterial3D.SpecularModeEnum.Disabled) mat.SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled;
                // Glow runs before the emblem check, using the current albedo, so enemy standards
                // and unchanged flags also keep their emission tied to the texture they show.
                Glow(mat, mat.AlbedoTexture);
                if (enemyFlag) continue; // enemy standards get no squad emblem
                Vector3 flagPos = entity.PositionWorld;
                // The world position becomes the same string key that claims use. The lookup finds
                // a squad only when StandardKey.Of gives both the same text; an unclaimed standard
                // leaves flagBearer null.
                squadByKey.TryGetValue(StandardKey.Of(new Pos(flagPos.X, flagPos.Y, flagPos.Z)), out SquadRecord flagBearer);
                string emblem = flagBearer?.Emblem;
                // A chosen emblem whose image is missing is treated as no emblem.
                if (emblem != null && EmblemImage(emblem) == null) emblem = null;
                // A null tag means plain cloth: the standard has no owner, or the owner's colours
                // and emblem count as default. A non-null tag joins the dec name with FlagKey, so
                // the same colours on two standard types give two different tags.
                string flagTag = flagBearer == null || IsDefaultFlag(flagBearer, emblem) ? null : name + "|" + FlagKey(flagBearer, emblem);
                ulong iid = node.GetInstanceId();
                // The last tag applied to each Godot instance id is the change detector. An equal
                // tag, including null for plain cloth already restored, skips all texture work.
                if (_emblemApplied.TryGetValue(iid, out string applied) && applied == flagTag) continue;
                // Only the first texture seen on a node is kept as its plain cloth, before any
                // flag replaces it. Later ticks never overwrite it, so dropping a claim can put
                // the original back.
                if (!_emblemPlain.ContainsKey(iid)) _emblemPlain[iid] = mat.AlbedoTexture;
                Texture2D albedoTex = flagTag == null
                    ? _emblemPlain[iid]
                    : FlagTexture(name, emblem, flagBearer);
                // _emblemApplied is left unchanged here, so the same node is tried again on the
                // next tick.
                if (flagTag != null && albedoTex == null) continue; // can't build yet — next tick retries
                mat.AlbedoTexture = albedoTex;
                // Glow is called again because emission follows the albedo passed in. Without this
                // call the cloth would glow with the previous image.
                Glow(mat, albedoTex);
                // The tag is recorded only after the texture was actually assigned.
                _emblemApplied[iid] = flagTag;
                Log.Info("[emblems] " + (flagBearer?.Name ?? "an unclaimed standard") + " at " + StandardKey.Of(new Pos(flagPos.X, flagPos.Y, flagPos.Z)) + ": " + (flagTag == null ? "plain cloth" : EmblemRules.Label(emblem) + " — " + FlagKey(flagBearer, emblem)));
            }
            // Bound the bookkeeping — standards accumulate for the colony's life.
            if (_emblemApplied.Count > 400) { _emblemApplied.Clear(); _emblemPlain.Clear(); }
        }
        catch (Exception ex) { Log.Warn("[emblems] tick failed: " + ex.Message); }
    }
    /// <summary>
    /// Makes a standard's cloth emit its own texture, so it stays readable in any light.
    /// </summary>
    private static void Glow(BaseMaterial3D mat, Texture2D tex)
    {
        if (!mat.EmissionEnabled) mat.EmissionEnabled = true;
        // The emission texture is reassigned only when it differs; the colour and energy are set
        // on every call.
        if (mat.EmissionTexture != tex) mat.EmissionTexture = tex;
        // Black emission colour; the strength alone sets how strongly the texture glows.
        mat.Emission = Colors.Black;
        mat.EmissionEnergyMultiplier = StandardGlow;
    }

    private Texture2D Thumb(string key)
    {
        // A cached null is returned as well, so an emblem whose image failed to load is not loaded
        // again until the cache is cleared.
        if (key == null) return null;  if (_emblemThumbs.TryGetValue(key, out Texture2D cached)) return cached;
        // The image is duplicated before resizing to 96×96, so the full-size emblem image held
        // elsewhere is left unchanged.
        Image img = EmblemImage(key); Texture2D t = null; if (img != null) { Image c = (Image)img.Duplicate(false); c.Resize(96, 96, Image.Interpolation.Lanczos); t = ImageTexture.CreateFromImage(c); }
        // Past 200 entries the whole thumbnail cache is dropped and rebuilt on demand.
        if (_emblemThumbs.Count > 200) _emblemThumbs.Clear(); _emblemThumbs[key] = t; return t;
    }
    /// <summary>
    /// The window reads and writes only through the host callbacks built here, so every change it
    /// makes lands in the squad roster and is logged.
    /// </summary>
    internal void OpenEmblemEditor(string squadId)
    {
        if (!_squads.TryGet(squadId, out var sq) || sq == null) return;
        // Changed is a static hook that is replaced on every open. Refresh failures are swallowed
        // so they cannot break the window.
        SquadEmblemWindow.Changed = () => { try { SquadPanel.Refresh(); } catch { } };
        // Current reports an emblem only when its image loads, matching EmblemTick. Rescan resets
        // the scan time to MinValue and empties the image, thumbnail, texture and applied-tag maps
        // while keeping the recorded plain textures, so the next tick re-applies every flag.
        SquadEmblemWindow.Open(new SquadEmblemHost
        {
            SquadName = id => _squads.TryGet(id, out var s) && s != null ? s.Name : id,
            Library = () => EmblemLibrary().Select(e => (e.Key, EmblemRules.Label(e.Key), Thumb(e.Key))).ToList(),
            Current = id => _squads.TryGet(id, out var s) && s != null && EmblemImage(s.Emblem) != null ? s.Emblem : null,
            SetEmblem = (id, key) => { _squads.SetEmblem(id, key); Info("[emblems] " + (_squads.TryGet(id, out var s) ? s?.Name : id) + " takes " + EmblemRules.Label(key) + "."); },
            FlagColours = FlagColours,
            SetFlagColours = SetFlagColours,
            FlagPreview = FlagPreview,
            EmblemStyle = EmblemStyle,
            SetEmblemStyle = SetEmblemStyle,
            EmblemIcon = id => _squads.TryGet(id, out var s) && s != null ? Thumb(s.Emblem) : null,
            FolderPath = UserEmblemDir,
            OpenFolder = OpenEmblemFolder,
            Rescan = () => { _emblemScannedAt = DateTime.MinValue; _emblemImages.Clear(); _emblemThumbs.Clear(); _emblemTextures.Clear(); _emblemApplied.Clear(); },
        }, squadId);
    }
    internal (string label, Texture2D thumb) EmblemOf(string squadId)
    {
        // An unknown squad gives ("NONE", null). A chosen emblem whose image fails to load is
        // labelled with " (MISSING)" and gets no thumbnail.
        if (!_squads.TryGet(squadId, out var sq) || sq == null) return ("NONE", null);
        Image img = EmblemImage(sq.Emblem);
        return (sq.Emblem != null && img == null ? EmblemRules.Label(sq.Emblem) + " (MISSING)" : EmblemRules.Label(sq.Emblem), img != null ? Thumb(sq.Emblem) : null);
    }
    internal void CycleEmblem(string squadId, int step)
    {
        if (!_squads.TryGet(squadId, out var sq) || sq == null) return;
        // The key list is built from EmblemLibrary on each call, and step goes unchanged to
        // EmblemRules.Cycle.
        string key = EmblemRules.Cycle(EmblemLibrary().Select(e => e.Key).ToList(), sq.Emblem, step);
        _squads.SetEmblem(squadId, key); Info("[emblems] " + sq.Name + " takes " + EmblemRules.Label(key) + ".");
    }
    /// <summary>
    /// Reveals the user emblem folder and says, in the log and a toast, where your own PNGs go.
    /// </summary>
    internal void OpenEmblemFolder()
    {
        string dir = UserEmblemDir();
        // A failed shell open is swallowed, and the path is still logged so the folder can be
        // found by hand.
        try { OS.ShellOpen(dir); } catch { }
        Info("[emblems] your emblem folder: " + dir + " — drop PNGs there; they appear in the picker.");
        try { ColonistBar.Flash("Emblem folder opened — drop PNGs there"); } catch { }
    }
    private string SaveHistory()
    {
        // Saving throws NotSupportedException when IdentityBridge is not installed. Otherwise the
        // serialized history is wrapped by WithNonce.
        if (!IdentityBridge.Installed) throw new NotSupportedException(PersistenceFenceMessage);
        return WithNonce(_history.Serialize());
    }

    private void LoadHistory(ModSaveLoad info)
    {
        // When LoadRoster yields null, a fresh history is used, so later appends always have a
        // store.
        _history = LoadRoster(info, UnitHistory.Deserialize) ?? new UnitHistory();
        Info("unit history loaded: " + _history.Count + " entries, " + _history.Fallen().Count + " on the roll of honour (existed=" + (info != null && info.Existed) + ").");
    }

    private void RecordHistory(SquadRecord sq, HistoryKind kind, string detail)
    {
        if (sq == null) return;
        // Each entry captures the real-time ticks, the in-game date string, and the squad's
        // current name and veteran flag at the moment of recording.
        _history.Append(new HistoryEntry(ForeignServiceAdapter.NowTicks(), GameDateNow(), sq.Id, sq.Name, kind, detail, sq.IsVeteran));
        Info("[history] " + sq.Name + ": " + UnitHistory.Line(_history.Entries[_history.Count - 1]));
    }

    private static string GameDateNow()
    {
        try
        {
            GameTime t = World.Active?.Time;
            if (t == null) return "";
            // The day is shown one-based. For example, day 0 at 7:05 gives "Day 1 · 07:05". No
            // world or time, or any exception, gives an empty string.
            return "Day " + (t.CurrentDay + 1) + " · " + t.CurrentHour.ToString("00") + ":" + t.CurrentMinute.ToString("00");
        }
        catch { return ""; }
    }

    private static string FactionLabel(string factionId)
    {
        try
        {
            var dec = ForeignServiceAdapter.FactionDecFor(factionId);
            // The raw faction id is returned when no dec is found, when its display name is empty,
            // or when the lookup throws.
            return dec == null ? factionId : (string.IsNullOrEmpty(dec.DisplayName) ? factionId : dec.DisplayName);
        }
        catch { return factionId; }
    }

    /// <summary>
    /// The host is built fresh on each call, and its delegates read _history and _squads only when
    /// the window asks, so the window sees current data.
    /// </summary>
    private UnitHistoryHost UnitHistoryHostFor() => new UnitHistoryHost
    {
        History = () => _history,
        Squads = () => _squads.All.ToList(),
        Patches = SquadPatchesFor,
        Honours = HonoursOf,
    };

    private void OpenSquadPanelFromDispatch()
    {
        // An open panel is left as it is, so a dispatch click does not reopen it.
        if (!SquadPanel.IsOpen) SquadPanel.Open(SquadPanelHostFor());
    }

    // A squad becomes a veteran unit: recorded in its history and
    // announced with the veteran patch.
    private void OnGraduated(SquadRecord sq)
    {
        // First throws unless SquadPatchesFor returns a veteran patch for this squad.
        RecordHistory(sq, HistoryKind.Graduated, sq.Battles + " engagements");
        var patch = SquadPatchesFor(sq).First(p => p.Kind == PatchKind.Veteran);
        ColonistBar.Dispatch(
            "VETERAN UNIT",
            sq.Name + " has earned its name",
            sq.Battles + " engagements together. Every member now carries +" + VeterancyPolicy.VeteranDiscipline.ToString("0.00") + " discipline, and the unit wears the veteran patch.",
            patch, OpenSquadPanelFromDispatch);
    }

    // A unit's end, recorded. A veteran unit's loss is announced; its
    // record stays on the roll of honour.
    private void OnWipedOut(SquadRecord sq, string lastName)
    {
        // The history entry is written for every wiped-out squad; only veterans go on to an
        // announcement.
        RecordHistory(sq, HistoryKind.WipedOut, string.IsNullOrEmpty(lastName) ? null : lastName + " was the last to fall");
        if (!sq.IsVeteran) return;
        // As in OnGraduated, First requires a veteran patch among the squad's patches.
        var patch = SquadPatchesFor(sq).First(p => p.Kind == PatchKind.Veteran);
        ColonistBar.Dispatch(
            "UNIT LOST",
            sq.Name + " is gone",
            "A veteran unit of " + sq.Battles + " engagements, lost to the last man. Its record stays on the roll of honour.",
            patch, () => { UnitHistoryWindow.Open(UnitHistoryHostFor()); });
    }

    // The citation multiplier for the holder's squad with the faction.
    // When the squad's citation count earns it a new Foreign Service
    // patch, the patch is recorded and announced.
    private double CreditCitation(string holderId, string factionId)
    {
        SquadRecord sq = _squads.SquadOf(holderId);
        // A holder in no squad gets the neutral multiplier 1.0, and no citation is counted.
        if (sq == null) return 1.0;
        // The multiplier is read before Ratchet runs, so any change Ratchet makes takes effect
        // from the next citation on.
        double mult = SquadPatches.GainMultiplier(sq, factionId);
        int count = SquadPatches.CitationsHeld(
            sq.MemberIds.Select(m => _foreign.AwardsOf(m)), factionId);
        if (SquadPatches.Ratchet(sq, factionId, count))
        {
            string label = FactionLabel(factionId);
            RecordHistory(sq, HistoryKind.PatchEarned, label + ", " + count + " citations");
            // The patch is looked up by the id "fs:" plus the faction id, and First throws if none
            // matches.
            var patch = SquadPatchesFor(sq).First(p => p.Id == "fs:" + factionId);
            ColonistBar.Dispatch(
                "FOREIGN SERVICE",
                sq.Name + " earns the Foreign Service patch",
                label + " has decorated this unit " + count + " times. Relations gained with them now count for more.",
                patch, OpenSquadPanelFromDispatch);
        }
        return mult;
    }

    // ---- The field manual ---------------------------------------------

    private static string ManualDir()
    {
        string assets = ModAssetsDir();
        // Null when the assets directory is unknown, and callers pass that null on.
        return assets == null ? null : Path.Combine(assets, "Manual");
    }

    private ManualBook ManualBookNow()
    {
        string dir = ManualDir();
        // The manual is reloaded on every call; _manualChecked only limits logging. If the first
        // load fails, the flag is already set, so a later successful load skips the problem check.
        ManualBook book = FieldManual.Load(dir, out string why);
        if (book == null)
        {
            if (!_manualChecked) Log.Warn("[manual] " + why);
            _manualChecked = true;
            return null;
        }
        if (!_manualChecked)
        {
            _manualChecked = true;
            // Each file a chapter names is checked for existence relative to the manual directory.
            var problems = FieldManual.Problems(book, f => File.Exists(Path.Combine(dir, f)));
            foreach (string p in problems) Log.Warn("[manual] " + p);
            Log.Info("[manual] " + book.Chapters.Count + " chapter(s) from " + dir + (problems.Count == 0 ? ", sound." : ", " + problems.Count + " problem(s)."));
        }
        return book;
    }

    private Texture2D ManualPicture(string name)
    {
        // Pictures are cached by file name. Missing or unreadable files are not cached, so they
        // are checked again on each request.
        if (_manualPictures.TryGetValue(name, out var cached)) return cached;
        string dir = ManualDir();
        string path = dir == null ? null : Path.Combine(dir, name);
        if (path == null || !File.Exists(path)) return null;
        Image img = Image.LoadFromFile(path);
        if (img == null) return null;
        Texture2D tex = ImageTexture.CreateFromImage(img);
        // Past 12 entries the whole cache is cleared before the new texture is stored.
        if (_manualPictures.Count > 12) _manualPictures.Clear();
        _manualPictures[name] = tex;
        return tex;
    }

    private FieldManualHost ManualHost() => new FieldManualHost
    {
        Book = ManualBookNow,
        Picture = ManualPicture,
    };

    private void OpenManual(string chapterId)
    {
        // Opening any chapter by hand means the welcome is never attempted later.
        _welcomeTried = true; // never race the welcome over your click
        FieldManualWindow.OpenChapter(ManualHost(), chapterId);
    }

    // The welcome: the manual's welcome page opens once, in the first
    // colony with tutorials enabled, after the tutorial has ticked twice.
    private void WelcomeTick()
    {
        // _welcomeTried is set before any check, so the welcome gets exactly one attempt, even
        // when tutorials are off or the open throws. Welcomed is set only when the window really
        // opened.
        if (_welcomeTried || _tutorialTicks < WelcomeAfterTicks) return;
        _welcomeTried = true;
        try
        {
            if (FieldManualWindow.Welcomed) return;
            if (!Ascent.Engine.Settings.Active.GeneralSettings.EnableTutorial) return;
            FieldManualWindow.OpenWelcome(ManualHost());
            if (FieldManualWindow.IsOpen)
            {
                FieldManualWindow.Welcomed = true;
                Log.Info("[manual] welcome page shown (first colony with Rank and File).");
            }
        }
        catch (Exception ex) { Log.Warn("[manual] welcome failed: " + ex.Message); }
    }

    private void WireManual()
    {
        // Each button opens its own chapter id, and tutorials report busy while the manual window
        // is open.
        CommandDeck.OpenManual = () => OpenManual("command");
        SquadPanel.OpenManual = () => OpenManual("first_squad");
        Tutorials.Busy = () => FieldManualWindow.IsOpen;
    }
    // ---- Standards -----------------------------------------------------

    private void InstallStandards()
    {
        // The squad the officer captains takes precedence over plain membership. When neither
        // exists, a null squad id is passed on to ProjectableFor.
        StructureAdapter.ProjectableForOfficer = officerId =>
        {
            // The squad the officer captains, else the squad the officer belongs to.
            string squadId = _squads.All.FirstOrDefault(s => s != null && s.CaptainId == officerId)?.Id ?? _squads.SquadOf(officerId)?.Id;
            return Standards.ProjectableFor(squadId, StructureAdapter.Standards());
        };
        // Ground formations anchor on a squad's own standard when it is near.
        DrillDriver.OwnGround = OwnGroundFor;
        ForeignServiceAdapter.MaterielCache = QueueMaterielCache;
        StandardFlags.Labels = FlagLabels;
    }
    private string SaveStandards()
    {
        if (!IdentityBridge.Installed)
            throw new NotSupportedException(PersistenceFenceMessage);
        // Without a staged pawn order the method returns null and logs that the standards blob is
        // skipped. SaveHistory has no such check.
        if (!IdentityBridge.HasStagedOrder)
        {
            Log.Warn("[identity] no pawn order staged — skipping the standards blob.");
            return null;
        }
        return WithNonce(Standards.Serialize());
    }

    private void LoadStandards(ModSaveLoad info)
    {
        Standards = LoadRoster(info, StandardBook.Deserialize) ?? new StandardBook();
        // StructureAdapter is invalidated as soon as the claim book is replaced.
        StructureAdapter.Invalidate();
        Info("[standards] loaded " + Standards.Count + " claim(s).");
    }

    /// <summary>
    /// Where the squad's line is — the captain by preference, else the first member it can still find.
    /// </summary>
    private Pos? SquadAnchor(SquadRecord sq)
    {
        if (sq == null) return null;
        // Members are tried in list order, and any member PawnById cannot find is passed over.
        Human who = PawnById(sq.CaptainId) ?? sq.MemberIds.Select(PawnById).FirstOrDefault(x => x != null);
        return who == null ? (Pos?)null : new Pos(who.PositionWorld.X, who.PositionWorld.Y, who.PositionWorld.Z);
    }

    /// <summary>
    /// Claim the unclaimed standard nearest the squad's anchor.
    /// </summary>
    internal string ClaimNearestStandard(string squadId)
    {
        // Checks run in order: squad, then anchor, then a free standard, then the claim. Each
        // failure returns a sentence for the player and changes nothing.
        if (!_squads.TryGet(squadId, out SquadRecord sq) || sq == null) return "No such squad.";
        Pos? anchor = SquadAnchor(sq);
        if (anchor == null) return sq.Name + " has nobody on the map to plant colours.";
        if (!Standards.NearestUnowned(anchor.Value, StructureAdapter.Standards(), out Pos pos))
            return "No unclaimed standard is planted. Build one first.";
        string key = StandardKey.Of(pos);
        // old is read through Length below, so a squad that had no previous standard must come
        // back with an empty string.
        if (!Standards.Claim(squadId, key, out string old))
            return "That standard is already claimed.";
        // The planar distance is stored squared and rooted here. For example, a squared distance
        // of 9 shows as 3 tiles.
        double dist = Math.Sqrt(pos.PlanarDistanceSq(anchor.Value));
        RecordHistory(sq, HistoryKind.StandardTaken, "at " + key + (old.Length > 0 ? ", moved from " + old : ""));
        string line = sq.Name + " claims the standard at " + key + " (" + dist.ToString("0") + " tiles away)"
                      + (old.Length > 0 ? "; its old standard is free." : ".");
        Info("[standards] " + line);
        return line;
    }

    internal string ReleaseStandard(string squadId)
    {
        if (!_squads.TryGet(squadId, out SquadRecord sq) || sq == null) return "No such squad.";
        // The key is read before Release so the log can still name the tile afterwards.
        string key = Standards.KeyOf(squadId);
        if (key == null || !Standards.Release(squadId)) return sq.Name + " flies no standard.";
        Info("[standards] " + sq.Name + " released the standard at " + key + ".");
        return sq.Name + " released its standard.";
    }

    /// <summary>
    /// Where a squad stands, for the panel — three lines: it flies its own standard, it flies none but one is reachable, or it flies none because every standard is taken.
    /// </summary>
    internal (string Line, bool OwnFlying, bool CanClaim) StandardStatus(string squadId)
    {
        // The standard list is fetched once and used for both the own-standard and free-standard
        // checks.
        var all = StructureAdapter.Standards();
        _squads.TryGet(squadId, out SquadRecord sq);
        Pos? anchor = SquadAnchor(sq);
        if (Standards.OwnStandard(squadId, all, out Pos own))
        {
            // The distance suffix is added only when the squad has an anchor on the map.
            string dist = anchor == null ? "" : " · " + Math.Sqrt(own.PlanarDistanceSq(anchor.Value)).ToString("0") + " TILES AWAY";
            return ("COLOURS FLYING" + dist, true, false);
        }
        bool free = anchor != null && Standards.NearestUnowned(anchor.Value, all, out _);
        // An empty list reads NO STANDARD PLANTED; otherwise the line depends on whether a free
        // standard was found from the anchor.
        return (all.Count == 0 ? "NO STANDARD PLANTED" : free ? "NO STANDARD" : "NO STANDARD · ALL CLAIMED", false, free);
    }

    private Pos? OwnGroundFor(Pos master, System.Collections.Generic.IEnumerable<string> trainees)
    {
        // The trainees' squads, most represented first: the first whose own standard lies near the master's spot anchors the formation.
        foreach (string sqId in (trainees ?? Enumerable.Empty<string>()).Select(id => _squads.SquadOf(id)?.Id).Where(x => x != null).GroupBy(x => x).OrderByDescending(g => g.Count()).Select(g => g.Key))
        {
            // Distance is compared squared against the squared maximum; a maximum of 10 allows up
            // to 100. OrderByDescending is stable, so squads with equal counts keep the order they
            // were first seen in.
            if (Standards.OwnStandard(sqId, StructureAdapter.Standards(), out Pos owned) && owned.PlanarDistanceSq(master) <= DrillPolicy.MaxGroundDistance * DrillPolicy.MaxGroundDistance)
                return owned;
        }
        // Null when there are no trainees, none of them is in a squad, or no own standard lies in
        // range.
        return null;
    }

    // A claim whose standard or squad is gone is released. During an
    // engagement the loss counts as a standard lost in battle.
    private void StandardsTick()
    {
        try
        {
            // Nothing is reconciled without a home map or without claims.
            if (World.Active?.HomeMap == null || Standards.Count == 0) return;
            // Only standards on the home map count as live; a claim whose tile is missing from
            // this set is released.
            var live = new HashSet<string>(StructureAdapter.HomeStandards().Select(StandardKey.Of), StringComparer.Ordinal);
            var aliveSquads = new HashSet<string>(_squads.All.Where(s => s != null).Select(s => s.Id), StringComparer.Ordinal);
            // Reconcile yields each released pair. Squads already gone from the roster get no
            // message, since there is no record to name.
            foreach (var (squadId, tile) in Standards.Reconcile(live, aliveSquads))
            {
                if (!_squads.TryGet(squadId, out SquadRecord sq) || sq == null) continue;
                // An active engagement decides between a loss in battle and a quiet release.
                if (_engagement.Active) StandardLostInBattle(sq, tile);
                else Info("[standards] " + sq.Name + "'s standard at " + tile + " is gone (taken down) — claim released.");
            }
        }
        catch (Exception ex) { Log.Warn("[standards] tick failed (non-fatal): " + ex.Message); }
    }

    /// <summary>
    /// A squad's standard fell during an engagement: every living member takes a discipline shock and the "standard lost" mood, the loss goes into the unit history, and the colony bar announces it.
    /// </summary>
    private void StandardLostInBattle(SquadRecord sq, string key)
    {
        // The mood dec is looked up only once. If it is missing, a warning is logged once, and the
        // shock is still applied below.
        if (!_standardLostMoodTried)
        {
            _standardLostMoodTried = true;
            try { _standardLostMood = Dec.Database<MoodEffectDec>.Get("RankAndFile_Mood_StandardLost"); } catch { }
            if (_standardLostMood == null) Log.Warn("[standards] mood dec RankAndFile_Mood_StandardLost missing — no status shown");
        }
        int hit = 0;
        foreach (string id in sq.MemberIds)
        {
            Human h = PawnById(id);
            if (h == null || h.Health.IsDead) continue; // only the living are shaken
            TacticalRuntime.Shock.Add(id, StandardLostShock);
            // The mood is added only when the dec loaded and the pawn has a mood component.
            if (_standardLostMood != null && h.Mood != null) h.Mood.AddTimedMoodEffect(_standardLostMood, _standardLostMood.DurationHours);
            hit++;
        }
        RecordHistory(sq, HistoryKind.StandardLost, "in battle, at " + key);
        Info("[standards] " + sq.Name + " LOST its standard at " + key + " in battle — " + hit + " member(s) shaken (discipline −" + StandardLostShock.ToString("0.00") + ").");
        // A failed dispatch is logged without undoing the shock or the history entry.
        try { ColonistBar.Dispatch("STANDARDS · " + sq.Name.ToUpperInvariant(), "Colours lost", sq.Name + "'s standard has fallen. The squad is shaken.", null, () => UnitHistoryWindow.Open(UnitHistoryHostFor())); }
        catch (Exception ex) { Log.Warn("[standards] dispatch failed: " + ex.Message); }
    }

    // Floating labels: the enemy standards, then each claimed standard with its squad's name.
    private List<(Vector3, string)> FlagLabels()
    {
        // Enemy labels come first, and with no claims they are all that is returned.
        var labels = new List<(Vector3, string)>(EnemyFlagLabels());
        if (Standards.Count == 0) return labels;
        foreach (Pos pos in StructureAdapter.Standards())
        {
            string owner = Standards.OwnerOf(pos);
            // Standards with no owner, or whose owner is no longer in the roster, get no label.
            if (owner != null && _squads.TryGet(owner, out SquadRecord sq) && sq != null)
                labels.Add((new Vector3((float)pos.X, (float)pos.Y, (float)pos.Z), sq.Name));
        }
        return labels;
    }

    private void DevClaimStandard(string nick, bool release)
    {
        string id = FindIdByNick(nick);
        // A nick that matches no colonist, or a colonist in no squad, ends in the same warning.
        SquadRecord sq = id != null ? _squads.SquadOf(id) : null;
        if (sq == null)
        {
            Warn("[dev] " + (release ? "releasestd" : "claimstd") + " <nick>: that colonist is in no squad.");
            return;
        }
        // The claim or release result sentence is logged as it stands.
        Info("[dev] " + (release ? ReleaseStandard(sq.Id) : ClaimNearestStandard(sq.Id)));
    }

    private void DevBreakStandard(string nick)
    {
        string id = FindIdByNick(nick);
        SquadRecord sq = id != null ? _squads.SquadOf(id) : null;
        string key = sq != null ? Standards.KeyOf(sq.Id) : null;
        if (key == null)
        {
            Warn("[dev] breakstd <nick>: that colonist's squad flies no standard.");
            return;
        }
        // The search covers the active map rather than the home map, and an absent map gives an
        // empty sequence.
        IEnumerable<StaticEntity> entities = World.Active?.ActiveMap?.GetSpawnedEntities<StaticEntity>() ?? Enumerable.Empty<StaticEntity>();
        foreach (StaticEntity entity in entities)
        {
            if (!StructurePolicy.IsStandard(entity?.Dec?.DecName)) continue;
            Vector3 p = entity.PositionWorld;
            if (StandardKey.Of(new Pos(p.X, p.Y, p.Z)) != key) continue;
            // Only the first standard whose key matches is destroyed. The claim is left for
            // StandardsTick to reconcile once the standard no longer appears.
            EntitySpawner.DestroyDeferred(entity);
            StructureAdapter.Invalidate();
            Info("[dev] destroyed " + sq.Name + "'s standard at " + key + ".");
            return;
        }
        Warn("[dev] breakstd: no standard found at " + key + ".");
    }

}
