/*
 * Wraps PUI_GameEventLog.AddLogItem so GameHooks.GameLogAdded receives the log text and type
 * before the call, after it, and when it throws, without changing the call itself.
 */
using System;
using HarmonyLib;

namespace ForgeCore
{
	[HarmonyPatch(typeof(PUI_GameEventLog), nameof(PUI_GameEventLog.AddLogItem))]
	internal static class GameLogAddedHook
	{
		[HarmonyPrefix]
		[HarmonyPriority(Priority.First)]
		private static void Before(string log, eGameEventChatLogType type) => GameHooks.GameLogAdded.RunBefore((log, type));

		[HarmonyPostfix]
		[HarmonyPriority(Priority.Last)]
		private static void After(string log, eGameEventChatLogType type, bool __runOriginal) => GameHooks.GameLogAdded.RunAfter((log, type), __runOriginal);

		[HarmonyFinalizer]
		[HarmonyPriority(Priority.Last)]
		private static Exception Faulted(Exception __exception, string log, eGameEventChatLogType type)
		{
			if (__exception != null) GameHooks.GameLogAdded.RunFaulted((log, type), __exception);
			// Handing back the same exception makes Harmony rethrow it to the caller; returning
			// null here would swallow it.
			return __exception;
		}
	}
}
