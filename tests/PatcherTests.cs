/*
 * Builds old builds of a wrapper mod as assemblies with Mono.Cecil and checks what
 * BackroomsDunGenFixPatcher does with them and with the game's Assembly-CSharp. The first test
 * writes two copies of the same old build and runs Initialize twice. It checks that only the copy
 * named RealBackroomsPatch is rewritten, backed up and marked, that the second run leaves it
 * alone, and that the rewritten code runs against the current stub game. The second test runs the
 * preloader twice and resolves DunGen types through the patched Assembly-CSharp. It then patches a
 * fresh copy with DunGen.dll gone. Each test starts with LaidOut, so Paths points at its own
 * temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Unity.Netcode;
using Xunit;
using MethodAttributes = Mono.Cecil.MethodAttributes;
using TypeAttributes = Mono.Cecil.TypeAttributes;

public class PatcherTests
{
    /// <summary>
    /// Each call gets a folder name with a new GUID, so files left by another test are never seen.
    /// TakeLog runs once here so that the first log a test reads starts after the layout.
    /// </summary>
    private static void LaidOut()
    {
        Loader.LayOut(Path.Combine(Path.GetTempPath(), "BackroomsDunGenFix-" + Guid.NewGuid().ToString("N")));
        Game.TakeLog();
    }

    [Fact]
    public void RewritesOldBuildsOfTheWrapperModsOnce()
    {
        LaidOut();
        // The same old build goes under two names. Only RealBackroomsPatch is expected to change.
        // OtherMod, in a subfolder, must stay the same byte for byte.
        string mod = Path.Combine(Paths.PluginPath, "RealBackroomsPatch.dll");
        string other = Path.Combine(Paths.PluginPath, "Other", "OtherMod.dll");
        WriteOldBuild(mod, "RealBackroomsPatch");
        WriteOldBuild(other, "OtherMod");
        byte[] otherBytes = File.ReadAllBytes(other);
        // A .dll file that is not a readable assembly. Initialize has to pass over it without
        // logging "Failed".
        File.WriteAllBytes(Path.Combine(Paths.PluginPath, "native.dll"), new byte[] { 0x4D, 0x5A, 0, 0 });

        BackroomsDunGenFixPatcher.Initialize();
        string log = Game.TakeLog();
        // Catch holds the build's two old-game references, the four-argument KillPlayer and the
        // NetworkVariable read of bodyID, hence the "(2)". Base and Remote each register one RPC,
        // so each has one to re-register.
        Assert.Contains("[Info: BackroomsDunGenFix] Rewrote RealBackroomsPatch: Remote.Catch (2), Base: 1 RPCs re-registered, Remote: 1 RPCs re-registered", log);
        Assert.DoesNotContain("Failed", log);
        // The untouched build is kept beside the mod as ".orig". The rewritten file carries the
        // marker resource.
        Assert.True(File.Exists(mod + ".orig"));
        using (AssemblyDefinition rewritten = AssemblyDefinition.ReadAssembly(mod))
            Assert.Contains(rewritten.MainModule.Resources, r => r.Name == LegacyModRewriter.MarkerResource);
        byte[] rewrittenBytes = File.ReadAllBytes(mod);
        // A second run must find the marker and write nothing, so the bytes stay equal.
        BackroomsDunGenFixPatcher.Initialize();
        Assert.Equal(rewrittenBytes, File.ReadAllBytes(mod));
        Assert.Equal(otherBytes, File.ReadAllBytes(other));
        Assert.False(File.Exists(other + ".orig"));

        // The rewritten build runs against the game as it is now.
        Type remote = Assembly.LoadFrom(mod).GetType("OldMod.Remote");
        PlayerControllerB me = Round.Start(UnityEngine.Vector3.zero);
        RagdollGrabbableObject body = new UnityEngine.GameObject("body").AddComponent<RagdollGrabbableObject>();
        body.bodyID = 7;
        // The old code pushes 1, 1, 0 for spawnBody, causeOfDeath and deathAnimation. With Unknown
        // = 0, the 1 becomes Strangulation. The 7 comes back through the bodyID int field of the
        // stub, not a NetworkVariable.
        Assert.Equal(7, remote.GetMethod("Catch").Invoke(null, new object[] { me, body }));
        Assert.True(me.isPlayerDead);
        Assert.Equal(CauseOfDeath.Strangulation, me.causeOfDeath);

        UnityEngine.GameObject spawned = new UnityEngine.GameObject("remote");
        // AddComponent runs Awake at once, and Spawn follows. The handler table must then hold
        // both the hash inherited from Base (4241) and Remote's own (4242).
        NetworkBehaviour behaviour = (NetworkBehaviour)spawned.AddComponent(remote);
        spawned.AddComponent<NetworkObject>().Spawn();
        Assert.Equal(new uint[] { 4241, 4242 }, behaviour.RpcHandlers.Keys.OrderBy(k => k));
    }

    /// <summary>
    /// A wrapper mod built against the old game: KillPlayer with 4 arguments, bodyID as a
    /// NetworkVariable, and RPCs registered through NetworkManager.__rpc_func_table.
    /// </summary>
    private static void WriteOldBuild(string path, string name)
    {
        // A Dll module with no entry point, versioned 1.0, named the same as its file.
        AssemblyDefinition assembly = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition(name, new Version(1, 0)), name, ModuleKind.Dll);
        ModuleDefinition m = assembly.MainModule;
        TypeReference player = m.ImportReference(typeof(PlayerControllerB));
        TypeReference ragdoll = m.ImportReference(typeof(RagdollGrabbableObject));
        TypeReference behaviour = m.ImportReference(typeof(NetworkBehaviour));

        // KillPlayer is referenced with only four parameters: Vector3, bool, CauseOfDeath and int.
        // The PlayerControllerB in the stubs has no such overload, so the reference only resolves
        // after the rewrite.
        MethodReference kill = new MethodReference("KillPlayer", m.TypeSystem.Void, player) { HasThis = true };
        foreach (Type p in new[] { typeof(UnityEngine.Vector3), typeof(bool), typeof(CauseOfDeath), typeof(int) })
            kill.Parameters.Add(new ParameterDefinition(m.ImportReference(p)));
        // NetworkVariable`1 is written by hand in NetworkBehaviour's assembly scope, with one
        // generic parameter T. MakeGenericInstanceType then closes it over int.
        TypeReference variable = new TypeReference("Unity.Netcode", "NetworkVariable`1", m, behaviour.Scope);
        variable.GenericParameters.Add(new GenericParameter("T", variable));
        GenericInstanceType intVariable = variable.MakeGenericInstanceType(m.TypeSystem.Int32);
        // get_Value is declared as returning T, the open parameter, on the closed
        // NetworkVariable<int>, in the form a compiler writes for a member of a generic instance.
        MethodReference getValue = new MethodReference("get_Value", variable.GenericParameters[0], intVariable) { HasThis = true };

        // Remote derives from a network class of the mod's own, with RPCs of its own.
        TypeDefinition type = NetworkType(m, "Remote", NetworkType(m, "Base", behaviour, 4241), 4242);
        MethodDefinition catchPlayer = Method(type, "Catch", MethodAttributes.Public | MethodAttributes.Static, m.TypeSystem.Int32, player, ragdoll);
        // Pushes the player, then Vector3.up, 1, 1 and 0, and calls KillPlayer. It then loads
        // bodyID from the ragdoll as NetworkVariable<int> and returns its get_Value.
        Emit(catchPlayer, OpCodes.Ldarg_0, OpCodes.Call, m.ImportReference(typeof(UnityEngine.Vector3).GetProperty("up").GetGetMethod()),
            OpCodes.Ldc_I4_1, OpCodes.Ldc_I4_1, OpCodes.Ldc_I4_0, OpCodes.Callvirt, kill,
            OpCodes.Ldarg_1, OpCodes.Ldfld, new FieldReference("bodyID", intVariable, ragdoll), OpCodes.Callvirt, getValue, OpCodes.Ret);

        Directory.CreateDirectory(Path.GetDirectoryName(path));
        assembly.Write(path);
    }

    /// <summary>
    /// A network class of the old build whose static Handler is registered under the hash through
    /// NetworkManager.__rpc_func_table.
    /// </summary>
    private static TypeDefinition NetworkType(ModuleDefinition m, string name, TypeReference parent, int hash)
    {
        TypeReference manager = m.ImportReference(typeof(NetworkManager));
        TypeReference behaviour = m.ImportReference(typeof(NetworkBehaviour));
        TypeDefinition type = new TypeDefinition("OldMod", name, TypeAttributes.Public | TypeAttributes.Class, parent);
        m.Types.Add(type);
        MethodDefinition ctor = Method(type, ".ctor", MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, m.TypeSystem.Void);
        // The constructor only calls the parent's parameterless constructor. AddComponent then
        // builds the type through Activator.
        Emit(ctor, OpCodes.Ldarg_0, OpCodes.Call, new MethodReference(".ctor", m.TypeSystem.Void, parent) { HasThis = true }, OpCodes.Ret);

        // Handler takes a NetworkBehaviour and a FastBufferReader and does nothing. Only its
        // registration matters to the patcher.
        MethodDefinition handler = Method(type, "Handler", MethodAttributes.Private | MethodAttributes.Static, m.TypeSystem.Void, behaviour, m.ImportReference(typeof(FastBufferReader)));
        Emit(handler, OpCodes.Ret);
        // RpcReceiveHandler is referenced as a type nested in NetworkManager, in NetworkManager's
        // scope. It is written by hand rather than imported.
        TypeReference oldHandler = new TypeReference("", "RpcReceiveHandler", m, manager.Scope) { DeclaringType = manager };
        TypeReference dictionary = m.ImportReference(typeof(Dictionary<,>));
        GenericInstanceType table = dictionary.MakeGenericInstanceType(m.TypeSystem.UInt32, oldHandler);
        // Every delegate constructor takes a target object and a function pointer. The
        // ldnull/ldftn pair in the emitted code below supplies both.
        MethodReference handlerCtor = new MethodReference(".ctor", m.TypeSystem.Void, oldHandler) { HasThis = true };
        handlerCtor.Parameters.Add(new ParameterDefinition(m.TypeSystem.Object));
        handlerCtor.Parameters.Add(new ParameterDefinition(m.TypeSystem.IntPtr));
        // Add's parameters point at Dictionary's open generic parameters, not at uint and the
        // handler, so the reference matches what a compiler emits.
        MethodReference add = new MethodReference("Add", m.TypeSystem.Void, table) { HasThis = true };
        add.Parameters.Add(new ParameterDefinition(dictionary.GenericParameters[0]));
        add.Parameters.Add(new ParameterDefinition(dictionary.GenericParameters[1]));
        // MethodAttributes.Assembly makes the method internal. Its name ends with the type's name,
        // for example InitializeRPCS_Remote.
        MethodDefinition register = Method(type, "InitializeRPCS_" + name, MethodAttributes.Assembly | MethodAttributes.Static, m.TypeSystem.Void);
        // Pushes the static table and the hash. It then builds the delegate from a null target and
        // Handler's pointer, and calls Add.
        Emit(register, OpCodes.Ldsfld, new FieldReference("__rpc_func_table", table, manager), OpCodes.Ldc_I4, hash,
            OpCodes.Ldnull, OpCodes.Ldftn, handler, OpCodes.Newobj, handlerCtor, OpCodes.Callvirt, add, OpCodes.Ret);
        return type;
    }

    private static MethodDefinition Method(TypeDefinition type, string name, MethodAttributes attributes, TypeReference returns, params TypeReference[] parameters)
    {
        // HideBySig is added to every method made here.
        MethodDefinition method = new MethodDefinition(name, attributes | MethodAttributes.HideBySig, returns);
        foreach (TypeReference p in parameters) method.Parameters.Add(new ParameterDefinition(p));
        type.Methods.Add(method);
        return method;
    }

    /// <summary>Emits opcodes, each followed by its operand when it takes one.</summary>
    private static void Emit(MethodDefinition method, params object[] code)
    {
        ILProcessor il = method.Body.GetILProcessor();
        for (int i = 0; i < code.Length; i++)
        {
            // Opcodes and operands alternate in one array. For (Ldarg_0, Call, mr, Ret), index 0
            // has no operand, Call moves i to 2 and takes mr, and index 3 is Ret. Ldftn takes a
            // MethodDefinition through the MethodReference branch. Any operand that is not an int,
            // MethodReference or FieldReference fails the cast.
            OpCode op = (OpCode)code[i];
            if (op.OperandType == OperandType.InlineNone) il.Emit(op);
            else if (code[++i] is int n) il.Emit(op, n);
            else if (code[i] is MethodReference mr) il.Emit(op, mr);
            else il.Emit(op, (FieldReference)code[i]);
        }
    }

    [Fact]
    public void ForwardsEachPublicDunGenTypeFromAssemblyCSharpOnce()
    {
        LaidOut();
        // The first preloader run must forward four public DunGen types.
        Loader.RunPreloader();
        Assert.Contains("Forwarded 4 DunGen types from Assembly-CSharp to DunGen.dll", Game.TakeLog());
        using DefaultAssemblyResolver resolver = new DefaultAssemblyResolver();
        // Only Managed/: the test's own folder holds the unpatched Assembly-CSharp.
        resolver.RemoveSearchDirectory(".");
        resolver.RemoveSearchDirectory("bin");
        resolver.AddSearchDirectory(Paths.ManagedPath);
        // The probe module references Assembly-CSharp, so resolving its types has to go through
        // the forwarders to reach DunGen.
        ModuleDefinition probe = ModuleDefinition.CreateModule("Probe", new ModuleParameters { AssemblyResolver = resolver, Kind = ModuleKind.Dll });
        AssemblyNameReference game = AssemblyNameReference.Parse("Assembly-CSharp");
        TypeReference generator = new TypeReference("DunGen", "DungeonGenerator", probe, game);
        // GenerationStatus is nested in DungeonGenerator, so a nested type has to resolve through
        // the forwarders too.
        TypeReference status = new TypeReference("", "GenerationStatus", probe, game) { DeclaringType = generator };
        Assert.Equal("DunGen", generator.Resolve().Module.Assembly.Name.Name);
        Assert.Equal("DunGen", status.Resolve().Module.Assembly.Name.Name);

        // A second run adds no forwarders, and the patched file still exports exactly four types,
        // with none duplicated.
        Loader.RunPreloader();
        Assert.Contains("Forwarded 0 DunGen types", Game.TakeLog());
        using (AssemblyDefinition patched = AssemblyDefinition.ReadAssembly(Path.Combine(Paths.ManagedPath, "Assembly-CSharp.dll")))
            Assert.Equal(4, patched.MainModule.ExportedTypes.Count);

        File.Delete(Path.Combine(Paths.ManagedPath, "DunGen.dll"));
        // A fresh, unpatched Assembly-CSharp from the test folder is patched with no DunGen.dll in
        // Managed. It must gain no exported types and log that the file was not found.
        using (AssemblyDefinition fresh = AssemblyDefinition.ReadAssembly(Path.Combine(AppContext.BaseDirectory, "Assembly-CSharp.dll")))
        {
            BackroomsDunGenFixPatcher.Patch(fresh);
            Assert.Empty(fresh.MainModule.ExportedTypes);
        }
        Assert.Contains("DunGen.dll not found in Managed folder", Game.TakeLog());
    }
}
