using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ascent.AI;
using Dec;
using Ascent.Engine;

namespace RankAndFile;

/// <summary>
/// Injects RAF's tactical decision nodes into the loaded BehaviorTree defs in memory, at
/// runtime: the squad nodes before the drafted branch of agent trees, and the captain screen
/// at the front of other combat trees. When the Combat Core is present it runs the tactical
/// nodes, and anything this mod inserted earlier is taken back out.
/// </summary>
internal static class NodeInjection
{
    /// <summary>
    /// Labels of trees instrumented this session. A non-empty set lets an unchanged tree count skip
    /// a whole pass.
    /// </summary>
    private static readonly HashSet<string> _injected = new(StringComparer.Ordinal);
    private static int _lastTreeCount = -1;
    private static bool _onCoreLogged;

    public static string InjectedReport()
    {
        if (_injected.Count == 0) return "no behaviour tree has been instrumented yet.";
        return "instrumented " + _injected.Count + " tree(s): " + string.Join(", ", _injected);
    }

    public static void InstallOnce()
    {
        try
        {
            // Null means the Dec database cannot be enumerated yet. The caller returns and a later
            // call retries.
            var trees = EnumerateBehaviorTrees()?.ToList();
            if (trees == null)
            {
                // Not loaded yet — the defs register after the mods load.
                if (!_waitedOnce) { _waitedOnce = true; Log.Info("[tac] decs not loaded yet — deferring tactical node injection, will retry."); }
                return;
            }

            // With the Combat Core present it runs the tactical nodes: take back anything this
            // mod put in earlier.
            if (CoreLink.TryRegisterNodes())
            {
                // The take-back runs once per session. Removal scans only top-level nodes, which
                // is the only level this mod inserts at.
                if (!_onCoreLogged)
                {
                    _onCoreLogged = true;
                    int removed = 0;
                    foreach (var t in trees)
                        if (t?.Nodes != null)
                            removed += t.Nodes.RemoveAll(n => n is DecisionNode_Suppressed
                                                           || n is DecisionNode_Ambush
                                                           || n is DecisionNode_SeekCover
                                                           || n is DecisionNode_HoldFormation
                                                           || n is DecisionNode_DrillHold
                                                           || n is DecisionNode_ScreenCaptain);
                    // Cleared so the report and the tree-count shortcut no longer reflect removed
                    // nodes.
                    _injected.Clear();
                    Log.Info("[tac] node injection off: the Combat Core runs the tactical nodes"
                             + (removed > 0 ? $" ({removed} node(s) inserted earlier taken back out)" : "") + ".");
                }
                return;
            }

            int total = trees.Count;
            // The shortcut applies only once something was injected. If nothing ever qualifies,
            // every call rescans all trees.
            if (total == _lastTreeCount && _injected.Count > 0) return; // no new trees since last pass
            _lastTreeCount = total;
            int found = 0;
            foreach (var tree in trees)
            {
                if (tree == null || tree.Nodes == null) continue;
                // Only top-level nodes are checked, matching where both insertions go. A tree that
                // already has any of our nodes is left as it is.
                if (AlreadyInjected(tree.Nodes)) continue; // idempotency is the mod's, not the engine's
                // The agent test comes first. An agent tree gets only the squad nodes, never the
                // screen, even if it also fights.
                bool agent = IsAgentTree(tree);
                bool combat = IsCombatTree(tree.Nodes);
                if (agent)
                {
                    int at = IndexOfDraftedBranch(tree.Nodes);
                    if (at < 0)
                    {
                        Log.Warn("[tac] '" + (tree.DecName ?? "?") + "' has no drafted branch — squad nodes NOT injected rather than guessing a position.");
                        continue;
                    }
                    // Inserted at the drafted branch's index, so the five nodes come before it in
                    // this order and the drafted node moves down five places.
                    tree.Nodes.InsertRange(at, new DecisionNode[]
                    {
                        new DecisionNode_Suppressed(),
                        new DecisionNode_Ambush(),
                        new DecisionNode_SeekCover(),
                        new DecisionNode_HoldFormation(),
                        new DecisionNode_DrillHold(),
                    });
                }
                else
                {
                    if (!combat) continue;
                    // The screen goes at index 0 of non-agent trees only, and only when a fight
                    // node exists somewhere inside.
                    tree.Nodes.Insert(0, new DecisionNode_ScreenCaptain());
                }
                found++;
                string label = (tree.DecName ?? "(unnamed)") + (agent ? " [squad nodes]" : " [screen]");
                _injected.Add(label);
                Log.Info($"[tac] instrumented behaviour tree '{label}' ({_injected.Count} total).");
            }

            if (found > 0) Log.Info($"[tac] tactical nodes injected into {found} combat tree(s) this pass — {InjectedReport()}");
        }
        catch (Exception e)
        {
            // A failure is logged and not thrown. The next call retries, and trees already
            // injected are skipped.
            Log.Warn($"[tac] node injection failed (command layer still active): {e.GetType().Name} — {e.Message}");
        }
    }

    /// <summary>Agent trees are those that have a drafted branch and are the behaviour tree
    /// of at least one registered agent.</summary>
    private static bool IsAgentTree(BehaviorTreeDec tree)
    {
        try
        {
            if (tree == null || tree.Nodes == null) return false;
            if (IndexOfDraftedBranch(tree.Nodes) < 0) return false;
            // An agent counts only if it holds this very tree instance. An equal but separate def
            // does not match.
            var agents = Dec.Database<Ascent.Entities.AgentDec>.List;
            if (agents == null) return false;
            foreach (var a in agents)
                if (a != null && ReferenceEquals(a.BehaviorTree, tree)) return true;
            return false;
        }
        catch (Exception e) { Log.Warn($"[tac] agent-tree check failed: {e.Message}"); return false; }
    }

    /// <summary>Index of the first DecisionNode_Drafted at the top level, or -1.</summary>
    private static int IndexOfDraftedBranch(List<DecisionNode> nodes)
    {
        if (nodes == null) return -1;
        for (int i = 0; i < nodes.Count; i++)
            if (nodes[i] is DecisionNode_Drafted)
                return i;
        return -1;
    }

    private static bool IsCombatTree(List<DecisionNode> nodes)
    {
        foreach (var n in nodes)
        {
            if (n is DecisionNode_FightNearbyEnemies) return true;
            // Recursion through child lists finds a fight node at any depth, not just the top
            // level.
            var sub = SubNodes(n);
            if (sub != null && IsCombatTree(sub)) return true;
        }
        return false;
    }

    private static bool AlreadyInjected(List<DecisionNode> nodes)
    {
        foreach (var n in nodes)
        {
            if (n is DecisionNode_Suppressed or DecisionNode_SeekCover or DecisionNode_HoldFormation or DecisionNode_Ambush or DecisionNode_ScreenCaptain or DecisionNode_DrillHold)
                return true;
        }
        return false;
    }

    private static List<DecisionNode> SubNodes(DecisionNode n)
    {
        // Composite nodes store their children in a field named "Nodes"; null if absent.
        try
        {
            // Non-public fields are read too. A field that is missing or not a List<DecisionNode>
            // gives null, ending the descent.
            var field = n.GetType().GetField("Nodes", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return field?.GetValue(n) as List<DecisionNode>;
        }
        catch { return null; }
    }

    private static int _loggedTreeCount = -1;
    private static bool _waitedOnce;

    private static IEnumerable<BehaviorTreeDec> EnumerateBehaviorTrees()
    {
        try
        {
            var trees = Dec.Database<BehaviorTreeDec>.List;
            // Report on count change only.
            if (trees != null && trees.Length != _loggedTreeCount)
            {
                _loggedTreeCount = trees.Length;
                Log.Info($"[tac] BehaviorTreeDec enumeration returned {trees.Length} tree(s): "
                         + string.Join(", ", trees.Where(t => t != null).Select(t => t.DecName)));
            }
            return trees;
        }
        catch (Exception e)
        {
            // This line is logged only until the first deferral has been reported.
            if (!_waitedOnce)
            {
                Log.Info($"[tac] enumeration not available yet ({e.GetType().Name}).");
            }
            return null;
        }
    }
}
