using System;
using Ascent.AI;
using Ascent.Entities;

namespace RankAndFile;

/// <summary>
/// Berserk mental state: every tick the pawn fights the nearest living,
/// non-downed human on his map — friend or foe. When no such target remains,
/// the mental state ends.
/// </summary>
public sealed class MentalStateWorker_Berserk : MentalStateWorker
{
    public override bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;
        if (agent == null)
            return false;
        try
        {
            var map = agent.Map;
            if (map == null)
                return false;
            // Downed pawns are not targets.
            Agent closest = null;
            // Squared distances are enough for choosing the nearest, so no square root is taken.
            float best = float.MaxValue;
            foreach (var human in map.GetSpawnedEntities<Human>())
            {
                // Faction is never checked, so allies are targets too.
                if (human == null || human == agent || human.IsDeadOrDowned)
                    continue;
                float d = (human.PositionWorld - agent.PositionWorld).LengthSquared();
                if (d < best)
                {
                    best = d;
                    closest = human;
                }
            }
            if (closest == null)
            {
                // A failure while ending the state is swallowed so it cannot abort the tick.
                try { agent.Mental?.EndMentalState(); } catch { }
                return false;
            }
            task = new TaskFight(agent, closest);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("[berserk] target selection failed (non-fatal): " + ex.Message);
            task = null;
            return false;
        }
    }
}
