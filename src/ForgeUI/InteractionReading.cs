using System;

namespace ForgeUI;

/// <summary>
/// What a terminal interaction reads from the game's values.
///
/// Kept with no reference to the game so it can be tested.
/// </summary>
internal static class InteractionReading {
  /// <summary>The style for the game's interaction type, by its value.</summary>
  internal static InteractionStyle Style(int game) {
    switch (game) {
      case 0:  return InteractionStyle.Usable;
      case 1:  return InteractionStyle.Message;
      case 2:  return InteractionStyle.Scan;
      case 3:  return InteractionStyle.Warning;
      case 4:  return InteractionStyle.ScanAlarm;
      // Any value outside 0 to 4 reads as a plain message.
      default: return InteractionStyle.Message;
    }
  }

  /// <summary>The scan requirement for the game's scan type, by its value.</summary>
  internal static ScanRequirement Requirement(int game) {
    switch (game) {
      case 1:  return ScanRequirement.All;
      case 2:  return ScanRequirement.Solo;
      // 0 and every unknown value read as Any.
      default: return ScanRequirement.Any;
    }
  }

  /// <summary>
  /// The filled fraction, or -1 when there is no progress to show: not shown,
  /// or nothing to work it out from.
  /// </summary>
  internal static float Fill(bool shown, float width, float full) {
    // !(x > 0f) is also true for NaN, so a NaN width or full gives -1. For example, width 30 of
    // full 120 gives 0.25, and width 150 clamps to 1.
    if (!shown || !(full > 0f) || !(width > 0f)) {
      return -1f;
    }
    return Math.Clamp(width / full, 0f, 1f);
  }
}
