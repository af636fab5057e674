// Stand-in for MonoMod.Cil: an IL cursor over a method body read with Mono.Cecil. It moves over
// the instructions, matches them, and inserts new ones; EmitDelegate stores the delegate and
// emits a call that fetches and invokes it where it was emitted.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace MonoMod.Cil
{
    public enum MoveType { Before, AfterLabel, After }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);
        public MethodDefinition Method { get; }
        public ILProcessor IL { get; }
        public ModuleDefinition Module => Method.Module;
        public Mono.Collections.Generic.Collection<Instruction> Instrs => Method.Body.Instructions;
        public ILContext(MethodDefinition method) { Method = method; IL = method.Body.GetILProcessor(); }
    }

    public class ILCursor
    {
        public ILContext Context { get; }
        public int Index { get; set; }
        public Instruction Next => Index < Context.Instrs.Count ? Context.Instrs[Index] : null;
        public ILCursor(ILContext context) => Context = context;

        public bool TryGotoNext(params Func<Instruction, bool>[] predicates) => TryGotoNext(MoveType.Before, predicates);
        bool moved;
        /// <summary>Searches after the current instruction (from the start on a fresh cursor).</summary>
        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            var instrs = Context.Instrs;
            for (int i = moved ? Index + 1 : Index; i + predicates.Length <= instrs.Count; i++)
            {
                bool all = true;
                for (int j = 0; j < predicates.Length && all; j++) all = predicates[j](instrs[i + j]);
                if (!all) continue;
                // MoveType.AfterLabel gives the same index as Before here. MonoMod moves branch
                // labels onto the instructions emitted at that point, but here branches to this
                // instruction still reach it directly and skip anything inserted before it.
                Index = moveType == MoveType.After ? i + predicates.Length : i;
                moved = true;
                return true;
            }
            return false;
        }
        public ILCursor GotoNext(params Func<Instruction, bool>[] predicates) => GotoNext(MoveType.Before, predicates);
        public ILCursor GotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            if (!TryGotoNext(moveType, predicates)) throw new KeyNotFoundException("no match for the cursor in " + Context.Method.FullName);
            return this;
        }

        public ILCursor Emit(OpCode opcode, int operand)
        {
            Instruction ins;
            if (opcode == OpCodes.Ldarg) ins = Instruction.Create(OpCodes.Ldarg, Context.Method.HasThis ? (operand == 0 ? Context.Method.Body.ThisParameter : Context.Method.Parameters[operand - 1]) : Context.Method.Parameters[operand]);
            else if (opcode == OpCodes.Ldloc) ins = Instruction.Create(OpCodes.Ldloc, Context.Method.Body.Variables[operand]);
            else ins = Instruction.Create(opcode, operand);
            return Insert(ins);
        }
        public ILCursor Emit(OpCode opcode) => Insert(Instruction.Create(opcode));
        public ILCursor Emit(OpCode opcode, MethodReference method) => Insert(Instruction.Create(opcode, method));

        ILCursor Insert(Instruction ins)
        {
            Context.Instrs.Insert(Index, ins);
            Index++;
            return this;
        }

        /// <summary>Arguments already on the stack are passed to the delegate, which is looked up
        /// by its number when the emitted call runs.</summary>
        public int EmitDelegate<T>(T cb) where T : Delegate
        {
            int id = DelegateTable.Add(cb);
            var invoke = typeof(T).GetMethod("Invoke");
            var args = invoke.GetParameters().Select(p => p.ParameterType).ToArray();
            // Only delegates with one or two parameters and no result find a helper (Call1 or
            // Call2), and any other shape makes First throw, where MonoMod's EmitDelegate takes
            // any delegate.
            var helper = typeof(DelegateTable).GetMethods().First(m => m.Name == "Call" + args.Length && m.ReturnType == typeof(void));
            if (args.Length > 0) helper = helper.MakeGenericMethod(args);
            Emit(OpCodes.Ldc_I4, id);
            Emit(OpCodes.Call, Context.Module.ImportReference(helper));
            return id;
        }
    }

    public static class DelegateTable
    {
        static readonly List<Delegate> delegates = new();
        public static int Add(Delegate d) { delegates.Add(d); return delegates.Count - 1; }
        public static void Call1<T1>(T1 a, int id) => ((Action<T1>)delegates[id])(a);
        public static void Call2<T1, T2>(T1 a, T2 b, int id) => ((Action<T1, T2>)delegates[id])(a, b);
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchSwitch(this Instruction i, out ILLabel[] labels)
        {
            labels = i.OpCode == OpCodes.Switch ? ((Instruction[])i.Operand).Select(t => new ILLabel(t)).ToArray() : null;
            return i.OpCode == OpCodes.Switch;
        }
        public static bool MatchLdarg(this Instruction i, out int index)
        {
            index = -1;
            var c = i.OpCode.Code;
            if (c >= Code.Ldarg_0 && c <= Code.Ldarg_3) index = c - Code.Ldarg_0;
            else if (c == Code.Ldarg || c == Code.Ldarg_S) index = ((ParameterDefinition)i.Operand).Index + (((ParameterDefinition)i.Operand).Method is MethodDefinition m && m.HasThis ? 1 : 0);
            return index >= 0;
        }
        public static bool MatchLdloc(this Instruction i, out int index)
        {
            index = -1;
            var c = i.OpCode.Code;
            if (c >= Code.Ldloc_0 && c <= Code.Ldloc_3) index = c - Code.Ldloc_0;
            else if (c == Code.Ldloc || c == Code.Ldloc_S) index = ((VariableDefinition)i.Operand).Index;
            return index >= 0;
        }
        public static bool MatchCall(this Instruction i, out MethodReference method)
        {
            method = i.OpCode == OpCodes.Call ? i.Operand as MethodReference : null;
            return method != null;
        }
    }

    public class ILLabel
    {
        public Instruction Target { get; }
        public ILLabel(Instruction target) => Target = target;
    }
}
