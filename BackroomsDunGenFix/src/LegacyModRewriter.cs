/*
 * Rewrites the IL of a fixed set of plugin assemblies so they match newer game signatures, then
 * saves them with a backup. RewriteFile filters by assembly name and by a marker resource, then
 * builds one Context that resolves the game types. It runs RewriteBody over every method body and
 * afterwards ConvertLegacyRpcs over every type. RewriteBody redirects old PlayerControllerB
 * overloads to longer ones by pushing the extra arguments, and it turns NetworkVariable access to
 * bodyID into plain field access. The file is written back only if some change was logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

public static class LegacyModRewriter
{
    // Embedded into every rewritten assembly so it is not rewritten again.
    public const string MarkerResource = "BackroomsDunGenFix.Rewritten.v1";

    // Wrapper assemblies to rewrite.
    public static readonly string[] TargetAssemblies = { "Backrooms", "RealBackroomsPatch", "ZaldaNix.RealBackroomsPatch" };

    /// <summary>
    /// The file is read into memory so that Cecil reads from the MemoryStream, which lets the same
    /// path be overwritten below and keeps the original bytes for the backup. Returns null when the
    /// assembly is not a target, already carries the marker, or needed no change.
    /// </summary>
    public static string RewriteFile(string path, string managedDir, string coreDir)
    {
        // Only the known wrapper assemblies are rewritten.
        using var resolver = new DefaultAssemblyResolver();
        // The game folder, the BepInEx core folder and the plugin's own folder are searched, so
        // Context can resolve Assembly-CSharp, UnityEngine.CoreModule and Unity.Netcode.Runtime.
        resolver.AddSearchDirectory(managedDir);
        resolver.AddSearchDirectory(coreDir);
        resolver.AddSearchDirectory(Path.GetDirectoryName(path));
        var bytes = File.ReadAllBytes(path);
        using (var ms = new MemoryStream(bytes))
        using (var asm = AssemblyDefinition.ReadAssembly(ms, new ReaderParameters { AssemblyResolver = resolver }))
        {
            if (Array.IndexOf(TargetAssemblies, asm.Name.Name) < 0) return null;
            var module = asm.MainModule;
            foreach (var r in module.Resources)
                if (r.Name == MarkerResource) return null;

            var ctx = new Context(module, resolver);

            var log = new List<string>();
            foreach (var type in module.GetTypes())
            {
                foreach (var m in type.Methods)
                {
                    if (!m.HasBody) continue;
                    int fixes = RewriteBody(ctx, m);
                    if (fixes > 0) log.Add(type.Name + "." + m.Name + " (" + fixes + ")");
                }
            }

            foreach (var type in module.GetTypes())
            {
                int n = ConvertLegacyRpcs(ctx, type);
                if (n > 0) log.Add(type.Name + ": " + n + " RPCs re-registered");
            }

            if (log.Count == 0) return null;

            // The marker is added only when something changed, so an untouched target is examined
            // again on the next launch, while a rewritten one is skipped by the check above.
            module.Resources.Add(new EmbeddedResource(MarkerResource, ManifestResourceAttributes.Private, new byte[] { 1 }));

            using (var outMs = new MemoryStream())
            {
                asm.Write(outMs);
                var dest = path + ".orig";
                // Because of the existence check, later rewrites do not replace the first backup
                // saved.
                if (!File.Exists(dest)) File.WriteAllBytes(dest, bytes);
                File.WriteAllBytes(path, outMs.ToArray());
            }
            return asm.Name.Name + ": " + string.Join(", ", log);
        }
    }

    /// <summary>
    /// Holds the module being rewritten and the game types it is patched against. A missing method
    /// makes PlayerMethod or Import throw MissingMethodException, which aborts the file before
    /// anything is written.
    /// </summary>
    class Context
    {
        public readonly ModuleDefinition Module;
        public readonly TypeDefinition Player, Ragdoll, Vector3, NetworkBehaviour;

        public Context(ModuleDefinition module, IAssemblyResolver resolver)
        {
            Module = module;
            var ac = resolver.Resolve(AssemblyNameReference.Parse("Assembly-CSharp")).MainModule;
            Player = ac.GetType("GameNetcodeStuff.PlayerControllerB");
            Ragdoll = ac.GetType("RagdollGrabbableObject");
            Vector3 = resolver.Resolve(AssemblyNameReference.Parse("UnityEngine.CoreModule")).MainModule.GetType("UnityEngine.Vector3");
            NetworkBehaviour = resolver.Resolve(AssemblyNameReference.Parse("Unity.Netcode.Runtime")).MainModule.GetType("Unity.Netcode.NetworkBehaviour");
        }

        public MethodReference PlayerMethod(string name, int paramCount)
        {
            foreach (var m in Player.Methods)
                if (m.Name == name && m.Parameters.Count == paramCount) return Module.ImportReference(m);
            throw new MissingMethodException("PlayerControllerB", name + "/" + paramCount);
        }

        /// <summary>
        /// Takes the first method with that name and ignores overloads.
        /// </summary>
        public MethodReference Import(TypeDefinition type, string name)
        {
            foreach (var m in type.Methods)
                if (m.Name == name) return Module.ImportReference(m);
            throw new MissingMethodException(type.FullName, name);
        }
    }

    static int RewriteBody(Context ctx, MethodDefinition method)
    {
        var body = method.Body;
        var il = body.GetILProcessor();
        // Expanding short opcode forms keeps inserted instructions from pushing a short branch out
        // of range; OptimizeMacros shortens them again at the end.
        body.SimplifyMacros();
        int fixes = 0;

        // This is a snapshot of the original instructions. Instructions inserted during the loop
        // are not in it, so they are never revisited and the indices used for the bodyID
        // look-ahead stay fixed.
        var ins = new List<Instruction>(body.Instructions);
        for (int i = 0; i < ins.Count; i++)
        {
            var x = ins[i];
            if ((x.OpCode == OpCodes.Call || x.OpCode == OpCodes.Callvirt) && x.Operand is MethodReference mr
                && mr.DeclaringType.FullName == "GameNetcodeStuff.PlayerControllerB")
            {
                int pc = mr.Parameters.Count;
                // Reusing the original opcode keeps call versus callvirt on the new overload.
                OpCode oc = x.OpCode;
                if (mr.Name == "DropAllHeldItemsAndSync" && pc == 0)
                {
                    x.Operand = ctx.PlayerMethod("DropAllHeldItemsAndSyncNonexact", 0);
                    fixes++;
                }
                else if (mr.Name == "KillPlayer" && pc == 4)
                {
                    // The old arguments are already on the stack, so the call becomes pushes of
                    // the missing trailing arguments followed by the longer overload. For example,
                    // KillPlayer with 4 arguments gains Vector3.zero and 0, giving 6.
                    Rewrite(il, x, il.Create(OpCodes.Call, ctx.Import(ctx.Vector3, "get_zero")),
                        il.Create(OpCodes.Ldc_I4_0), il.Create(oc, ctx.PlayerMethod("KillPlayer", 6)));
                    fixes++;
                }
                else if (mr.Name == "KillPlayer" && pc == 5)
                {
                    Rewrite(il, x, il.Create(OpCodes.Ldc_I4_0), il.Create(oc, ctx.PlayerMethod("KillPlayer", 6)));
                    fixes++;
                }
                else if (mr.Name == "HasLineOfSightToPosition" && pc == 4)
                {
                    Rewrite(il, x, il.Create(OpCodes.Ldc_I4_M1), il.Create(oc, ctx.PlayerMethod("HasLineOfSightToPosition", 5)));
                    fixes++;
                }
                else if (mr.Name == "SpawnDeadBody" && pc == 7)
                {
                    var v = new VariableDefinition(ctx.Module.ImportReference(ctx.Vector3));
                    body.Variables.Add(v); body.InitLocals = true;
                    // The seventh argument is popped into a new Vector3 local, null is pushed, and
                    // the local is reloaded. Null becomes the seventh argument and the old seventh
                    // moves to eighth.
                    Rewrite(il, x, il.Create(OpCodes.Stloc, v), il.Create(OpCodes.Ldnull), il.Create(OpCodes.Ldloc, v), il.Create(oc, ctx.PlayerMethod("SpawnDeadBody", 8)));
                    fixes++;
                }
                continue;
            }

            // RagdollGrabbableObject.bodyID: NetworkVariable<int> -> plain int.
            if (x.OpCode == OpCodes.Ldfld && x.Operand is FieldReference fr && fr.Name == "bodyID"
                && fr.DeclaringType.FullName == "RagdollGrabbableObject" && fr.FieldType is GenericInstanceType)
            {
                FieldReference plain = null;
                foreach (var f in ctx.Ragdoll.Fields)
                    if (f.Name == "bodyID") plain = ctx.Module.ImportReference(f);

                // Looks up to 12 original instructions ahead for the first NetworkVariable`1 call,
                // acts only on that one, and breaks after it either way.
                for (int j = i + 1; j < ins.Count && j <= i + 12; j++)
                {
                    var mc = ins[j].Operand as MethodReference;
                    if (mc == null || mc.DeclaringType.Name != "NetworkVariable`1") continue;
                    if (mc.Name == "set_Value")
                    {
                        // For example, ldarg.0; ldfld bodyID; ldc.i4 5; callvirt set_Value becomes
                        // ldarg.0; nop; ldc.i4 5; stfld bodyID. The object stays on the stack and
                        // the value goes straight into the int field.
                        x.OpCode = OpCodes.Nop; x.Operand = null;
                        ins[j].OpCode = OpCodes.Stfld; ins[j].Operand = plain;
                        fixes++;
                    }
                    else if (mc.Name == "get_Value" && j == i + 1)
                    {
                        // The getter is rewritten only when it directly follows the load; a
                        // get_Value further away is left unchanged.
                        x.Operand = plain;
                        ins[j].OpCode = OpCodes.Nop; ins[j].Operand = null;
                        fixes++;
                    }
                    break;
                }
            }
        }

        body.OptimizeMacros();
        return fixes;
    }

    /// <summary>
    /// The first replacement overwrites the original instruction in place, so branches and
    /// exception handlers that target it land on the start of the new sequence. The rest are
    /// chained after it in order.
    /// </summary>
    static void Rewrite(ILProcessor il, Instruction ins, params Instruction[] replacement)
    {
        ins.OpCode = replacement[0].OpCode;
        ins.Operand = replacement[0].Operand;
        Instruction cur = ins;
        for (int b = 1; b < replacement.Length; b++)
        {
            il.InsertAfter(cur, replacement[b]);
            cur = replacement[b];
        }
    }

    // Collects handlers stored into NetworkManager.__rpc_func_table by static
    // methods and registers them through an __initializeRpcs override.
    static int ConvertLegacyRpcs(Context ctx, TypeDefinition type)
    {
        // Skipping types that already declare __initializeRpcs means no type gets a second
        // initializer.
        if (type.BaseType == null) return 0;
        foreach (var m in type.Methods)
            if (m.Name == "__initializeRpcs") return 0;

        var found = new List<KeyValuePair<uint, MethodDefinition>>();
        foreach (var m in type.Methods)
        {
            if (!m.IsStatic || !m.HasBody) continue;
            var seq = m.Body.Instructions;
            // Matches ldsfld __rpc_func_table, then a constant hash, then any instruction, then
            // ldftn of the handler.
            for (int k = 0; k + 3 < seq.Count; k++)
            {
                if (seq[k].OpCode != OpCodes.Ldsfld || !(seq[k].Operand is FieldReference fr) || fr.Name != "__rpc_func_table"
                    || fr.DeclaringType.Name != "NetworkManager") continue;
                var hash = ConstInt(seq[k + 1]);
                var target = seq[k + 3].Operand as MethodReference;
                if (hash == null || seq[k + 3].OpCode != OpCodes.Ldftn || target == null) continue;
                // The cast keeps the bits, so -1 is stored as 4294967295 and emitted back as -1
                // below.
                found.Add(new KeyValuePair<uint, MethodDefinition>((uint)hash.Value, target.Resolve()));
            }
        }
        if (found.Count == 0) return 0;

        var module = ctx.Module;
        TypeDefinition handlerType = null;
        foreach (var nested in ctx.NetworkBehaviour.NestedTypes)
            if (nested.Name == "RpcReceiveHandler") handlerType = nested;

        var handlerCtor = ctx.Import(handlerType, ".ctor");
        var register = ctx.Import(ctx.NetworkBehaviour, "__registerRpc");
        var forward = new MethodReference("__initializeRpcs", module.TypeSystem.Void, type.BaseType) { HasThis = true };

        // The method is declared virtual without NewSlot, so it takes the slot of an inherited
        // virtual __initializeRpcs with the same signature.
        var initializer = new MethodDefinition("__initializeRpcs",
            MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.HideBySig, module.TypeSystem.Void);
        var il = initializer.Body.GetILProcessor();
        foreach (var kv in found)
        {
            // Each entry emits this.__registerRpc(hash, new RpcReceiveHandler(null, handler),
            // handler name); the null target with ldftn builds a delegate over the static handler.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldc_I4, (int)kv.Key);
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Ldftn, kv.Value);
            il.Emit(OpCodes.Newobj, handlerCtor);
            il.Emit(OpCodes.Ldstr, kv.Value.Name);
            il.Emit(OpCodes.Call, register);
        }
        il.Emit(OpCodes.Ldarg_0);
        // A non-virtual call through the direct base runs the nearest inherited implementation, so an
        // intermediate base's own RPCs are registered too, instead of recursing into this override.
        il.Emit(OpCodes.Call, forward);
        il.Emit(OpCodes.Ret);
        type.Methods.Add(initializer);
        return found.Count;
    }

    static int? ConstInt(Instruction ins)
    {
        // Only the ldc.i4 and ldc.i4.s forms are recognised; any other load returns null, and that
        // store is not collected.
        if (ins.OpCode == OpCodes.Ldc_I4) return (int)ins.Operand;
        if (ins.OpCode == OpCodes.Ldc_I4_S) return (sbyte)ins.Operand;
        return null;
    }
}
