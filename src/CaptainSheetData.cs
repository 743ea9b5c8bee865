using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RankAndFile
{
    /// <summary>One perk, opened on the officer's sheet.</summary>
    public sealed class PerkDetailView
    {
        public string Id;
        public string Name;
        public string TreeName;
        public string TreeBlurb;
        public string Summary;
        public string TierLabel;
        public string Requires;
        /// <summary>What it does to the officer: (label, value).</summary>
        public (string Label, string Value)[] Effects;
        /// <summary>What it gives the squad in the aura: (label, value). Empty when it gives nothing.</summary>
        public (string Label, string Value)[] AuraEffects = new (string, string)[0];
        public bool Taken;
        public bool Staged;
        public bool Selectable;
        public string Reason;
        public string AuraRank;
        /// <summary>Share in whole percent — what the rows on the sheet multiply by.</summary>
        public int AuraSharePct;

        // The price of taking it back off. Shown after someone clicks Respec… and asks.
        public bool CanRespec;
        public bool RespecAsking;
        public string RespecReason;
        /// <summary>What it costs. One line per thing it takes with it — ours and others'.</summary>
        public string[] RespecRemoves = new string[0];
        public double RespecDebt;
    }

    /// <summary>What the player is allowed to ask for right now — folded into CaptainSheetData so it stays
    /// out of <see cref="CaptainSheet"/>'s plumbing. When no context is passed, Build uses NaN for Now,
    /// and then no cooldown is shown (the engine still enforces it).</summary>
    public sealed class RespecContext
    {
        public double Now;
        public bool InFight;
        /// <summary>The perk the player has clicked Respec on and is looking at the price of.</summary>
        public string AskingId;
    }

    /// <summary>
    /// Everything the panel draws, materialised from the live registry each time the pawn changes or
    /// something changes. Building it is pure arithmetic and string work — no Godot types — so it's
    /// testable headless; <see cref="CaptainSheet"/> only assigns Text/texture and pushes input back.
    /// Layout derived, not saved.
    /// </summary>
    public sealed class CaptainSheetData
    {
        // ---------------- officer block ----------------
        /// <summary>The pawn's durable ID.</summary>
        public string AgentId;
        public string DisplayName;
        public bool IsOfficer;
        public Rank Rank;
        public Role Role;
        public int Level;
        public double CaptaincyXp;
        public double XpFraction;       // 0..1 into this level's span
        public string XpCaption;
        public int PerkPoints;
        public bool IsDrillMaster;

        public double CommandCurrent;   // for the numbers + the fraction
        public double CommandMax;
        public double CommandFraction;  // 0..1
        public string CommandCaption;   // e.g. "3 / 4.5"

        // ---------------- colony command ----------------
        public double AuraRadius;       // m; 0 for no rank
        public int CaptainsUsed;
        public int CaptainsMax;
        public int LieutenantsUsed;
        public int LieutenantsMax;
        public int NcoUsed;
        public int NcoMax;              // int.MaxValue = ∞
        public bool ResearchDone;

        public readonly List<PerkView> Perks = new List<PerkView>();
        public readonly List<TacticView> Tactics = new List<TacticView>();
        public readonly List<TacticView> Deck = new List<TacticView>();   // the slotted ones, in key order, for the strip
        public readonly List<PromoteOption> Promotions = new List<PromoteOption>();

        /// <summary>The perk opened beside the tree, or null. Its aura rows spell out what the officer's
        /// share buys, each effect being the value the sheet shows.</summary>
        public PerkDetailView Detail;

        /// <summary>Captaincy XP the officer still owes on paid-off respecs — spent before any of it levels
        /// them.</summary>
        public double RespecDebt;
        /// <summary>How long the officer is still retraining after a respec, or null.</summary>
        public string RetrainingFor;
        /// <summary>The same for the 10-day respec cooldown — so the Respec button says "ready in N days"
        /// rather than just going quiet. Null when free.</summary>
        public string RespecCooldownFor;

        // Perk economy
        public int StagedCount;          // clicked but not yet accepted
        public int PerkPointsLeft;       // what's still to spend, staged ones included

        /// <summary>"+15%", "−10%" — one decimal, trailing ".0" dropped, sign always shown so the direction
        /// never needs reading out. The share arithmetic leaves floating-point dust, so round first.</summary>
        internal static string SignedPct(double mult)
        {
            // Rounds to one decimal before picking the format, so a value such as 1.1499999 shows
            // "+15%" rather than "+14.9%". Zero comes out as "+0%".
            double pct = Math.Round((mult - 1.0) * 100.0, 1);
            // The minus sign is U+2212, not an ASCII hyphen; anything that parses these strings
            // back has to accept it.
            return (pct < 0 ? "−" : "+")
                + Math.Abs(pct).ToString(Math.Abs(pct) % 1 == 0 ? "0" : "0.0",
                    System.Globalization.CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Materialise the panel from the live registry. Every number here is arithmetic on the live
        /// officer — nothing is stored. Pass null for an officer we can't see.
        /// </summary>
        /// <param name="researchDone">Officer Commission research state.</param>
        public static CaptainSheetData Build(CaptainRegistry reg, string agentId, string displayName,
            int colonists, bool researchDone, CooldownSet cds = null,
            PerkPlan plan = null, string detailPerkId = null, RespecContext respec = null)
        {
            // An empty or null display name falls back to "Colonist", so the banner never shows a
            // blank title.
            var d = new CaptainSheetData { AgentId = agentId, DisplayName = string.IsNullOrEmpty(displayName) ? "Colonist" : displayName,
                ResearchDone = researchDone };

            // When this is false, rec is never read: everything up to the colony caps is skipped,
            // and the sheet keeps default zeros, empty lists and null Detail.
            d.IsOfficer = reg.TryGet(agentId, out CaptainRecord rec);
            if (d.IsOfficer)
            {
                d.Rank = rec.Rank;
                d.Role = rec.Role;
                d.Level = rec.Level;
                d.CaptaincyXp = rec.CaptaincyXp;
                d.IsDrillMaster = rec.Role == Role.DrillMaster;
                d.PerkPoints = PerkEconomy.PointsAvailable(rec);

                d.XpFraction = Leveling.FractionIntoLevel(rec.CaptaincyXp, out _, out _, out _);
                d.XpCaption = $"Lvl {d.Level}";
                // A null context is one with Now = NaN — nothing comes out of the wall-clock branch then,
                // so every caller that knows the clock passes theirs.
                respec ??= new RespecContext { Now = double.NaN };
                d.RespecDebt = rec.RespecXpDebt;
                if (rec.RespecXpDebt > 0)
                    d.XpCaption += $" · owes {Math.Ceiling(rec.RespecXpDebt).ToString("0", System.Globalization.CultureInfo.InvariantCulture)} XP";
                if (PerkRespec.IsRetraining(rec, respec.Now))
                    d.RetrainingFor = PerkRespec.DaysText((rec.RespecAt + PerkRespec.RetrainingDays * PerkRespec.SecondsPerDay - respec.Now) / PerkRespec.SecondsPerDay);
                if (PerkRespec.OnCooldown(rec, respec.Now))
                    d.RespecCooldownFor = PerkRespec.DaysText((rec.RespecAt + PerkRespec.CooldownDays * PerkRespec.SecondsPerDay - respec.Now) / PerkRespec.SecondsPerDay);

                // A missing plan behaves as an empty one, so StagedCount is 0 and PointsLeft
                // counts only what the record has.
                plan ??= new PerkPlan();   // nothing staged: same as opening the sheet
                d.StagedCount = plan.Staged.Count;
                // PointsLeft already subtracts staged perks, which is why the header shows this
                // figure rather than PerkPoints.
                d.PerkPointsLeft = plan.PointsLeft(rec);

                // The whole tree, every perk, in catalogue order. "Can this officer take it" is the
                // engine's call — a row the player can't have is greyed, never missing.
                foreach (string treeId in PerkCatalog.TreeOrder)
                {
                    foreach (PerkNode n in PerkCatalog.Tree(treeId))
                    {
                        var pv = new PerkView { Id = n.Id, Name = n.Name, TreeId = n.TreeId, TreeName = n.TreeName };
                        // The order matters: taken beats staged, and staged beats the CanStage
                        // check. Takeable and Reason are only set for perks that are neither, so a
                        // taken perk never carries a refusal reason.
                        if (PerkEconomy.HasPerk(rec, n.Id)) pv.Taken = true;
                        else if (plan.IsStaged(n.Id)) pv.Staged = true;
                        else
                        {
                            PerkResult why = plan.CanStage(rec, n);
                            pv.Takeable = why.Succeeded;
                            pv.Reason = why.Reason;
                        }
                        d.Perks.Add(pv);
                    }
                }

                // The perk the player has clicked on, if there is one in the catalogue to show.
                PerkNode pick = PerkCatalog.Get(detailPerkId);
                if (pick != null)
                {
                    PerkResult why = plan.CanStage(rec, pick);
                    // A missing or unknown prerequisite just drops that part of the Requires line.
                    PerkNode prereq = PerkCatalog.Get(pick.PrereqId);
                    d.Detail = new PerkDetailView
                    {
                        Id = pick.Id, Name = pick.Name,
                        TreeName = pick.TreeName, TreeBlurb = PerkCatalog.TreeBlurb(pick.TreeId),
                        Summary = pick.Description,
                        // Both halves verbatim from the table — the label is the real trait.
                        Effects = pick.Effects,
                        TierLabel = pick.Tier == 1 ? "Opener" : "Capstone",
                        Requires = "Captaincy level " + pick.RequiredLevel + (prereq != null ? " · " + prereq.Name : "") + " · 1 perk point",
                        Taken = PerkEconomy.HasPerk(rec, pick.Id),
                        Staged = plan.IsStaged(pick.Id),
                        Selectable = why.Succeeded,
                        Reason = why.Reason,
                        AuraRank = RankInfo.Name(rec.Rank),
                        // Percentage, same rounding as the sheet's share meter, so the two always agree.
                        // The value next to each label is what the row below actually shows.
                        AuraSharePct = (int)Math.Round(PerkAura.Share(rec.Rank) * 100.0),
                        AuraEffects = pick.AuraStats.Select((st, i) =>
                        {
                            double shared = PerkAura.Scaled(st.Factor, PerkAura.Share(rec.Rank));
                            // Aura rows borrow the officer-side label at the same index, so the
                            // squad row names the same trait. They fall back to the aura stat's
                            // own label once Effects runs out.
                            return ((i < pick.Effects.Length ? pick.Effects[i].Label : st.Stat), SignedPct(shared));
                        }).ToArray(),
                    };
                    if (d.Detail.Taken)
                    {
                        // Printed before anything is taken off — the only time the player can still say no.
                        RespecQuote q = PerkRespec.Quote(rec, pick.Id, respec.Now, respec.InFight);
                        d.Detail.CanRespec = q.Succeeded;
                        d.Detail.RespecReason = q.Reason;
                        // Asking mode needs both a successful quote and the clicked id to match
                        // this perk. A stale AskingId for another perk shows the normal Taken
                        // view.
                        d.Detail.RespecAsking = q.Succeeded && respec.AskingId == pick.Id;
                        // Removed ids missing from the catalogue are shown as their raw id, not
                        // dropped, so the count stays right for "Points back".
                        d.Detail.RespecRemoves = q.Removed.Select(id => PerkCatalog.Get(id)?.Name ?? id).ToArray();
                        d.Detail.RespecDebt = q.XpDebt;
                    }
                }
                d.CommandCurrent = rec.CommandCurrent;
                d.CommandMax = CommandPolicy.MaxFor(rec);
                // No aura while retraining after a respec.
                d.AuraRadius = d.RetrainingFor != null ? 0.0 : AuraSpecs.For(rec).Radius;
                // Clamped to 0..1 and guarded against a zero or negative max, so the meter never
                // divides by zero or overflows its bar.
                d.CommandFraction = d.CommandMax > 0 ? d.CommandCurrent / d.CommandMax : 0;
                if (d.CommandFraction < 0) d.CommandFraction = 0;
                if (d.CommandFraction > 1) d.CommandFraction = 1;
                // The current value is floored and the max is printed as-is, for example 3.7 of
                // 4.5 gives "3 / 4.5".
                d.CommandCaption = $"{Math.Floor(d.CommandCurrent).ToString(CultureInfo.InvariantCulture)}"
                                 + $" / {d.CommandMax.ToString(CultureInfo.InvariantCulture)}";

                // Tactics — available if the captain knows the node AND the pool has the headroom.
                string[] slots = TacticLoadout.Slots(rec);
                foreach (TacticDef td in TacticCatalog.All)
                {
                    TacticResult chk = TacticEngine.CheckCast(rec, td, cds);
                    // -1 when the tactic isn't slotted, which leaves Key null.
                    int slot = Array.IndexOf(slots, td.Id);
                    d.Tactics.Add(new TacticView
                    {
                        Id = td.Id, Name = td.Name, Enabled = chk.Succeeded, Reason = chk.Reason,
                        CommandCost = td.CommandCost,
                        Slot = slot,
                        Key = slot >= 0 ? TacticLoadout.SlotKeys[slot] : null,
                    });
                }
                // The deck follows slot order, not catalogue order. Slot ids with no matching
                // tactic are skipped, and a duplicated id is added twice.
                foreach (string id in slots)
                    foreach (TacticView tv in d.Tactics)
                        if (tv.Id == id) { d.Deck.Add(tv); break; }
            }

            // Colony command caps — the promote button keys off the same reads (CheckPromote).
            d.CaptainsUsed = reg.CountCaptainTier();
            d.CaptainsMax = reg.Rules.MaxCaptains(colonists, researchDone);
            d.LieutenantsUsed = reg.CountLieutenants();
            d.LieutenantsMax = reg.Rules.MaxLieutenants(colonists, researchDone);
            d.NcoUsed = reg.CountLowerTier();
            d.NcoMax = reg.Rules.MaxLowerTier(colonists);

            // Promote buttons — every rank above theirs (or every rank, for the unranked), with the
            // refusal reason attached so greyed reads as a verdict.
            foreach (Rank r in Ladder)
            {
                // Only the officer's current rank is skipped; lower ranks stay listed too, so
                // "Change rank" can also demote.
                if (d.IsOfficer && rec.Rank == r) continue;   // already wearing it
                PromoteResult why = reg.CheckPromote(agentId, r, colonists, researchDone);
                d.Promotions.Add(new PromoteOption { Rank = r, Enabled = why.Succeeded, Reason = why.Reason });
            }

            return d;
        }

        static readonly Rank[] Ladder = RankInfo.Ladder;
    }
}
