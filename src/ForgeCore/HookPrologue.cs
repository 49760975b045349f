/*
 * Decides whether the first six bytes of a native x64 method may be overwritten, by decoding a
 * 32-byte snapshot of its entry with Iced. Decoding stops at the first instruction that ends at or
 * past offset six, so the last instruction checked may run beyond that offset. The result is null
 * to accept, or a cause naming the mnemonic and start offset of the first failing instruction. A
 * 5-byte near jump followed by int3 padding is accepted at once.
 */
using Iced.Intel;

namespace ForgeCore;

/// <summary>
/// Checks the first bytes of a native method before its entry is overwritten. The overwritten bytes
/// may only hold a straight run of general-purpose integer instructions, or an existing near jump
/// padded with <c>int3</c>.
/// </summary>
internal static class HookPrologue
{
    internal const int OverwriteLength = 6;
    /// <summary>
    /// Callers must pass exactly this many bytes, which leaves room to decode the last instruction
    /// whole.
    /// </summary>
    internal const int SnapshotLength = 32;

    /// <summary>Why the prologue cannot be overwritten, or <c>null</c> when it can.</summary>
    internal static string? Rejection(byte[] code)
    {
        if (code.Length != SnapshotLength)
        {
            return "invalid-or-truncated-native-prologue";
        }

        Decoder decoder = Decoder.Create(64, new ByteArrayCodeReader(code), DecoderOptions.None);
        while (decoder.IP < OverwriteLength)
        {
            decoder.Decode(out Instruction instruction);
            if (instruction.IsInvalid)
            {
                return "invalid-or-truncated-native-prologue";
            }
            // Start offset of this instruction, quoted in rejection causes.
            ulong at = decoder.IP - (uint)instruction.Length;

            if (instruction.FlowControl == FlowControl.UnconditionalBranch && instruction.Length == 5 && instruction.GetOpKind(0) == OpKind.NearBranch64)
            {
                bool padded = true;
                // Scans at least one byte, from the jump's end up to offset six; a jump at offset
                // 0 ends at 5, so only code[5] must be 0xCC.
                for (int offset = (int)decoder.IP; offset < Math.Max((int)decoder.IP + 1, OverwriteLength); offset++)
                {
                    padded &= code[offset] == 0xCC;
                }
                if (padded)
                {
                    return null;
                }
            }

            // Any other control transfer inside the region is refused, including a near jump
            // without padding.
            switch (instruction.FlowControl)
            {
                case FlowControl.UnconditionalBranch:
                case FlowControl.IndirectBranch:
                case FlowControl.Return:
                case FlowControl.Interrupt:
                case FlowControl.Exception:
                    return "short-or-branch-native-body";
                case FlowControl.ConditionalBranch:
                    return "unsupported-native-prologue:conditional-branch@" + at;
                case FlowControl.Call:
                case FlowControl.IndirectCall:
                    return "unsupported-native-prologue:call@" + at;
            }

            // A 10-byte immediate move that ends past offset six is refused, even though mov is
            // allowed.
            if (instruction.Code == Code.Mov_r64_imm64 && decoder.IP > OverwriteLength)
            {
                return "unsupported-native-prologue:mov-imm64-straddle@" + at;
            }

            for (int operand = 0; operand < instruction.OpCount; operand++)
            {
                if (instruction.GetOpKind(operand) == OpKind.Register && !instruction.GetOpRegister(operand).IsGPR())
                {
                    return "unsupported-native-prologue:" + instruction.Mnemonic + "@" + at;
                }
            }

            // VEX and EVEX encodings are refused, and only the listed mnemonics pass.
            if (instruction.Encoding != EncodingKind.Legacy || !IsRelocatable(instruction.Mnemonic))
            {
                return "unsupported-native-prologue:" + instruction.Mnemonic + "@" + at;
            }
        }
        return null;
    }

    private static bool IsRelocatable(Mnemonic mnemonic)
    {
        return mnemonic is Mnemonic.Add or Mnemonic.And or Mnemonic.Cmp or Mnemonic.Dec or Mnemonic.Inc
            or Mnemonic.Lea or Mnemonic.Mov or Mnemonic.Movsx or Mnemonic.Movsxd or Mnemonic.Movzx
            or Mnemonic.Nop or Mnemonic.Or or Mnemonic.Pop or Mnemonic.Push or Mnemonic.Sub
            or Mnemonic.Test or Mnemonic.Xchg or Mnemonic.Xor;
    }
}
