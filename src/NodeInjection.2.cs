using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ascent.AI;
using Ascent.Entities;
using Dec;

namespace RankAndFile;

/// <summary>
/// Injects the tactical decision nodes into every combat behaviour tree.
/// BehaviorTreeDec carries a public List&lt;DecisionNode&gt; Nodes. Safe to re-run:
/// already-injected trees are skipped.
/// </summary>
internal static class NodeInjection
{
    // Trees already instrumented, keyed by name and kind.
    private static readonly HashSet<string> _injected = new(StringComparer.Ordinal);
    /// <summary>
    /// The -1 starting values make sure the first pass always scans and logs.
    /// </summary>
    private static int _lastTreeCount = -1;
    private static int _loggedTreeCount = -1;
    private static bool _waitedOnce;

    public static string InjectedReport()
    {
        return _injected.Count == 0
            ? "no behaviour tree has been instrumented yet."
            : $"instrumented {_injected.Count} tree(s): " + string.Join(", ", _injected);
    }

    public static void InstallOnce()
    {
        try
        {
            // Null means the dec database cannot be read yet. The caller just calls again later.
            var trees = EnumerateBehaviorTrees()?.ToList();
            if (trees == null)
            {
                if (!_waitedOnce)
                {
                    _waitedOnce = true;
                    Log.Info("[tac] decs not loaded yet — deferring tactical node injection, will retry.");
                }
                return;
            }
            var count = trees.Count;
            // A pass is skipped only when the tree count is unchanged and something was already
            // injected. Until a first injection succeeds, every call rescans.
            if (count == _lastTreeCount && _injected.Count > 0)
            {
                return; // nothing new since last pass
            }
            _lastTreeCount = count;
            int installed = 0;
            foreach (var tree in trees)
            {
                // Re-runs stay idempotent because any of our node types in the top-level list
                // marks the tree as done.
                if (tree?.Nodes == null || AlreadyInjected(tree.Nodes))
                {
                    continue;
                }
                // Drafted agent trees are told apart by the DecisionNode_Drafted branch and an
                // AgentDec pointing at the tree.
                var agentTree = IsAgentTree(tree);
                string what;
                if (agentTree)
                {
                    // Inserting at the drafted branch's index pushes that branch and everything
                    // after it down by five.
                    var at = IndexOfDraftedBranch(tree.Nodes);
                    if (at < 0)
                    {
                        // No guessing: a drafted agent without the branch marker is an unexpected
                        // shape — log it, skip it.
                        Log.Warn($"[tac] '{tree.DecName ?? "?"}' has no drafted branch — squad nodes NOT injected rather than guessing a position.");
                        continue;
                    }
                    // The squad nodes go in ahead of the drafted branch so they evaluate first.
                    tree.Nodes.InsertRange(at, new DecisionNode[]
                    {
                        new DecisionNode_Suppressed(),
                        new DecisionNode_Ambush(),
                        new DecisionNode_SeekCover(),
                        new DecisionNode_HoldFormation(),
                        new DecisionNode_DrillHold(),
                    });
                    what = "squad nodes";
                }
                else if (IsCombatTree(tree.Nodes))
                {
                    // Positional insert at the head of the stock combat tree.
                    tree.Nodes.Insert(0, new DecisionNode_ScreenCaptain());
                    what = "screen";
                }
                else
                {
                    continue; // neither shape: leave it alone
                }
                installed++;
                // The kind is part of the key, so a name is listed once per kind injected.
                var name = (tree.DecName ?? "(unnamed)") + $" [{what}]";
                _injected.Add(name);
                Log.Info($"[tac] instrumented behaviour tree '{name}' ({_injected.Count} total).");
            }
            if (installed > 0)
            {
                Log.Info($"[tac] tactical nodes injected into {installed} combat tree(s) this pass — {InjectedReport()}");
            }
        }
        catch (Exception e)
        {
            // Insertions made before the exception stay in place.
            Log.Warn($"[tac] node injection failed (command layer still active): {e.GetType().Name} — {e.Message}");
        }
    }

    /// <summary>A drafted person's role tree: the drafted branch marker is present AND an
    /// AgentDec's BehaviorTree points at this tree.</summary>
    private static bool IsAgentTree(BehaviorTreeDec tree)
    {
        try
        {
            if (tree?.Nodes == null || IndexOfDraftedBranch(tree.Nodes) < 0)
            {
                return false;
            }
            // An agent tree is matched by reference, not by name.
            var agents = Database<AgentDec>.List;
            if (agents == null)
            {
                return false;
            }
            foreach (var a in agents)
            {
                if (a != null && ReferenceEquals(a.BehaviorTree, tree))
                {
                    return true;
                }
            }
            return false;
        }
        catch (Exception e)
        {
            Log.Warn($"[tac] agent-tree check failed: {e.Message}");
            return false;
        }
    }

    private static int IndexOfDraftedBranch(List<DecisionNode> nodes)
    {
        if (nodes == null)
        {
            return -1;
        }
        for (int i = 0; i < nodes.Count; i++)
        {
            if (nodes[i] is DecisionNode_Drafted)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Stock combat tree: contains a DecisionNode_FightNearbyEnemies anywhere in its tree
    /// (directly or under a composite).
    /// </summary>
    private static bool IsCombatTree(List<DecisionNode> nodes)
    {
        // The search recurses into any composite that exposes a Nodes list.
        foreach (var node in nodes)
        {
            if (node is DecisionNode_FightNearbyEnemies)
            {
                return true;
            }
            var sub = SubNodes(node);
            if (sub != null && IsCombatTree(sub))
            {
                return true;
            }
        }
        return false;
    }

    private static bool AlreadyInjected(List<DecisionNode> nodes)
    {
        foreach (var node in nodes)
        {
            // Only the top-level list is checked, and all our nodes are inserted there.
            if (node is DecisionNode_Suppressed or DecisionNode_SeekCover or DecisionNode_HoldFormation or DecisionNode_Ambush or DecisionNode_ScreenCaptain or DecisionNode_DrillHold)
            {
                return true;
            }
        }
        return false;
    }

    private static List<DecisionNode>? SubNodes(DecisionNode node)
    {
        try
        {
            // Any instance field named Nodes, public or private, is read. A field that is not a
            // List<DecisionNode> gives null, so the node counts as a leaf.
            var field = node.GetType().GetField("Nodes", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return field?.GetValue(node) as List<DecisionNode>;
        }
        catch
        {
            return null;
        }
    }

    private static IEnumerable<BehaviorTreeDec>? EnumerateBehaviorTrees()
    {
        try
        {
            BehaviorTreeDec[]? all = Database<BehaviorTreeDec>.List;
            // The tree list is logged only when its length changes.
            if (all is { Length: var len } && len != _loggedTreeCount)
            {
                _loggedTreeCount = len;
                Log.Info($"[tac] BehaviorTreeDec enumeration returned {len} tree(s): " + string.Join(", ", all.Where(t => t != null).Select(t => t.DecName)));
            }
            return all;
        }
        catch (Exception e)
        {
            // Only failures before the first deferral are logged. Later ones return null silently.
            if (!_waitedOnce)
            {
                Log.Info($"[tac] enumeration not available yet ({e.GetType().Name}).");
            }
            return null;
        }
    }
}
