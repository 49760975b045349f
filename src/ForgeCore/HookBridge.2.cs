/*
 * Edits the IL of the bridge methods Il2CppInterop generates for hooked IL2CPP methods, so that
 * by-reference parameters reach a hook in the form HookByRef.Repairs asks for. Prepare registers a
 * target and installs, at most once each, Harmony postfixes on the backend's bridge generator and,
 * when a value read is needed, on its original-call copier. Each postfix reads the generated
 * method's Original, checks it against Targets under Gate, and rewrites the fresh
 * DynamicMethodDefinition in place. Each edit first matches the exact instruction pattern the
 * generator emits and throws a shape-changed exception when zero or several matches exist. Prepare
 * has to run before a target's bridge is generated, because the postfixes ignore methods not yet
 * in Targets.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Il2CppInterop.Common;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;

namespace ForgeCore;

internal static class HookBridge
{
    /// <summary>
    /// Guards _writer, _copierPatched and Targets, which postfixes read from whatever thread
    /// happens to generate a bridge.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Methods passed to Prepare that need at least one repair; only bridges and copies whose
    /// Original is in this set are edited. Entries are never removed.
    /// </summary>
    private static readonly HashSet<MethodBase> Targets = new();
    /// <summary>
    /// Marks bridges already repaired. The key is held weakly, so an entry lasts only as long as
    /// its DynamicMethodDefinition, and the value is just a placeholder; Repair also locks on this
    /// table.
    /// </summary>
    private static readonly ConditionalWeakTable<DynamicMethodDefinition, object> Repaired = new();
    /// <summary>
    /// Non-null once the generator postfix is installed; it is then reused to patch the copier.
    /// </summary>
    private static Harmony _writer;
    /// <summary>
    /// Set after the copier postfix is installed, so later value-read targets do not patch it
    /// again.
    /// </summary>
    private static bool _copierPatched;

    internal static void Prepare(MethodBase target)
    {
        // Methods without a generated IL2CPP method-info field get no bridge, so nothing is
        // registered for them.
        if (!Il2Cpp(target)) return;

        var repairs = HookByRef.Repairs(target);
        // A target with no by-reference repairs is not added to Targets, so its bridge is left
        // exactly as generated.
        if (repairs.Count == 0) return;

        lock (Gate)
        {
            // _writer is assigned only after Patch returns, so if the generator cannot be found or
            // patched, the next Prepare call tries again.
            if (_writer == null)
            {
                var generator = HookBridgeBackend.Generator()
                    ?? throw new NotSupportedException("native-hook-bridge-backend-unavailable");
                var writer = new Harmony("EvtaNix.ForgeCore.bridge");
                writer.Patch(generator, postfix: new HarmonyMethod(
                    typeof(HookBridge), nameof(AfterBridge)));
                _writer = writer;
            }
            // Added under the same lock the postfixes read with; adding an already registered
            // method is a no-op.
            Targets.Add(target);

            // A value argument leaves the wrapper as a boxed pointer and the bridge
            // hands it on as the original parameter. Copying that original call
            // dereferences the object pointer instead of its data, whatever the hook
            // then does with it.
            if (!_copierPatched && repairs.Any(repair => repair.Kind == ByRefKind.ValueRead))
            {
                // The copier is patched only when the first target with a ValueRead repair
                // arrives; targets with only direct or output repairs never cause it.
                var copier = HookBridgeBackend.OriginalCopier()
                    ?? throw new NotSupportedException("native-hook-bridge-backend-unavailable");
                _writer.Patch(copier, postfix: new HarmonyMethod(
                    typeof(HookBridge), nameof(AfterCopy)));
                _copierPatched = true;
            }
        }
    }

    /// <summary>
    /// True when Il2CppInterop can find the method-info pointer field it generates for this method,
    /// which is how interop-generated methods are told apart.
    /// </summary>
    internal static bool Il2Cpp(MethodBase target) =>
        Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(target) != null;

    private static void AfterCopy(object __instance, DynamicMethodDefinition __result)
    {
        // Original is read by reflection from the patched generator object; if it is missing or is
        // not a MethodBase, the postfix throws rather than skipping the repair.
        var original = __instance.GetType()
            .GetProperty("Original")
            ?.GetValue(__instance) as MethodBase
            ?? throw new InvalidOperationException("native-hook-bridge-target-unavailable");
        bool targeted;
        // The lock covers only the membership test; the IL edit itself runs outside Gate.
        lock (Gate) targeted = Targets.Contains(original);
        if (targeted) RepairOriginalCall(original, __result);
    }

    internal static int RepairOriginalCall(MethodBase original, DynamicMethodDefinition copy)
    {
        var repairs = 0;
        // Only ValueRead repairs change the original call; direct and output repairs are undone
        // entirely inside the bridge.
        foreach (var repair in HookByRef.Repairs(original).Where(
            repair => repair.Kind == ByRefKind.ValueRead))
        {
            // Example: for an instance method, a repair on parameter 1 targets argument 2, because
            // argument 0 of the bridge is the receiver.
            var argument = repair.Index + (original.IsStatic ? 0 : 1);
            var body = copy.Definition.Body;
            // The copier maps a parameter reference through its declaring method,
            // so the reference in a generated copy compares equal to an argument
            // the copier declared itself but not to this module's parameter
            // definition. Match the parameter rather than the reference.
            var reads = body.Instructions.Where(read =>
                ArgumentOf(read, copy.Definition.HasThis) == argument &&
                read.Next is { OpCode.Code: Code.Ldind_Ref } dereference &&
                dereference.Next is { OpCode.Code: Code.Call, Operand: MethodReference toPointer } call &&
                call.Next is { OpCode.Code: Code.Stind_I } &&
                toPointer.Name == "Il2CppObjectBaseToPtrNotNull" &&
                toPointer.ReturnType.FullName == "System.IntPtr")
                .ToArray();
            // Zero or several matches throw before anything is inserted for this argument.
            if (reads.Length != 1)
            {
                throw Shape(argument, "expected one boxed by-reference argument of the original call, found " + reads.Length);
            }

            var processor = body.GetILProcessor();
            // reads[0].Next.Next is the Il2CppObjectBaseToPtrNotNull call. The UnboxMethod call is
            // inserted between it and stind.i, so the pointer stored for the original call comes
            // from UnboxMethod applied to the object pointer.
            processor.InsertAfter(reads[0].Next!.Next, processor.Create(
                OpCodes.Call, copy.Definition.Module.ImportReference(HookBridgeBackend.UnboxMethod)));
            repairs++;
        }
        // Counts the ValueRead arguments edited; a method without any returns 0 and leaves the
        // copy untouched.
        return repairs;
    }

    // Harmony turns an instance method into a dynamic method that takes the
    // receiver as its first argument, so bridge arguments are relative to it.
    private static int ArgumentOf(Instruction instruction, bool hasThis) =>
        instruction.OpCode.Code is Code.Ldarg or Code.Ldarg_S &&
        instruction.Operand is ParameterDefinition definition
        ? definition.Index + (hasThis ? 1 : 0)
        : Argument(instruction);

    /// <summary>
    /// Harmony postfix on the bridge generator: __instance is the generator object and __result the
    /// DynamicMethodDefinition it just built.
    /// </summary>
    private static void AfterBridge(object __instance, DynamicMethodDefinition __result)
    {
        var original = __instance.GetType()
            .GetProperty("Original")
            ?.GetValue(__instance) as MethodBase
            ?? throw new InvalidOperationException("native-hook-bridge-target-unavailable");
        bool targeted;
        lock (Gate) targeted = Targets.Contains(original);
        // Repair takes its own lock on Repaired, so Gate is not held during the edit.
        if (targeted) Repair(original, __result);
    }

    // Idempotent per wrapper: Harmony caches the finished method, so a second
    // pass over it would repair a bridge that was already changed.
    internal static int Repair(MethodBase original, DynamicMethodDefinition bridge)
    {
        var repairs = HookByRef.Repairs(original);
        if (repairs.Count == 0) return 0;

        // Repair indices are parameter positions; instance shifts them to bridge argument slots,
        // because slot 0 holds the receiver.
        var parameters = original.GetParameters();
        var instance = original.IsStatic ? 0 : 1;
        lock (Repaired)
        {
            // A bridge seen before returns 0 and is left as it is.
            if (Repaired.TryGetValue(bridge, out _)) return 0;

            var outputs = repairs.Where(repair => repair.Kind == ByRefKind.Output).ToArray();
            // All output repairs go in one batch, so every one of them is validated before any
            // instruction is changed.
            if (outputs.Length > 0) RepairOutputs(bridge, outputs, parameters, instance);

            foreach (var repair in repairs.Where(repair => repair.Kind != ByRefKind.Output))
            {
                var argument = repair.Index + instance;
                switch (repair.Kind)
                {
                    case ByRefKind.Direct:
                        // A Direct repair passes the native pointer straight through in place of a
                        // managed local.
                        ReadDirect(bridge, argument, parameters[repair.Index].ParameterType.GetElementType()!);
                        break;
                    case ByRefKind.ValueRead:
                        // A ValueRead repair boxes the argument into a wrapper and drops its
                        // write-back.
                        ReadValue(bridge, argument, parameters[repair.Index].ParameterType.GetElementType()!);
                        break;
                    default:
                        throw new InvalidOperationException("native-hook-bridge-kind-unknown");
                }
            }
            // The bridge is marked only after every repair succeeded; if a repair throws, the
            // bridge is not recorded.
            Repaired.Add(bridge, new object());
            // Returns the total number of repairs, outputs included, not just the direct and value
            // ones.
            return repairs.Count;
        }
    }

    private static void RepairOutputs(DynamicMethodDefinition bridge,
        IReadOnlyList<ByRefRepair> repairs, IReadOnlyList<ParameterInfo> parameters, int instance)
    {
        // ToArray forces Validate for every output before the loop below edits anything, so a
        // shape error leaves the bridge unchanged.
        var edits = repairs.Select(repair =>
        {
            var element = parameters[repair.Index].ParameterType.GetElementType()!;
            var validated = Validate(bridge, repair.Index + instance, element);
            return (Input: validated.Input, Construction: validated.Construction,
                Local: validated.Local, Copyback: validated.Copyback, Type: element);
        }).ToArray();

        var processor = bridge.Definition.Body.GetILProcessor();
        foreach (var edit in edits)
        {
            // Turns everything between the pointer read and the store into nops, such as the
            // string conversion or the wrapper construction.
            for (var instruction = edit.Input.Next; instruction != edit.Construction;
                 instruction = instruction!.Next)
            {
                instruction!.OpCode = OpCodes.Nop;
                instruction.Operand = null;
            }
            // ldind.i becomes pop, which drops the argument pointer loaded before it, so the
            // caller's incoming value is never read.
            edit.Input.OpCode = OpCodes.Pop;
            edit.Input.Operand = null;
            // Construction holds the stloc returned by Validate, so nop here removes the store of
            // the converted input.
            edit.Construction.OpCode = OpCodes.Nop;
            edit.Construction.Operand = null;
            // ldloca plus initobj give the local its default value before its address is passed
            // on: zeroed for value types, null for references.
            var address = processor.Create(OpCodes.Ldloca, edit.Local);
            processor.InsertAfter(edit.Input, address);
            processor.InsertAfter(address, processor.Create(OpCodes.Initobj,
                bridge.Definition.Module.ImportReference(edit.Type)));
            // Example: an out enum with an int underlying type is written back with stind.i by the
            // generator and stind.i4 after this line. A struct gets stobj, which needs the type as
            // its operand.
            edit.Copyback.OpCode = ExactCopyback(edit.Type);
            edit.Copyback.Operand = edit.Copyback.OpCode.Code == Code.Stobj
                ? bridge.Definition.Module.ImportReference(edit.Type) : null;
        }
    }

    private static (Instruction Input, Instruction Construction, VariableDefinition Local,
        Instruction Copyback, Type Element) Validate(DynamicMethodDefinition bridge,
        int argument, Type element)
    {
        var body = bridge.Definition.Body.Instructions;
        // input is the single ldind.i that reads the pointer held in the argument.
        var input = Read(body, argument);
        var typeName = TypeName(bridge, element);
        var cursor = input.Next;
        // A value-type output is stored straight from the pointer read into its local, with no
        // conversion between them.
        if (element.IsValueType)
        {
            if (cursor?.OpCode.Code is not (Code.Stloc or Code.Stloc_S))
            {
                throw Shape(argument, "the output read is not followed by its local");
            }
        }
        else if (element == typeof(string))
        {
            // A string output must pass through exactly one Il2CppStringToManaged call returning
            // System.String.
            if (cursor is not { OpCode.Code: Code.Call,
                Operand: MethodReference input_conversion } ||
                input_conversion.Name != "Il2CppStringToManaged" ||
                input_conversion.ReturnType.FullName != "System.String" ||
                input_conversion.Parameters.Count != 1)
            {
                throw Shape(argument, "the string output input conversion changed");
            }
            cursor = cursor.Next;
        }
        else
        {
            Instruction? construction = null;
            // Walks at most 12 instructions forward, in straight-line order without following
            // branches, until a stloc, and allows only one newobj among them.
            for (var steps = 0; cursor is not null && steps < 12 &&
                 cursor.OpCode.Code is not (Code.Stloc or Code.Stloc_S); steps++,
                 cursor = cursor.Next)
            {
                if (cursor.OpCode.Code == Code.Newobj)
                {
                    if (construction != null) throw Shape(argument, "more than one output wrapper construction");
                    construction = cursor;
                }
                else if (cursor.OpCode.Code is not (Code.Nop or Code.Ldnull or Code.Dup or Code.Pop or
                    Code.Br_S or Code.Brtrue_S or Code.Br or Code.Brtrue))
                {
                    throw Shape(argument, "unexpected " + cursor.OpCode +
                        " in the output input conversion");
                }
            }
            // The only construction accepted is a constructor of the element's type that takes a
            // single IntPtr.
            if (construction?.Operand is not MethodReference { DeclaringType.FullName: var declared } constructed ||
                declared != typeName || constructed.Parameters.Count != 1 ||
                constructed.Parameters[0].ParameterType.FullName != "System.IntPtr")
            {
                throw Shape(argument, "no output wrapper construction of " + typeName);
            }
        }

        // The input must land in a local of the element's type, and that local's address must be
        // taken right after the store.
        if (cursor?.Operand is not VariableDefinition { VariableType.FullName: var localType } local ||
            localType != typeName || cursor.OpCode.Code is not (Code.Stloc or Code.Stloc_S) ||
            !Address(cursor.Next, local))
        {
            throw Shape(argument, "the output local is not the expected " + typeName);
        }

        // A copy-back is ldarg of this argument followed by ldloc of the local; exactly one must
        // exist.
        var copybacks = body.Where(copy =>
            Argument(copy) == argument && Load(copy.Next, local)).ToArray();
        if (copybacks.Length != 1)
        {
            throw Shape(argument, "expected one output copy-back, found " + copybacks.Length);
        }
        // consumer starts two instructions after the ldarg, that is, just past the ldloc.
        var consumer = copybacks[0].Next!.Next;
        if (!element.IsValueType)
        {
            var conversion = element == typeof(string) ? "ManagedStringToIl2Cpp"
                : "Il2CppObjectBaseToPtr";
            // Reference outputs convert back to a pointer before the store: ManagedStringToIl2Cpp
            // for strings, Il2CppObjectBaseToPtr otherwise.
            if (consumer is not { OpCode.Code: Code.Call,
                Operand: MethodReference copyback_conversion } ||
                copyback_conversion.Name != conversion ||
                copyback_conversion.ReturnType.FullName != "System.IntPtr" ||
                copyback_conversion.Parameters.Count != 1)
            {
                throw Shape(argument, "the output copy-back conversion changed");
            }
            consumer = consumer.Next;
        }
        // A copy-back whose shape does not match is rejected rather than guessed at.
        var copyback = GeneratedCopyback(element);
        // Compares against the store the generator is expected to emit for this element;
        // GeneratedCopyback decides which one.
        if (consumer?.OpCode.Code != copyback)
        {
            throw Shape(argument, "the output copy-back width changed; expected " +
                copyback + ", found " + consumer?.OpCode.Code);
        }

        // The second item is the stloc, not the newobj; RepairOutputs turns everything up to and
        // including it into nops.
        return (input, cursor!, local, consumer, element);
    }

    // The IL2CPP generator's own copy-back for a scalar output parameter.
    private static Code GeneratedCopyback(Type element)
    {
        // char, enums, structs and every reference type fall through to Stind_I here.
        if (element == typeof(byte) || element == typeof(sbyte) || element == typeof(bool)) return Code.Stind_I1;
        if (element == typeof(short) || element == typeof(ushort)) return Code.Stind_I2;
        if (element == typeof(int) || element == typeof(uint)) return Code.Stind_I4;
        if (element == typeof(long) || element == typeof(ulong)) return Code.Stind_I8;
        if (element == typeof(float)) return Code.Stind_R4;
        if (element == typeof(double)) return Code.Stind_R8;
        return Code.Stind_I;
    }

    // The exact value width of an underlying type. A value type's byte width is
    // not the pointer width that the generated IL reads and copies it back with.
    private static OpCode ExactCopyback(Type element)
    {
        // Enums are measured by their underlying type, so a byte-backed enum is stored with
        // stind.i1.
        var type = element.IsEnum ? Enum.GetUnderlyingType(element) : element;
        if (type == typeof(byte) || type == typeof(sbyte) || type == typeof(bool)) return OpCodes.Stind_I1;
        if (type == typeof(char) || type == typeof(short) || type == typeof(ushort)) return OpCodes.Stind_I2;
        if (type == typeof(int) || type == typeof(uint)) return OpCodes.Stind_I4;
        if (type == typeof(long) || type == typeof(ulong)) return OpCodes.Stind_I8;
        if (type == typeof(float)) return OpCodes.Stind_R4;
        if (type == typeof(double)) return OpCodes.Stind_R8;
        // Structs other than nint and nuint are copied whole with stobj; nint, nuint and
        // references keep pointer width.
        return type.IsValueType && type != typeof(nint) && type != typeof(nuint)
            ? OpCodes.Stobj : OpCodes.Stind_I;
    }

    /// <summary>
    /// Before: ldarg N; ldind.i; stloc L; ldloca L. After the edit only ldarg N remains, so the
    /// argument's own pointer is passed where the local's address was.
    /// </summary>
    private static void ReadDirect(DynamicMethodDefinition bridge, int argument, Type element)
    {
        var body = bridge.Definition.Body.Instructions;
        var input = Read(body, argument);
        var typeName = TypeName(bridge, element);
        var store = input.Next;
        if (store is not { OpCode.Code: Code.Stloc or Code.Stloc_S } ||
            store.Operand is not VariableDefinition { VariableType.FullName: var localType } local ||
            localType != typeName || !Address(store.Next, local))
        {
            throw Shape(argument, "the local that receives the read is not the expected " + typeName);
        }

        // Only float, double and pointer-width copy-backs are accepted for a direct read.
        var copybacks = body.Where(copy =>
            Argument(copy) == argument && Load(copy.Next, local) &&
            copy.Next!.Next is { OpCode.Code: Code.Stind_R4 or Code.Stind_R8 or Code.Stind_I }).ToArray();
        if (copybacks.Length != 1)
        {
            throw Shape(argument, "expected one copy-back, found " + copybacks.Length);
        }

        // The read, the store and the copy-back are removed together.
        foreach (var instruction in new[] { input, store, store.Next,
            copybacks[0], copybacks[0].Next, copybacks[0].Next!.Next })
        {
            // Removing ldarg, ldloc and the store together keeps the stack balanced, and nothing
            // is written back, since the hook already wrote through the pointer itself.
            instruction!.OpCode = OpCodes.Nop;
            instruction.Operand = null;
        }
    }

    /// <summary>
    /// Replaces the pointer read with a call to the backend's BoxMethod, and removes the copy-back
    /// that would store the wrapper's pointer into the argument.
    /// </summary>
    private static void ReadValue(DynamicMethodDefinition bridge, int argument, Type element)
    {
        var body = bridge.Definition.Body;
        var instructions = body.Instructions;
        var input = Read(instructions, argument);
        Instruction? construction = null;
        var cursor = input.Next;
        // Same bounded scan as Validate: one newobj, only stack and branch filler, and it stops at
        // the first stloc.
        for (var steps = 0; cursor is not null && steps < 12 &&
            cursor.OpCode.Code is not (Code.Stloc or Code.Stloc_S); steps++, cursor = cursor.Next)
        {
            if (cursor.OpCode.Code == Code.Newobj)
            {
                if (construction != null) throw Shape(argument, "more than one wrapper construction");
                construction = cursor;
            }
            else if (cursor.OpCode.Code is not (Code.Nop or Code.Ldnull or Code.Dup or Code.Pop or
                Code.Br_S or Code.Brtrue_S or Code.Br or Code.Brtrue))
            {
                throw Shape(argument, "unexpected " + cursor.OpCode + " between the read and the local");
            }
        }

        var typeName = TypeName(bridge, element);
        if (construction?.Operand is not MethodReference { DeclaringType.FullName: var declared } constructed ||
            declared != typeName || constructed.Parameters.Count != 1 ||
            constructed.Parameters[0].ParameterType.FullName != "System.IntPtr")
        {
            throw Shape(argument, "no wrapper construction of " + typeName);
        }
        if (cursor?.Operand is not VariableDefinition { VariableType.FullName: var localType } local ||
            localType != typeName || cursor.OpCode.Code is not (Code.Stloc or Code.Stloc_S) ||
            !Address(cursor.Next, local))
        {
            throw Shape(argument, "the local that receives the wrapper is not the expected " + typeName);
        }

        // The copy-back must be ldarg, ldloc, a call taking one argument and returning IntPtr,
        // then stind.i.
        var copybacks = instructions.Where(copy =>
            Argument(copy) == argument && Load(copy.Next, local) &&
            // Only the shape the generator itself emits: object pointer back out of
            // the restored instance.
            copy.Next!.Next is { OpCode.Code: Code.Call, Operand: MethodReference restore } call &&
            call.Next is { OpCode.Code: Code.Stind_I } &&
            restore.ReturnType.FullName == "System.IntPtr" &&
            restore.Parameters.Count == 1).ToArray();
        if (copybacks.Length != 1)
        {
            throw Shape(argument, "expected one wrapper copy-back, found " + copybacks.Length);
        }

        // A zero class pointer throws before any instruction is changed.
        var classPointer = HookBridgeBackend.ClassPointer(element);
        if (classPointer == IntPtr.Zero)
        {
            throw new InvalidOperationException(
                "native-hook-bridge-class-unavailable type=" + typeName);
        }
        var processor = body.GetILProcessor();
        // ldc.i8 goes between the ldarg and the former ldind.i, so BoxMethod is called with the
        // argument and then the class pointer as a 64-bit constant.
        processor.InsertBefore(input, processor.Create(OpCodes.Ldc_I8, classPointer.ToInt64()));
        input.OpCode = OpCodes.Call;
        input.Operand = bridge.Definition.Module.ImportReference(HookBridgeBackend.BoxMethod);
        // stop is the instruction after stind.i, so the loop clears exactly the four copy-back
        // instructions.
        var stop = copybacks[0].Next!.Next!.Next!.Next;
        for (var instruction = copybacks[0]; instruction != stop; instruction = instruction!.Next)
        {
            instruction!.OpCode = OpCodes.Nop;
            instruction.Operand = null;
        }
    }

    /// <summary>
    /// Cecil FullName of the type as imported into the bridge's module, used to compare it with
    /// local and constructor types.
    /// </summary>
    private static string TypeName(DynamicMethodDefinition bridge, Type type) =>
        bridge.Definition.Module.ImportReference(type).FullName;

    private static Instruction Read(IEnumerable<Instruction> instructions, int argument)
    {
        // Matches ldind.i directly after a load of the argument; zero or several matches throw.
        var reads = instructions.Where(read => read.OpCode.Code == Code.Ldind_I &&
            Argument(read.Previous) == argument).ToArray();
        if (reads.Length != 1) throw Shape(argument, "expected one pointer-width read of the argument, found " + reads.Length);
        return reads[0];
    }

    /// <summary>
    /// True only for ldloca of this exact local; null gives false.
    /// </summary>
    private static bool Address(Instruction? instruction, VariableDefinition local)
        => instruction?.OpCode.Code is Code.Ldloca or Code.Ldloca_S && instruction.Operand == local;

    /// <summary>
    /// True only for ldloc of this exact local; null gives false.
    /// </summary>
    private static bool Load(Instruction? instruction, VariableDefinition local)
        => instruction?.OpCode.Code is Code.Ldloc or Code.Ldloc_S && instruction.Operand == local;

    /// <summary>
    /// Slot number loaded by an ldarg form. A null instruction or any other opcode gives -1, which
    /// never equals a real argument.
    /// </summary>
    private static int Argument(Instruction? instruction) => instruction?.OpCode.Code switch
    {
        Code.Ldarg_0 => 0,
        Code.Ldarg_1 => 1,
        Code.Ldarg_2 => 2,
        Code.Ldarg_3 => 3,
        Code.Ldarg or Code.Ldarg_S when instruction.Operand is ParameterDefinition parameter =>
            parameter.Index,
        Code.Ldarg or Code.Ldarg_S when instruction.Operand is int index => index,
        Code.Ldarg or Code.Ldarg_S when instruction.Operand is short index => index,
        Code.Ldarg or Code.Ldarg_S when instruction.Operand is byte index => index,
        Code.Ldarg or Code.Ldarg_S when instruction.Operand is sbyte index => index,
        _ => -1
    };

    /// <summary>
    /// Every shape error carries the argument slot and a detail, so a mismatch in the generated IL
    /// can be traced to the parameter involved.
    /// </summary>
    private static InvalidOperationException Shape(int argument, string detail) =>
        new($"native-hook-bridge-shape-changed argument={argument} {detail}");
}
