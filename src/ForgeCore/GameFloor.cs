using System.Collections.Generic;
using GTFO.API.Extensions;
using UnityEngine;

namespace ForgeCore;

/// <summary>One pass over what is already standing in the level, whoever put it there.</summary>
public static class GameFloor
{
    /// <summary>Every component in the hierarchy under <paramref name="root"/>, the root
    /// included, depth first, with a null yielded before each node is visited.</summary>
    public static IEnumerable<Component> Components(Transform root)
    {
        // An explicit stack replaces recursion. Each entry holds the next child index, and -1
        // means the node's components have not been yielded yet.
        var pending = new Stack<(Transform node, int next)>();
        pending.Push((root, -1));
        while (pending.Count > 0) {
            // A null comes before every pop, including pops of destroyed nodes. Callers must skip
            // nulls.
            yield return null;
            var (node, next) = pending.Pop();
            // Unity's null check also catches destroyed transforms, which are skipped with their
            // subtrees.
            if (node == null) continue;
            if (next == -1) {
                foreach (var component in node.gameObject.GetComponents<Component>()) yield return component;
                next = 0;
            }
            // The parent goes back on the stack before the child, so the child pops first.
            // Children are visited in index order, depth first.
            if (next < node.childCount) {
                pending.Push((node, next + 1));
                pending.Push((node.GetChild(next), -1));
            }
        }
    }
}
