/*
 * Handles decorations, field commissions, the Lifesaver latch and the images of squad standards.
 * Awards come from the periodic sweeps (LifesaverSweep, CommanderSweep) and from the end of a won
 * fight (FieldCommissions). They reach AnnounceDecorations, which writes History records and sends
 * one colonist bar toast. OnTreated latches treatments of downed squadmates into _lifesaves, and
 * LifesaverSweep later resolves them into awards. Emblem files are found by folder scans and
 * loaded into a keyed image cache; FlagAtlas recolours a base standard and blends the emblem onto
 * it, and FlagTexture and FlagPreview turn that image into textures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Worlds;
using AshForge.Api;
using AshForge.Api.Agents;
using AshForge.Api.Roster;
using Godot;
using HarmonyLib;

namespace RankAndFile
{
    public sealed partial class RankAndFileMod
    {
        /// <summary>Announces decorations: a colonist bar toast for a medal / honour / patch /
        /// first ribbon, plus a History record for each major award. Repeat ribbons on their own
        /// stay quiet.</summary>
        private void AnnounceDecorations(string squadName, List<Award> awards, SquadRecord sq)
        {
            // A null or empty award list records nothing and sends no toast.
            if (awards == null || awards.Count == 0)
                return;
            // Each major award gets its own History record, whatever the toast shows. With a null
            // squad the records are skipped, but the toast below still goes out.
            foreach (var a in awards.Where(x => x.Major))
            {
                // An honour reads "Battle honour — Name" and a patch reads "Earned the Name
                // patch". Every other major kind falls through to "Name for Holder".
                string line = a.Kind == AwardKind.Honour ? "Battle honour — " + a.Name
                    : a.Kind == AwardKind.Patch ? "Earned the " + a.Name + " patch"
                    : a.Name + " for " + a.HolderName;
                if (sq != null) RecordHistory(sq, HistoryKind.Decorated, line);
            }

            // Count == 1 marks a holder's first ribbon of that name. A list holding only repeat
            // ribbons (Count > 1) returns at the check below and stays silent.
            var firstRibbons = awards.Where(x => x.Kind == AwardKind.Ribbon && x.Count == 1).ToList();
            var major = awards.Where(x => x.Major).ToList();
            if (major.Count == 0 && firstRibbons.Count == 0)
                return;

            // The lead award is picked by kind: a medal ranks 0, a patch 1, anything else 2.
            // OrderBy is stable, so among equal kinds the first in list order wins. With no major
            // awards, FirstOrDefault gives the default Award, whose Name is null.
            var lead = major.OrderBy(a => a.Kind == AwardKind.Medal ? 0 : a.Kind == AwardKind.Patch ? 1 : 2).FirstOrDefault();
            // A null lead name means only first ribbons are present, so the headline reads "First
            // ribbons".
            string headline = lead.Name == null ? "First ribbons"
                : lead.Kind == AwardKind.Medal ? lead.Name + " for " + lead.HolderName
                : lead.Kind == AwardKind.Patch ? lead.Name + " patch"
                : "Battle honour: " + lead.Name;

            var citation = new List<string>();
            // Medals are grouped by name, and the lead's holder is dropped from the lead medal's
            // own group so he is not named twice. Example: lead "Star for A" and Star held by A
            // and B gives "Star: B"; if A alone holds it, the group adds no line.
            foreach (var g in awards.Where(x => x.Kind == AwardKind.Medal).GroupBy(x => x.Name))
            {
                var others = g.Select(x => x.HolderName).Where(n => !(lead.Kind == AwardKind.Medal
                    && lead.Name == g.Key && n == lead.HolderName)).ToList();
                if (others.Count > 0) citation.Add(g.Key + ": " + string.Join(", ", others));
            }
            // The lead patch is excluded by Id, while the lead honour below is excluded by Name.
            foreach (var p in awards.Where(x => x.Kind == AwardKind.Patch && !(lead.Kind == AwardKind.Patch && x.Id == lead.Id)))
                citation.Add("Patch: " + p.Name);
            foreach (var h in awards.Where(x => x.Kind == AwardKind.Honour && !(lead.Kind == AwardKind.Honour && x.Name == lead.Name)))
                citation.Add("Battle honour: " + h.Name);
            // Ribbons are all listed, first or repeat, one line per ribbon name; counts above one
            // are appended, e.g. "Ribbon: A, B (3)".
            citation.AddRange(awards.Where(x => x.Kind == AwardKind.Ribbon).GroupBy(x => x.Name)
                .Select(g => g.Key + ": " + string.Join(", ",
                    g.Select(x => x.HolderName + (x.Count > 1 ? " (" + x.Count + ")" : "")))));

            // The toast's subject is the first major patch, resolved to the squad's panel view of
            // that patch id. It stays null with no major patch, no squad, or no matching view.
            PatchView? subject = null;
            var lp = major.FirstOrDefault(x => x.Kind == AwardKind.Patch);
            if (lp.Name != null && sq != null)
                subject = SquadPatchesFor(sq).FirstOrDefault(v => v.Id == lp.Id);

            // squadName is uppercased for the title, so it must not be null. Clicking the toast
            // opens the unit history window.
            ColonistBar.Dispatch(
                "DECORATIONS · " + squadName.ToUpperInvariant(),
                headline,
                string.Join("\n", citation),
                subject,
                () => UnitHistoryWindow.Open(UnitHistoryHostFor()));
        }

        /// <summary>The patches a squad has earned or may earn, as panel views.</summary>
        internal List<PatchView> SquadPatchesFor(SquadRecord sq)
        {
            // A null squad looks up the key "", and earned stays null when the squad has no
            // decorations record.
            var earned = _decor.Squads.TryGetValue(sq?.Id ?? "", out var decorations) ? decorations.Patches : null;
            return SquadPatches.For(sq, FactionLabel, earned, CaptainTreeIds(sq));
        }

        /// <summary>The perk trees of the squad captain's taken perks.</summary>
        private List<string> CaptainTreeIds(SquadRecord sq)
        {
            var trees = new List<string>();
            // An empty list comes back when there is no squad or captain id, or when the captain
            // is not in the registry.
            if (sq == null || string.IsNullOrEmpty(sq.CaptainId) || !_registry.TryGet(sq.CaptainId, out var cap) || cap == null)
                return trees;
            // Trees are added in catalog order, one entry per taken perk, so the same tree id can
            // appear more than once.
            foreach (var node in PerkCatalog.All)
            {
                if (cap.PerkIds.Contains(node.Id))
                    trees.Add(node.TreeId);
            }
            return trees;
        }

        /// <summary>The names of a squad's battle honours.</summary>
        private List<string> HonoursOf(SquadRecord sq)
        {
            // An empty list comes back for a null squad or one with no decorations record.
            if (sq == null || !_decor.Squads.TryGetValue(sq.Id, out var decorations))
                return new List<string>();
            return decorations.Honours.Select(h => h.Name).ToList();
        }

        /// <summary>Field commissions: after a won fight, each NCO-rank man who fought (or whose squad
        /// was committed) is judged by the pure FieldCommission function; this method gathers the
        /// facts and acts on the verdict. A deed earns Captaincy XP, a History record and a toast
        /// saying whether a Captain or Lieutenant slot is open to promote him from the sheet.</summary>
        private void FieldCommissions(bool won, List<string> committedSquads)
        {
            if (!won) return;      // a lost battle commissions no one
            ApplyResearchTunables();
            // The loop runs over a copy of the registry's entries, so the XP grants and promotion
            // checks inside it do not enumerate the live collection.
            foreach (var cap in _registry.All.ToList())
            {
                if (cap == null) continue;
                if (!RankInfo.IsLowerTier(cap.Rank) && !RankInfo.IsLieutenant(cap.Rank)) continue;   // NCO ranks only (both tiers)
                string id = cap.AgentId;
                // Present for the fight, or in a squad committed to it.
                var fightMembers = _fightSquads.Values.FirstOrDefault(v => v.Item2.ContainsKey(id)).Item2;
                // fightMembers is the member map of the first fight squad that lists this man. It
                // is null when none does, because Item2 of the default tuple is null. He counts as
                // fighting if he was committed on his own or appears in such a map.
                bool fought = _fightCommitted.Contains(id)
                    || fightMembers != null;
                var sq = _squads.SquadOf(id);
                // A man whose standing squad was committed still qualifies, even if he was not
                // recorded as present.
                bool sqActive = sq != null && committedSquads != null && committedSquads.Contains(sq.Id);
                if (!fought && !sqActive) continue;

                Human? pawn = PawnById(id);
                // A pawn that cannot be found is treated as dead.
                bool died = _fightDied.Contains(id) || pawn == null || pawn.Health.IsDead;
                // Comrades are taken from the fight squad's roster when there is one, otherwise
                // from the standing squad, otherwise none. The man himself is always excluded.
                var others = (fightMembers != null
                    ? (IEnumerable<string>)fightMembers.Keys
                    : (IEnumerable<string>?)sq?.MemberIds ?? Enumerable.Empty<string>())
                    .Where(m => m != id).ToList();
                // Standing needs him alive and not downed. OthersLost counts each comrade at most
                // once, whether he is downed, dead or broke.
                var facts = new CommissionFacts
                {
                    Id = id,
                    Name = NameOf(pawn),
                    Rank = cap.Rank,
                    Alive = !died,
                    Standing = !died && !IsDeadOrDowned(pawn),
                    Broke = _fightBroke.Contains(id),
                    Pinned = _fightPinned.Contains(id),
                    KilledEnemyOfficer = _fightOfficerKillers.Contains(id),  // killed an enemy NCO/officer
                    SquadOthers = others.Count,
                    OthersLost = others.Count(m => _fightDowned.Contains(m) || _fightDied.Contains(m) || _fightBroke.Contains(m))
                };
                // FieldCommission.DeedOf does the judging. Every verdict is logged, and None ends
                // this man's turn there.
                var deed = FieldCommission.DeedOf(facts, won);
                Info($"[commission] judged {RankInfo.Name(cap.Rank)} {facts.Name}: alive={facts.Alive} standing={facts.Standing} broke={facts.Broke} pinned={facts.Pinned} officerKill={facts.KilledEnemyOfficer} others={facts.SquadOthers} lost={facts.OthersLost} → {deed}");
                if (deed == CommissionDeed.None) continue;

                // Each deed grants a flat 300 Captaincy XP, the figure quoted in the log and the
                // toast.
                var xp = _registry.GrantXp(id, 300);
                // Try Captain first; a lower-tier NCO who cannot make Captain falls back to Lieutenant.
                var promo = _registry.CheckPromote(id, Rank.Captain, ColonistCount(), CaptainResearchDone);
                // rankWon stays Captain whenever the Lieutenant fallback fails or is not tried. A
                // failed Captain check is then reported with Captain's reason. Men already of
                // Lieutenant rank get no fallback.
                var rankWon = Rank.Captain;
                if (!promo.Succeeded && RankInfo.IsLowerTier(cap.Rank))
                {
                    var lt = _registry.CheckPromote(id, Rank.Lieutenant, ColonistCount(), CaptainResearchDone);
                    if (lt.Succeeded) { promo = lt; rankWon = Rank.Lieutenant; }
                }
                var rankWonName = RankInfo.Name(rankWon);
                string cite = FieldCommission.Citation(deed);
                // The squad is looked up again for the citation, and may be null; the toast title
                // then omits the squad name.
                var citedSquad = _squads.SquadOf(id);
                RecordHistory(citedSquad, HistoryKind.FieldCommission, $"{RankInfo.Name(cap.Rank)} {facts.Name} {cite}");
                Info($"[commission] {RankInfo.Name(cap.Rank)} {facts.Name} {cite} — +300 Captaincy XP (level {xp.OldLevel} → {xp.NewLevel}); {rankWonName} slot {(promo.Succeeded ? "OPEN" : "closed: " + promo.Reason)}.");
                // Surface the award as a colonist bar toast.
                string aftermath = $"{RankInfo.Name(cap.Rank)} {facts.Name} {cite}.\n+300 Captaincy XP" +
                    (xp.NewLevel > xp.OldLevel ? $" — now level {xp.NewLevel}" : "") + "." +
                    (promo.Succeeded ? $"\nA {rankWonName} slot is open: OPEN to promote from the sheet." : $"\nNo officer slot: {promo.Reason}.");
                // The pawn is copied into a local for the click callback. If the pawn is null,
                // clicking does nothing.
                var pawnRef = pawn;
                // A failing dispatch is logged and the loop goes on to the next man, after the XP
                // and History record are already applied.
                try { ColonistBar.Dispatch("FIELD COMMISSION" + (citedSquad != null ? $" · {citedSquad.Name.ToUpperInvariant()}" : ""),
                    $"Battlefield commission: {facts.Name}", aftermath, null,
                    () => { if (pawnRef != null) ShowSheet(pawnRef); }); }
                catch (Exception ex) { Log.Warn("[commission] dispatch failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// Latches one treatment for the Lifesaver check. Both medic and patient must be distinct
        /// player-faction humans, and the patient must be alive and downed now or downed recently.
        /// </summary>
        private void OnTreated(Agent medic, Entity patient)
        {
            if (!(medic is Human h) || !(patient is Human p) || ReferenceEquals(h, p)) return;
            if (h.Faction != FactionDecOf.Player || p.Faction != FactionDecOf.Player || p.Health.IsDead) return;
            // Down now, or downed within the lifesaver window.
            string medicId = IdOf(h), patId = IdOf(p);
            double now = GameClockSeconds();
            // The patient counts if downed right now, or if his last downed time lies within
            // LifesaverWindowHours of now. A NaN clock leaves only the current downed state.
            bool downedNow = p.Health.IsDowned
                             || (_downedAt.TryGetValue(patId, out double dAt) && !double.IsNaN(now)
                                 && TimeUtility.SecToHours(now - dAt) <= LifesaverWindowHours);
            if (!downedNow) return;
            // The stamp is the recorded downed time cut to whole seconds, or 0 when none is
            // recorded. It goes to NoteTreated with the pair.
            long stamp = _downedAt.TryGetValue(patId, out double d) && !double.IsNaN(d) ? (long)d : 0L;
            // Same squad only.
            var sqMedic = _squads.SquadOf(medicId);
            var sqPat = _squads.SquadOf(patId);
            if (sqMedic == null || sqPat == null || sqMedic.Id != sqPat.Id) return;
            // NoteTreated's result only decides whether the latch is logged.
            if (_lifesaves.NoteTreated(medicId, patId, stamp))
                Info($"[decor] latch: {NameOf(h)} treated {NameOf(p)} (down).");
        }

        /// <summary>Checks once that the tend hook is installed, then resolves the pending
        /// treatments and announces any Lifesaver award they earn.</summary>
        private void LifesaverSweep()
        {
            // The hook check runs once per mod instance. The flag is set before the try, so a
            // check that throws is not retried.
            if (!_tendHookChecked)
            {
                _tendHookChecked = true;
                try
                {
                    // The check is whether ToilTend.CompleteWork carries at least one Harmony
                    // postfix. A missing method or no postfix gives the warning.
                    var m = AccessTools.Method(typeof(ToilTend), "CompleteWork");
                    var pinfo = m == null ? null : Harmony.GetPatchInfo(m);
                    if (pinfo == null || pinfo.Postfixes.Count == 0)
                        Warn("[decor] Lifesaver tend hook NOT INSTALLED — no Lifesaver ribbons will be awarded.");
                }
                catch (Exception ex) { Log.Warn("[decor] tend hook check failed: " + ex.Message); }
            }
            // With nothing pending, the sweep ends without resolving.
            if (_lifesaves.Pending == 0) return;
            // Resolve is given a state function: missing or dead is Dead, downed or bleeding is
            // Down, otherwise Up. It yields tuples whose first part is the medic id.
            foreach (var (medicId, _) in _lifesaves.Resolve(id =>
            {
                var pawn = PawnById(id);
                if (pawn == null || pawn.Health.IsDead) return PatientState.Dead;
                // Bleeding is read only from a ComplexHealthTracker, with a small threshold; any
                // other tracker counts as not bleeding.
                bool bleeding = pawn.Health is ComplexHealthTracker tracker && tracker.BleedRate > 1e-6f;
                return pawn.Health.IsDowned || bleeding ? PatientState.Down : PatientState.Up;
            }))
            {
                var pawn = PawnById(medicId);
                if (pawn == null) continue;
                // AfterLifesaver returns an optional award. Each one is announced on its own,
                // under the medic's squad name or "Medical".
                var medal = DecorationRules.AfterLifesaver(_decor.Person(medicId), medicId, NameOf(pawn));
                if (medal.HasValue)
                {
                    var sq = _squads.SquadOf(medicId);
                    AnnounceDecorations(sq?.Name ?? "Medical", new List<Award> { medal.Value }, sq);
                }
            }
        }

        /// <summary>Gives each Commander who lacks it the commander's decoration.</summary>
        private void CommanderSweep()
        {
            // The sweep is idempotent: a Commander who already holds the Commander's Star, or who
            // has no decoration record, is skipped.
            foreach (var cap in _registry.All)
            {
                if (cap == null || cap.Rank != Rank.Commander) continue;
                var rec = _decor.Person(cap.AgentId);
                if (rec == null || rec.Medals.Contains(DecorationCatalog.CommandersStar)) continue;
                // NameOf receives whatever PawnById returns, possibly null, for a Commander whose
                // pawn is not present.
                var w = DecorationRules.AfterPromotedCommander(rec, cap.AgentId, NameOf(PawnById(cap.AgentId)));
                if (w.HasValue)
                {
                    var sq = _squads.SquadOf(cap.AgentId);
                    AnnounceDecorations(sq?.Name ?? "Command", new List<Award> { w.Value }, sq);
                }
            }
        }

        /// <summary>The mod's Assets folder (the one holding Emblems), or null when none is found.</summary>
        private static string? ModAssetsDir()
        {
            string dir = Path.GetDirectoryName(typeof(RankAndFileMod).Assembly.Location) ?? "";
            // Candidates are tried in order: the parent folder's Assets, Assets beside the
            // assembly, then two levels up. The first one holding an Emblems folder wins. An
            // unknown assembly location gives relative paths.
            foreach (var candidate in new[] { Path.Combine(dir, "..", "Assets"), Path.Combine(dir, "Assets"), Path.Combine(dir, "..", "..", "Assets") })
            {
                if (Directory.Exists(Path.Combine(candidate, "Emblems")))
                    return Path.GetFullPath(candidate);
            }
            return null;
        }

        /// <summary>The player's own emblem folder, created with a README on first use.</summary>
        internal static string UserEmblemDir()
        {
            string dir = Path.Combine(OS.GetUserDataDir(), "RankAndFile", "Emblems");
            // Folder or README failures are swallowed and the path is still returned, so a caller
            // may get a folder that does not exist. The README is written only when the folder is
            // created.
            try
            {
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(Path.Combine(dir, "README.txt"),
                        "Drop your own squad emblems here as PNG files (square, transparent background, 256x256 or larger).\nThey appear in the squad panel's EMBLEM picker, after the ones Rank and File ships.\n");
                }
            }
            catch { }
            return dir;
        }

        /// <summary>Built-in then user emblems (key, file path), rescanned at most every 3 seconds.</summary>
        internal List<(string Key, string Path)> EmblemLibrary()
        {
            // The cached list is reused for 3 seconds only when non-empty, so an empty result
            // rescans on every call.
            if ((DateTime.UtcNow - _emblemScannedAt).TotalSeconds < 3 && _emblemLibrary.Count > 0)
                return _emblemLibrary;
            _emblemScannedAt = DateTime.UtcNow;
            // Built-in keys use the Builtin prefix plus the file name without extension; user keys
            // use the User prefix plus the full file name. Each group is sorted
            // case-insensitively, with built-ins first.
            var found = new List<(string Key, string Path)>();
            try
            {
                string? assets = ModAssetsDir();
                if (assets != null)
                {
                    foreach (var file in Directory.GetFiles(Path.Combine(assets, "Emblems"), "*.png").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                        found.Add((EmblemRules.Builtin + Path.GetFileNameWithoutExtension(file), file));
                }
                foreach (var file in Directory.GetFiles(UserEmblemDir(), "*.png").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    found.Add((EmblemRules.User + Path.GetFileName(file), file));
            }
            catch (Exception ex) { Log.Warn("[emblems] library scan failed: " + ex.Message); }
            // After a failed scan, whatever was found before the exception becomes the library.
            _emblemLibrary = found;
            return found;
        }

        /// <summary>An emblem image by library key, cached in memory; null when missing or unreadable.</summary>
        private Image? EmblemImage(string? key)
        {
            if (key == null) return null;
            // Misses are cached as null too, so a missing or unreadable key is not retried until
            // the cache is cleared.
            if (_emblemImages.TryGetValue(key, out var cached)) return cached;
            string? path = EmblemLibrary().FirstOrDefault(e => e.Key == key).Path;
            Image? img = null;
            try { if (path != null && File.Exists(path)) { img = Image.LoadFromFile(path); img?.Convert(Image.Format.Rgba8); } }
            catch (Exception e) { Log.Warn("[emblems] could not read " + path + ": " + e.Message); img = null; }
            // Once the cache holds more than 64 entries it is cleared whole, not trimmed.
            if (_emblemImages.Count > 64) _emblemImages.Clear();
            _emblemImages[key] = img;
            return img;
        }

        /// <summary>
        /// The look key joins the emblem key with every styling field; null parts become empty
        /// text. Example: key "k" with no squad gives "k||||||".
        /// </summary>
        private static string FlagKey(SquadRecord? sq, string? key) => key
            + "|" + sq?.FlagCloth + "|" + sq?.FlagTrim + "|"
            + sq?.TrimStyle + "|" + sq?.EmblemScale + "|"
            + sq?.EmblemShift + "|" + sq?.EmblemTint;

        /// <summary>
        /// True only with no emblem and no cloth, trim, trim style or tint; scale and shift are not
        /// consulted.
        /// </summary>
        private static bool IsDefaultFlag(SquadRecord? sq, string? key) => key == null
            && sq?.FlagCloth == null && sq?.FlagTrim == null && sq?.TrimStyle == null && sq?.EmblemTint == null;

        /// <summary>The flag for a decoration as a texture, cached by its look.</summary>
        private ImageTexture? FlagTexture(string decName, string? key, SquadRecord? sq)
        {
            // The decoration name is part of the key because each name can use a different panel
            // and base image.
            string cacheKey = decName + "|" + FlagKey(sq, key);
            if (_emblemTextures.TryGetValue(cacheKey, out var cached)) return cached;
            Image? img = FlagAtlas(decName, key, sq);
            if (img == null) return null;
            img.GenerateMipmaps(false);
            var texture = ImageTexture.CreateFromImage(img);
            // Over 48 cached textures the whole cache is cleared.
            if (_emblemTextures.Count > 48) _emblemTextures.Clear();
            _emblemTextures[cacheKey] = texture;
            return texture;
        }

        /// <summary>Paints the standard's base image: cloth and trim recoloured, then the emblem
        /// placed (and tinted) on the cloth.</summary>
        private Image? FlagAtlas(string decName, string? key, SquadRecord? sq)
        {
            // Turns a hex colour into 0–255 channels by rounding; a channel of 0.5 gives
            // Math.Round(127.5), which is 128.
            static int[] Rgb255(string hex)
            {
                var rgb = EmblemRules.Rgb(hex, null);
                return new[] { (int)Math.Round(rgb.Item1 * 255), (int)Math.Round(rgb.Item2 * 255), (int)Math.Round(rgb.Item3 * 255) };
            }

            string? cloth = sq?.FlagCloth;
            string? trim = sq?.FlagTrim;
            string? trimStyle = sq?.TrimStyle;
            var panel = EmblemRules.PanelOf(decName);
            string? assets = ModAssetsDir();
            // There is no image when the name has no panel or no assets folder is found.
            if (!panel.HasValue || assets == null) return null;
            // Only the rally mast has its own base image; every other name uses the field standard
            // base.
            string baseName = decName == "RankAndFile_RallyMast" ? "RallyMast" : "FieldStandard";
            Image? img;
            try { img = Image.LoadFromFile(Path.Combine(assets, "Standards", baseName + "_base.png")); }
            catch { return null; }
            if (img == null) return null;
            img.Convert(Image.Format.Rgba8);
            int w = img.GetWidth();
            // The top 74% of the image is treated as cloth. Rows below it are never recoloured,
            // and the emblem is placed within the cloth height.
            int clothH = (int)(img.GetHeight() * 0.74f);

            // Recolouring runs only when at least one of cloth, trim or trim style is set.
            if (cloth != null || trim != null || trimStyle != null)
            {
                byte[] data = img.GetData();
                int[] baseCloth = Rgb255(EmblemRules.DefaultCloth);
                int[] baseTrim = Rgb255(EmblemRules.DefaultTrim);
                int[] newCloth = Rgb255(cloth ?? EmblemRules.DefaultCloth);
                int[] newTrim = Rgb255(trim ?? EmblemRules.DefaultTrim);
                for (int y = 0; y < clothH; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        double u = (double)x / w;
                        double v = (double)y / clothH;
                        // The base art is taken as default cloth with a default "border" trim.
                        // Each pixel has its old base colour subtracted and the new one added,
                        // clamped, which keeps shading. Example: red 200 on base cloth red 150
                        // with new cloth red 60 gives 110. u and v are positions within the cloth,
                        // from 0 to 1.
                        int[] from = EmblemRules.InTrim("border", u, v) ? baseTrim : baseCloth;
                        int[] to = EmblemRules.InTrim(trimStyle, u, v) ? newTrim : newCloth;
                        // RGBA8 has four bytes per pixel; only the three colour bytes change and
                        // alpha is kept.
                        int i = (y * w + x) * 4;
                        for (int c = 0; c < 3; c++)
                            data[i + c] = (byte)Math.Max(0, Math.Min(255, data[i + c] - from[c] + to[c]));
                    }
                }
                img = Image.CreateFromData(w, img.GetHeight(), false, Image.Format.Rgba8, data);
            }

            Image? emblem = EmblemImage(key);
            if (emblem != null)
            {
                // The emblem's aspect ratio uses a height of at least 1 to avoid dividing by zero.
                // With no squad, scale and shift are passed as 0.
                var (ex, ey, ew, eh) = EmblemRules.Placement(panel.Value.Item1, panel.Value.Item2, w, clothH,
                    (double)emblem.GetWidth() / Math.Max(1, emblem.GetHeight()), sq?.EmblemScale ?? 0, sq?.EmblemShift ?? 0);
                // Placement can return an empty size, and then no emblem is drawn.
                if (ew > 0 && eh > 0)
                {
                    // The duplicate is resized, so the cached emblem image keeps its own size.
                    var scaled = (Image)emblem.Duplicate();
                    scaled.Resize(ew, eh, Image.Interpolation.Lanczos);
                    if (sq?.EmblemTint != null)
                    {
                        var tint = EmblemRules.Rgb(sq.EmblemTint, null);
                        byte[] px = scaled.GetData();
                        for (int i = 0; i < px.Length; i += 4)
                        {
                            var tinted = EmblemRules.Tinted(px[i] / 255.0, px[i + 1] / 255.0, px[i + 2] / 255.0, tint);
                            // Tinted channels are truncated, not rounded, back to bytes; alpha is
                            // left as loaded.
                            px[i] = (byte)(tinted.Item1 * 255);
                            px[i + 1] = (byte)(tinted.Item2 * 255);
                            px[i + 2] = (byte)(tinted.Item3 * 255);
                        }
                        scaled = Image.CreateFromData(ew, eh, false, Image.Format.Rgba8, px);
                    }
                    // BlendRect blends the emblem with its alpha onto the cloth at the placed
                    // offset.
                    img.BlendRect(scaled, new Rect2I(0, 0, ew, eh), new Vector2I(ex, ey));
                }
            }
            return img;
        }

        /// <summary>A preview of the squad's standard for the squad panel: the cloth part only,
        /// scaled to 240 pixels wide.</summary>
        internal Texture2D? FlagPreview(string squadId)
        {
            if (!_squads.TryGet(squadId, out var sq) || sq == null) return null;
            // The emblem key is passed only when its image actually loads; otherwise the plain
            // flag is drawn.
            Image? img = FlagAtlas("RankAndFile_SquadStandard", EmblemImage(sq.Emblem) != null ? sq.Emblem : null, sq);
            if (img == null) return null;
            int w = img.GetWidth();
            int topH = (int)(img.GetHeight() * 0.74f);
            Image top = img.GetRegion(new Rect2I(0, 0, w, topH));
            // Reaching this line means FlagAtlas found this panel, so Value is present. The height
            // keeps the panel's ratio: a 3:2 panel gives 240 by 160.
            var view = EmblemRules.PanelOf("RankAndFile_SquadStandard").Value;
            top.Resize(240, (int)System.Math.Round(240 * view.Item2 / view.Item1), Image.Interpolation.Lanczos);
            return ImageTexture.CreateFromImage(top);
        }

        /// <summary>The squad's flag cloth and trim colours, or the defaults when unset.</summary>
        internal (string Cloth, string Trim) FlagColours(string squadId)
            => _squads.TryGet(squadId, out var sq) && sq != null
               ? (sq.FlagCloth ?? EmblemRules.DefaultCloth, sq.FlagTrim ?? EmblemRules.DefaultTrim)
               : (EmblemRules.DefaultCloth, EmblemRules.DefaultTrim);

        /// <summary>
        /// Unknown squad ids are ignored. The squad store applies the change and this method only
        /// logs it; a scale of 0 is shown as 100%.
        /// </summary>
        internal void SetEmblemStyle(string squadId, string? trimStyle, int? scale, int? shift, string? tint)
        {
            if (!_squads.TryGet(squadId, out var sq) || sq == null) return;
            _squads.SetEmblemStyle(squadId, trimStyle, scale, shift, tint);
            Info("[emblems] " + sq.Name + " flag: trim " + (sq.TrimStyle ?? EmblemRules.DefaultTrimStyle)
                 + ", emblem " + (sq.EmblemScale == 0 ? 100 : sq.EmblemScale) + "% shift " + sq.EmblemShift
                 + "% tint " + (sq.EmblemTint ?? "own colours") + ".");
        }

        internal (string TrimStyle, int Scale, int Shift, string? Tint) EmblemStyle(string squadId)
        {
            if (!_squads.TryGet(squadId, out var sq) || sq == null)
                return (EmblemRules.DefaultTrimStyle, 100, 0, null);
            // A stored scale of 0 means unset and is reported as 100.
            return (sq.TrimStyle ?? EmblemRules.DefaultTrimStyle, sq.EmblemScale == 0 ? 100 : sq.EmblemScale, sq.EmblemShift, sq.EmblemTint);
        }

        internal void SetFlagColours(string squadId, string? cloth, string? trim)
        {
            if (!_squads.TryGet(squadId, out var sq) || sq == null) return;
            // Unknown squad ids are ignored; null colours are logged as "default".
            _squads.SetFlagColours(squadId, cloth, trim);
            Info("[emblems] " + sq.Name + " flag: cloth " + (sq.FlagCloth ?? "default") + ", trim " + (sq.FlagTrim ?? "default") + ".");
        }
    }
}
