/*
 * Rewrites the Cecil IL of dynamic methods built by a native hook backend so that by-reference
 * parameters of IL2CPP generated methods are passed correctly. Prepare registers a target and
 * installs Harmony postfixes on the backend's bridge generator and, when a value-read repair is
 * needed, on its original-call copier. Those postfixes check the shared Targets set under Gate and
 * pass the produced DynamicMethodDefinition to Repair or RepairOriginalCall. Each repair matches
 * the exact instruction shape it expects around the argument's pointer read, its local and its
 * copy-back, and throws a shape-changed exception on any mismatch. Only after that match does it
 * edit the IL by turning instructions into nops, swapping opcodes or inserting calls. Prepare must
 * run before the backend builds a target's bridge, or the postfix finds the target unregistered
 * and leaves the bridge unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Il2CppInterop.Common;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Utils;
using Code = Mono.Cecil.Cil.Code;

namespace ForgeCore;

/// <summary>Repairs the by-reference parameter handling of IL2CPP generated methods in the native hook bridge and in the copies of their original calls.</summary>
internal static class HookBridge {
    /// <summary>
    /// Guards Targets, _writer and _copierPatched, which Prepare writes and both postfixes read.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Only methods added here are rewritten by the postfixes; bridges for every other method pass
    /// through untouched.
    /// </summary>
    private static readonly HashSet<MethodBase> Targets = [];
    /// <summary>
    /// Marks bridges that are already rewritten, so a repeated Repair on the same definition
    /// returns 0 instead of applying the edits twice; the weak table does not keep definitions
    /// alive.
    /// </summary>
    private static readonly ConditionalWeakTable<DynamicMethodDefinition, object> Repaired = new();
    /// <summary>
    /// Created on the first Prepare that has repairs, and reused for the copier patch so both
    /// patches share one Harmony instance.
    /// </summary>
    private static Harmony? _writer;
    private static bool _copierPatched;

    /// <summary>
    /// Returns early for methods that are not IL2CPP generated or that need no repair. The
    /// generator patch is installed at most once and the copier patch at most once. A missing
    /// backend method throws NotSupportedException before the target is registered.
    /// </summary>
    internal static void Prepare(MethodBase target) {
        if (!Il2Cpp(target)) return;
        var repairs = HookByRef.Repairs(target);
        if (repairs.Count == 0) return;
        lock (Gate) {
            if (_writer is null) {
                var generator = HookBridgeBackend.Generator()
                    ?? throw new NotSupportedException("native-hook-bridge-backend-unavailable");
                var writer = new Harmony("EvtaNix.ForgeCore.bridge");
                writer.Patch(generator, postfix: new HarmonyMethod(typeof(HookBridge), nameof(AfterBridge)));
                _writer = writer;
            }
            Targets.Add(target);
            // The copier is patched only when some target has a ValueRead repair, because
            // RepairOriginalCall acts on no other kind.
            if (!_copierPatched && repairs.Any(repair => repair.Kind == ByRefKind.ValueRead)) {
                var copier = HookBridgeBackend.OriginalCopier()
                    ?? throw new NotSupportedException("native-hook-bridge-backend-unavailable");
                _writer.Patch(copier, postfix: new HarmonyMethod(typeof(HookBridge), nameof(AfterCopy)));
                _copierPatched = true;
            }
        }
    }

    /// <summary>
    /// A generated method is recognised by having a native method-info pointer field; any other
    /// MethodBase yields false.
    /// </summary>
    internal static bool Il2Cpp(MethodBase target) => Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(target) is not null;

    /// <summary>
    /// Harmony postfix on the copier: __instance is the copier object and __result the copy it
    /// built. Original is read by reflection, and a missing or non-MethodBase value throws.
    /// </summary>
    private static void AfterCopy(object __instance, DynamicMethodDefinition __result) {
        var original = (__instance.GetType().GetProperty("Original")?.GetValue(__instance) as MethodBase)
            ?? throw new InvalidOperationException("native-hook-bridge-target-unavailable");
        bool target;
        lock (Gate) { target = Targets.Contains(original); }
        if (target) RepairOriginalCall(original, __result);
    }

    /// <summary>
    /// For each ValueRead parameter, finds the single place where the copy converts the managed
    /// wrapper to a pointer with Il2CppObjectBaseToPtrNotNull and stores it. It then routes that
    /// pointer through UnboxMethod. Returns the number of insertions.
    /// </summary>
    internal static int RepairOriginalCall(MethodBase original, DynamicMethodDefinition copy) {
        int repaired = 0;
        foreach (var repair in HookByRef.Repairs(original).Where(repair => repair.Kind == ByRefKind.ValueRead)) {
            // Cecil argument slots count the instance as slot 0, so parameter index 1 of an
            // instance method is slot 2.
            int argument = repair.Index + (original.IsStatic ? 0 : 1);
            var body = copy.Definition.Body;
            // Matches ldarg of the slot, ldind.ref, the pointer conversion call, then stind.i;
            // zero or several matches throw, so an unknown copy shape is never edited.
            var boxes = body.Instructions.Where(read =>
                ArgumentOf(read, copy.Definition.HasThis) == argument
                && read.Next?.OpCode.Code == Code.Ldind_Ref
                && read.Next.Next is { OpCode.Code: Code.Call, Operand: MethodReference { Name: "Il2CppObjectBaseToPtrNotNull", ReturnType.FullName: "System.IntPtr" } }
                && read.Next.Next.Next?.OpCode.Code == Code.Stind_I).ToArray();
            if (boxes.Length != 1) throw Shape(argument, $"expected one boxed by-reference argument of the original call, found {boxes.Length}");
            var il = body.GetILProcessor();
            // Inserting after the conversion call puts UnboxMethod between the pointer and
            // stind.i, so the value stored is UnboxMethod's result.
            il.InsertAfter(boxes[0].Next.Next, il.Create(OpCodes.Call, copy.Definition.Module.ImportReference(HookBridgeBackend.UnboxMethod)));
            repaired++;
        }
        return repaired;
    }

    /// <summary>
    /// Unlike Argument, shifts a ParameterDefinition operand past the instance slot when the copy
    /// has this, so the result lines up with the slot computed from original.IsStatic.
    /// </summary>
    private static int ArgumentOf(Instruction instruction, bool hasThis) {
        if (instruction.OpCode.Code is Code.Ldarg or Code.Ldarg_S && instruction.Operand is ParameterDefinition parameter) return parameter.Index + (hasThis ? 1 : 0);
        return Argument(instruction);
    }

    /// <summary>
    /// Harmony postfix on the bridge generator; it reads Original the same way as AfterCopy and
    /// repairs only registered targets.
    /// </summary>
    private static void AfterBridge(object __instance, DynamicMethodDefinition __result) {
        var original = (__instance.GetType().GetProperty("Original")?.GetValue(__instance) as MethodBase)
            ?? throw new InvalidOperationException("native-hook-bridge-target-unavailable");
        bool target;
        lock (Gate) { target = Targets.Contains(original); }
        if (target) Repair(original, __result);
    }

    /// <summary>
    /// Applies all Output repairs together, then Direct and ValueRead repairs one by one, and
    /// returns the total repair count. It returns 0 when there is nothing to repair or when this
    /// bridge is already marked.
    /// </summary>
    internal static int Repair(MethodBase original, DynamicMethodDefinition bridge) {
        var repairs = HookByRef.Repairs(original);
        if (repairs.Count == 0) return 0;
        var parameters = original.GetParameters();
        int instance = original.IsStatic ? 0 : 1;
        lock (Repaired) {
            // The lookup and the marking happen under the same lock, so two concurrent postfix
            // calls for one bridge cannot both edit it.
            if (Repaired.TryGetValue(bridge, out _)) return 0;
            var outputs = repairs.Where(repair => repair.Kind == ByRefKind.Output).ToArray();
            if (outputs.Length > 0) RepairOutputs(bridge, outputs, parameters, instance);
            foreach (var repair in repairs.Where(repair => repair.Kind != ByRefKind.Output)) {
                int argument = repair.Index + instance;
                switch (repair.Kind) {
                    case ByRefKind.Direct:
                        ReadDirect(bridge, argument, parameters[repair.Index].ParameterType.GetElementType()); break;
                    case ByRefKind.ValueRead:
                        ReadValue(bridge, argument, parameters[repair.Index].ParameterType.GetElementType()); break;
                    default:
                        throw new InvalidOperationException("native-hook-bridge-kind-unknown");
                }
            }
            // The mark is added only after every repair succeeded; an exception above leaves the
            // bridge unmarked.
            Repaired.Add(bridge, new object());
            return repairs.Count;
        }
    }

    /// <summary>
    /// Validates every output before changing anything, so a shape error on the second output
    /// leaves the first one unedited. Then each output's incoming read is replaced by a
    /// zero-initialised local, and its copy-back store is replaced by one sized to the element
    /// type.
    /// </summary>
    private static void RepairOutputs(DynamicMethodDefinition bridge, IReadOnlyList<ByRefRepair> repairs, IReadOnlyList<ParameterInfo> parameters, int instance) {
        var validated = repairs.Select(repair => {
            var element = parameters[repair.Index].ParameterType.GetElementType();
            return Validate(bridge, repair.Index + instance, element);
        }).ToArray();
        var il = bridge.Definition.Body.GetILProcessor();
        foreach (var shape in validated) {
            // Nops whatever lies between the pointer read and the store into the local, for
            // example the string conversion call or the wrapper construction.
            for (var replace = shape.Read.Next; replace != shape.Conversion; replace = replace.Next) {
                replace.OpCode = OpCodes.Nop;
                replace.Operand = null;
            }
            // The ldarg before the read still pushes the argument pointer; pop drops it instead of
            // dereferencing it, so the old value is never read.
            shape.Read.OpCode = OpCodes.Pop;
            shape.Read.Operand = null;
            shape.Conversion.OpCode = OpCodes.Nop;
            shape.Conversion.Operand = null;
            // ldloca plus initobj clear the local; for a reference-type element initobj stores
            // null, so the output starts empty.
            var local = il.Create(OpCodes.Ldloca, shape.Local);
            il.InsertAfter(shape.Read, local);
            il.InsertAfter(local, il.Create(OpCodes.Initobj, bridge.Definition.Module.ImportReference(shape.Element)));
            // Stobj needs the element type as its operand; the other store opcodes take none.
            shape.Copyback.OpCode = ExactCopyback(shape.Element);
            shape.Copyback.Operand = shape.Copyback.OpCode.Code == Code.Stobj ? bridge.Definition.Module.ImportReference(shape.Element) : (object?)null;
        }
    }

    /// <summary>
    /// Returns the pointer read, the stloc into the output local (Conversion), the local, the
    /// copy-back store and the element type. It throws on any deviation from the expected generated
    /// pattern.
    /// </summary>
    private static (Instruction Read, Instruction Conversion, VariableDefinition Local, Instruction Copyback, Type Element) Validate(DynamicMethodDefinition bridge, int argument, Type element) {
        var instructions = bridge.Definition.Body.Instructions;
        var read = Read(instructions, argument);
        string type = TypeName(bridge, element);
        var next = read.Next;
        Instruction[] copybacks;
        Instruction? copyback;
        Code store;
        // A value-type output is stored straight from the read; a string passes through one
        // Il2CppStringToManaged call first.
        if (element.IsValueType) {
            if (next?.OpCode.Code is not (Code.Stloc or Code.Stloc_S)) throw Shape(argument, "the output read is not followed by its local");
        } else if (element == typeof(string)) {
            if (next is not { OpCode.Code: Code.Call, Operand: MethodReference { Name: "Il2CppStringToManaged", ReturnType.FullName: "System.String" } conversion } || conversion.Parameters.Count != 1)
                throw Shape(argument, "the string output input conversion changed");
            next = next.Next;
        } else {
            Instruction? construction = null;
            // Other reference types allow up to 12 instructions before the stloc, only stack,
            // branch and nop opcodes, plus exactly one newobj.
            for (int distance = 0; next is not null && distance < 12 && next.OpCode.Code is not (Code.Stloc or Code.Stloc_S); distance++, next = next.Next) {
                if (next.OpCode.Code == Code.Newobj) {
                    if (construction is not null) throw Shape(argument, "more than one output wrapper construction");
                    construction = next;
                    continue;
                }
                if (next.OpCode.Code is not (Code.Nop or Code.Ldnull or Code.Dup or Code.Pop or Code.Br_S or Code.Brtrue_S or Code.Br or Code.Brtrue))
                    throw Shape(argument, $"unexpected {next.OpCode} in the output input conversion");
            }
            // The wrapper must be built by a constructor of the element type that takes a single
            // IntPtr.
            if (construction?.Operand is not MethodReference { DeclaringType.FullName: var declared, Parameters: [{ ParameterType.FullName: "System.IntPtr" }] } || declared != type)
                throw Shape(argument, $"no output wrapper construction of {type}");
        }
        // The local must have the element type and be followed at once by ldloca of itself, the
        // address passed on to the call.
        if (next?.Operand is not VariableDefinition local || next.OpCode.Code is not (Code.Stloc or Code.Stloc_S) || local.VariableType.FullName != type || !Address(next.Next, local))
            throw Shape(argument, $"the output local is not the expected {type}");
        // A copy-back is ldarg of the slot followed by ldloc of the local; exactly one is
        // required.
        copybacks = instructions.Where(copy => Argument(copy) == argument && Load(copy.Next, local)).ToArray();
        if (copybacks.Length != 1) throw Shape(argument, $"expected one output copy-back, found {copybacks.Length}");
        // Steps past the ldarg and ldloc to the conversion call, or for value types to the store
        // itself.
        copyback = copybacks[0].Next!.Next;
        if (!element.IsValueType) {
            var expected = element == typeof(string) ? "ManagedStringToIl2Cpp" : "Il2CppObjectBaseToPtr";
            if (copyback is not { OpCode.Code: Code.Call, Operand: MethodReference { Name: var name, ReturnType.FullName: "System.IntPtr", Parameters.Count: 1 } } || name != expected)
                throw Shape(argument, "the output copy-back conversion changed");
            copyback = copyback.Next;
        }
        // The store must have the width GeneratedCopyback predicts; any other opcode means the
        // generator changed.
        store = GeneratedCopyback(element);
        if (copyback?.OpCode.Code != store)
            throw Shape(argument, $"the output copy-back width changed; expected {store}, found {copyback?.OpCode.Code}");
        return (read, next, local, copyback, element);
    }

    /// <summary>
    /// Store width the generator is expected to emit; char, enums and other structs fall through to
    /// Stind_I.
    /// </summary>
    private static Code GeneratedCopyback(Type element) =>
        element == typeof(byte) || element == typeof(sbyte) || element == typeof(bool) ? Code.Stind_I1 :
        element == typeof(short) || element == typeof(ushort) ? Code.Stind_I2 :
        element == typeof(int) || element == typeof(uint) ? Code.Stind_I4 :
        element == typeof(long) || element == typeof(ulong) ? Code.Stind_I8 :
        element == typeof(float) ? Code.Stind_R4 :
        element == typeof(double) ? Code.Stind_R8 : Code.Stind_I;

    /// <summary>
    /// Store width that matches the element. An enum with an int underlying type gives Stind_I4
    /// where GeneratedCopyback gives Stind_I; a non-pointer struct gives Stobj.
    /// </summary>
    private static OpCode ExactCopyback(Type element) {
        var value = element.IsEnum ? Enum.GetUnderlyingType(element) : element;
        return value == typeof(byte) || value == typeof(sbyte) || value == typeof(bool) ? OpCodes.Stind_I1 :
            value == typeof(char) || value == typeof(short) || value == typeof(ushort) ? OpCodes.Stind_I2 :
            value == typeof(int) || value == typeof(uint) ? OpCodes.Stind_I4 :
            value == typeof(long) || value == typeof(ulong) ? OpCodes.Stind_I8 :
            value == typeof(float) ? OpCodes.Stind_R4 :
            value == typeof(double) ? OpCodes.Stind_R8 :
            value.IsValueType && value != typeof(IntPtr) && value != typeof(UIntPtr) ? OpCodes.Stobj : OpCodes.Stind_I;
    }

    /// <summary>
    /// Makes the managed method write through the caller's pointer. After the edit, ldarg stays
    /// where ldloca of the local was, and the read, the local store, the address load and the
    /// copy-back become nops.
    /// </summary>
    private static void ReadDirect(DynamicMethodDefinition bridge, int argument, Type element) {
        var instructions = bridge.Definition.Body.Instructions;
        var read = Read(instructions, argument);
        string type = TypeName(bridge, element);
        var store = read.Next;
        if (store is not { OpCode.Code: Code.Stloc or Code.Stloc_S, Operand: VariableDefinition local } || local.VariableType.FullName != type || !Address(store.Next, local))
            throw Shape(argument, $"the local that receives the read is not the expected {type}");
        // Only copy-backs that end in Stind_R4, Stind_R8 or Stind_I count here.
        var copybacks = instructions.Where(copy => Argument(copy) == argument && Load(copy.Next, local) && copy.Next!.Next?.OpCode.Code is Code.Stind_R4 or Code.Stind_R8 or Code.Stind_I).ToArray();
        if (copybacks.Length != 1) throw Shape(argument, $"expected one copy-back, found {copybacks.Length}");
        // The ldarg before the read is left in place, so the raw argument pointer becomes the
        // by-reference argument.
        foreach (var instruction in new[] { read, store, store.Next, copybacks[0], copybacks[0].Next, copybacks[0].Next.Next }) {
            instruction.OpCode = OpCodes.Nop;
            instruction.Operand = null;
        }
    }

    /// <summary>
    /// Replaces the dereference of a wrapper argument with a BoxMethod call on the argument pointer
    /// and the element's class pointer. The result is fed to the wrapper constructor, and the
    /// wrapper copy-back is turned into nops.
    /// </summary>
    private static void ReadValue(DynamicMethodDefinition bridge, int argument, Type element) {
        var body = bridge.Definition.Body;
        var instructions = body.Instructions;
        var read = Read(instructions, argument);
        Instruction? wrapper = null;
        var construct = read.Next;
        // Uses the same 12-instruction scan and single-newobj rule as outputs in Validate.
        for (int distance = 0; construct is not null && distance < 12 && construct.OpCode.Code is not (Code.Stloc or Code.Stloc_S); distance++, construct = construct.Next) {
            if (construct.OpCode.Code == Code.Newobj) {
                if (wrapper is not null) throw Shape(argument, "more than one wrapper construction");
                wrapper = construct; continue;
            }
            if (construct.OpCode.Code is not (Code.Nop or Code.Ldnull or Code.Dup or Code.Pop or Code.Br_S or Code.Brtrue_S or Code.Br or Code.Brtrue))
                throw Shape(argument, $"unexpected {construct.OpCode} between the read and the local");
        }
        var type = TypeName(bridge, element);
        if (wrapper?.Operand is not MethodReference { DeclaringType.FullName: var declared, Parameters: [{ ParameterType.FullName: "System.IntPtr" }] } || declared != type)
            throw Shape(argument, $"no wrapper construction of {type}");
        if (construct?.Operand is not VariableDefinition local || construct.OpCode.Code is not (Code.Stloc or Code.Stloc_S) || local.VariableType.FullName != type || !Address(construct.Next, local))
            throw Shape(argument, $"the local that receives the wrapper is not the expected {type}");
        // The copy-back is ldarg, ldloc of the local, a one-argument call returning IntPtr, and
        // stind.i.
        var copybacks = instructions.Where(copy => Argument(copy) == argument && Load(copy.Next, local)
            && copy.Next.Next is { OpCode.Code: Code.Call, Operand: MethodReference { ReturnType.FullName: "System.IntPtr", Parameters.Count: 1 } }
            && copy.Next.Next.Next?.OpCode.Code == Code.Stind_I).ToArray();
        if (copybacks.Length != 1) throw Shape(argument, $"expected one wrapper copy-back, found {copybacks.Length}");
        var pointer = HookBridgeBackend.ClassPointer(element);
        // A zero class pointer means the element has no resolvable IL2CPP class, so the bridge is
        // left unedited.
        if (pointer == nint.Zero) throw new InvalidOperationException($"native-hook-bridge-class-unavailable type={type}");
        var il = body.GetILProcessor();
        // Pushed after the ldarg and before the call, so BoxMethod receives the argument pointer
        // and then the class pointer.
        il.InsertBefore(read, il.Create(OpCodes.Ldc_I8, pointer.ToInt64()));
        read.OpCode = OpCodes.Call;
        read.Operand = bridge.Definition.Module.ImportReference(HookBridgeBackend.BoxMethod);
        // stop is the instruction after stind.i, so the loop nops exactly ldarg, ldloc, the call
        // and stind.i.
        var stop = copybacks[0].Next!.Next.Next.Next;
        for (var instruction = copybacks[0]; instruction != stop; instruction = instruction.Next!) {
            instruction.OpCode = OpCodes.Nop;
            instruction.Operand = null;
        }
    }

    /// <summary>
    /// Imports the type into the bridge module so its name uses Cecil's FullName format, the same
    /// format as the local and constructor types it is compared with.
    /// </summary>
    private static string TypeName(DynamicMethodDefinition bridge, Type type) => bridge.Definition.Module.ImportReference(type).FullName;
    /// <summary>
    /// Finds the single ldind.i whose preceding instruction loads the argument slot; zero or
    /// several matches throw.
    /// </summary>
    private static Instruction Read(IEnumerable<Instruction> instructions, int argument) {
        var reads = instructions.Where(read => read.OpCode.Code == Code.Ldind_I && Argument(read.Previous) == argument).ToArray();
        if (reads.Length != 1) throw Shape(argument, $"expected one pointer-width read of the argument, found {reads.Length}");
        return reads[0];
    }
    private static bool Address(Instruction? instruction, VariableDefinition local) => instruction is { OpCode.Code: Code.Ldloca or Code.Ldloca_S } && instruction.Operand == local;
    private static bool Load(Instruction? instruction, VariableDefinition local) => instruction is { OpCode.Code: Code.Ldloc or Code.Ldloc_S } && instruction.Operand == local;
    /// <summary>
    /// Maps an argument load to its slot and anything else to -1, which never equals a real slot. A
    /// ParameterDefinition operand gives its Cecil Index without adjustment.
    /// </summary>
    private static int Argument(Instruction? instruction) => instruction?.OpCode.Code switch {
        Code.Ldarg_0 => 0, Code.Ldarg_1 => 1, Code.Ldarg_2 => 2, Code.Ldarg_3 => 3,
        Code.Ldarg or Code.Ldarg_S => instruction.Operand is ParameterDefinition parameter ? parameter.Index : instruction.Operand switch { int value => value, short value => value, byte value => value, sbyte value => value, _ => -1 },
        _ => -1
    };
    /// <summary>
    /// Every shape failure carries the argument slot and a short detail, for example "argument=2
    /// expected one copy-back, found 0".
    /// </summary>
    private static InvalidOperationException Shape(int argument, string detail) => new($"native-hook-bridge-shape-changed argument={argument} {detail}");
}
