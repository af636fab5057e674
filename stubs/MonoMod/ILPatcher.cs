// Stand-in for the runtime side of IL hooks: reads a method's real IL with Mono.Cecil, lets the
// manipulators change it, and compiles the result into a dynamic method that runs in its place.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using SRE = System.Reflection.Emit;

namespace MonoMod.Cil
{
    internal static class ILPatcher
    {
        static readonly Dictionary<short, SRE.OpCode> opcodes = typeof(SRE.OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => (SRE.OpCode)f.GetValue(null)).GroupBy(o => o.Value).ToDictionary(g => g.Key, g => g.First());

        /// <summary>T's first parameter is the instance; the rest are the method's parameters.</summary>
        public static T Patch<T>(MethodInfo original, IEnumerable<ILContext.Manipulator> manipulators) where T : Delegate
        {
            var module = ModuleDefinition.ReadModule(original.DeclaringType.Assembly.Location);
            var type = module.GetType(original.DeclaringType.FullName.Replace('+', '/'));
            // The method is chosen by name and parameter count alone, so two overloads with the
            // same count make Single throw, where a MonoMod hook is bound to one exact method.
            var method = type.Methods.Single(m => m.Name == original.Name && m.Parameters.Count == original.GetParameters().Length);
            var context = new ILContext(method);
            foreach (var m in manipulators) m(context);
            return Compile<T>(original, method);
        }

        static T Compile<T>(MethodInfo original, MethodDefinition method) where T : Delegate
        {
            var paramTypes = new[] { original.DeclaringType }.Concat(original.GetParameters().Select(p => p.ParameterType)).ToArray();
            var dm = new SRE.DynamicMethod(original.Name + "_Patched", original.ReturnType, paramTypes, original.DeclaringType, true);
            var il = dm.GetILGenerator();
            foreach (var v in method.Body.Variables) il.DeclareLocal(Resolve(v.VariableType));
            var labels = method.Body.Instructions.ToDictionary(i => i, _ => il.DefineLabel());
            foreach (var ins in method.Body.Instructions)
            {
                il.MarkLabel(labels[ins]);
                var op = opcodes[ins.OpCode.Value];
                if (op.OperandType == SRE.OperandType.ShortInlineBrTarget) op = opcodes[(short)(op.Value + (SRE.OpCodes.Br.Value - SRE.OpCodes.Br_S.Value))];
                switch (ins.Operand)
                {
                    case null: il.Emit(op); break;
                    case Instruction target: il.Emit(op, labels[target]); break;
                    case Instruction[] targets: il.Emit(op, targets.Select(t => labels[t]).ToArray()); break;
                    case VariableDefinition v: il.Emit(SRE.OpCodes.Ldloc.Value == op.Value || op.Value == SRE.OpCodes.Ldloc_S.Value ? SRE.OpCodes.Ldloc : op.Value == SRE.OpCodes.Stloc_S.Value || op.Value == SRE.OpCodes.Stloc.Value ? SRE.OpCodes.Stloc : SRE.OpCodes.Ldloca, (short)v.Index); break;
                    case ParameterDefinition p: il.Emit(op.Value == SRE.OpCodes.Ldarg_S.Value || op.Value == SRE.OpCodes.Ldarg.Value ? SRE.OpCodes.Ldarg : op.Value == SRE.OpCodes.Starg_S.Value || op.Value == SRE.OpCodes.Starg.Value ? SRE.OpCodes.Starg : SRE.OpCodes.Ldarga, (short)(p.Index + (method.HasThis ? 1 : 0))); break;
                    case int i: il.Emit(op, i); break;
                    case sbyte b: il.Emit(op, b); break;
                    case float f: il.Emit(op, f); break;
                    case string s: il.Emit(op, s); break;
                    case FieldReference f: il.Emit(op, ResolveField(f)); break;
                    case MethodReference m:
                        var mb = ResolveMethod(m);
                        if (mb is ConstructorInfo c) il.Emit(op, c); else il.Emit(op, (MethodInfo)mb);
                        break;
                    case TypeReference t: il.Emit(op, Resolve(t)); break;
                    // Long and double constants and calli call sites end up here and throw, where
                    // MonoMod compiles every kind of IL operand.
                    default: throw new NotSupportedException($"operand {ins.Operand.GetType().Name} in {ins}");
                }
            }
            return (T)dm.CreateDelegate(typeof(T));
        }

        static Type Resolve(TypeReference t)
        {
            if (t is GenericInstanceType g) return Resolve(g.ElementType).MakeGenericType(g.GenericArguments.Select(Resolve).ToArray());
            if (t is ByReferenceType r) return Resolve(r.ElementType).MakeByRefType();
            if (t is ArrayType a) return Resolve(a.ElementType).MakeArrayType();
            string name = t.FullName.Replace('/', '+');
            string scope = t.Scope is ModuleDefinition md ? md.Assembly.Name.Name : t.Scope.Name;
            return Type.GetType(name + ", " + scope) ?? AppDomain.CurrentDomain.GetAssemblies().Select(x => x.GetType(name)).First(x => x != null);
        }

        static FieldInfo ResolveField(FieldReference f) =>
            Resolve(f.DeclaringType).GetField(f.Name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

        static MethodBase ResolveMethod(MethodReference m)
        {
            var type = Resolve(m.DeclaringType);
            var flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            if (m.Name == ".ctor") return type.GetConstructors(flags).First(c => Same(c.GetParameters(), m));
            var element = m is GenericInstanceMethod gm ? gm.ElementMethod : m;
            var found = type.GetMethods(flags).First(x => x.Name == m.Name && x.GetGenericArguments().Length == element.GenericParameters.Count && x.GetParameters().Length == m.Parameters.Count
                && (x.IsGenericMethodDefinition || Same(x.GetParameters(), m)));
            if (m is GenericInstanceMethod gim) found = found.MakeGenericMethod(gim.GenericArguments.Select(Resolve).ToArray());
            return found;
        }

        static bool Same(ParameterInfo[] ps, MethodReference m) =>
            ps.Length == m.Parameters.Count && ps.Zip(m.Parameters).All(z => z.Second.ParameterType.ContainsGenericParameter || z.First.ParameterType == Resolve(z.Second.ParameterType));
    }
}
