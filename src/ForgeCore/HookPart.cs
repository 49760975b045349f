using HarmonyLib;

namespace ForgeCore;

/// <summary>One patch contributed by a consumer, split by phase so a consumer can supply a
/// <c>finalizer</c> (Harmony&#x2019;s exception-safety pair) or a <c>postfix</c>, not only a
/// <c>prefix</c>.</summary>
public sealed record HookPart(HarmonyMethod? Prefix = null, HarmonyMethod? Postfix = null,
    HarmonyMethod? Finalizer = null);
