/*
 * Runs as a BepInEx preloader patcher with two jobs. Initialize passes every DLL under the plugins
 * folder to LegacyModRewriter and logs the ones it changes. Patch receives Assembly-CSharp. When
 * DunGen.dll is present in the managed folder, Patch adds type-forwarding entries that redirect
 * references to DunGen types in Assembly-CSharp to DunGen.dll. AddForwarder recurses so that
 * public nested types get entries chained under their parent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

// ---------------------------------------------------------------------------
//  BackroomsDunGenFix  -  BepInEx patcher
//
//   1. Assembly-CSharp.dll  - adds type forwarders to DunGen.dll so assemblies
//      that still reference the DunGen types in Assembly-CSharp resolve.
//   2. Plugins/**/*.dll     - rewrites the known wrapper mods: calls to the old
//      signatures of KillPlayer / HasLineOfSightToPosition / SpawnDeadBody /
//      DropAllHeldItemsAndSync and RagdollGrabbableObject.bodyID, and
//      re-registers their legacy NetworkBehaviour RPCs.
// ---------------------------------------------------------------------------

public static class BackroomsDunGenFixPatcher
{
    static readonly ManualLogSource Log = Logger.CreateLogSource("BackroomsDunGenFix");

    /// <summary>
    /// BepInEx hands each assembly named here to Patch before the game loads it.
    /// </summary>
    public static IEnumerable<string> TargetDLLs
    {
        get { return new[] { "Assembly-CSharp.dll" }; }
    }

    public static void Initialize()
    {
        string[] dlls = Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories);
        for (int i = 0; i < dlls.Length; i++)
        {
            string path = dlls[i];
            // A BadImageFormatException marks a file that is not a managed assembly, and it is
            // skipped silently. Any other error is logged and the loop moves on to the next file.
            try
            {
                // RewriteFile returns null for skipped or unchanged files, so only rewritten
                // assemblies are logged.
                string msg = LegacyModRewriter.RewriteFile(path, Paths.ManagedPath, Paths.BepInExAssemblyDirectory);
                if (msg != null) Log.LogInfo("Rewrote " + msg);
            }
            catch (BadImageFormatException) { }
            catch (Exception e) { Log.LogError("Failed to rewrite " + path + ": " + e); }
        }
    }

    public static void Patch(AssemblyDefinition assembly)
    {
        ModuleDefinition main = assembly.MainModule;

        string dungen = Path.Combine(Paths.ManagedPath, "DunGen.dll");
        if (!File.Exists(dungen))
        {
            Log.LogInfo("DunGen.dll not found in Managed folder - game is an older build, nothing to do.");
            return;
        }

        using (AssemblyDefinition src = AssemblyDefinition.ReadAssembly(dungen))
        {
            // This set holds the full names already defined or exported by Assembly-CSharp. No
            // top-level forwarder is added for them, so a type still defined there is not shadowed
            // and an existing forwarder is not duplicated.
            HashSet<string> existing = new HashSet<string>();
            foreach (TypeDefinition t in main.Types) existing.Add(t.FullName);
            foreach (ExportedType et in main.ExportedTypes) existing.Add(et.FullName);

            // Find an existing reference to DunGen in this module, or add one.
            AssemblyNameReference scope = null;
            foreach (AssemblyNameReference r in main.AssemblyReferences)
                if (r.Name == src.Name.Name) { scope = r; break; }
            if (scope == null)
            {
                scope = AssemblyNameReference.Parse(src.Name.FullName);
                main.AssemblyReferences.Add(scope);
            }

            int n = 0;
            foreach (TypeDefinition t in src.MainModule.Types)
            {
                // Only public top-level types are visited here; public nested types come from the
                // recursion in AddForwarder.
                if (!t.IsPublic || existing.Contains(t.FullName)) continue;
                AddForwarder(main, t, scope, null, ref n);
            }
            // The count includes nested entries: one public type with two public nested types adds
            // 3.
            Log.LogInfo("Forwarded " + n + " DunGen types from Assembly-CSharp to " + src.Name.Name + ".dll");
        }
    }

    static void AddForwarder(ModuleDefinition module, TypeDefinition type, IMetadataScope scope, ExportedType parent, ref int count)
    {
        // Top-level entries need a namespace; nested ones hang off the parent.
        ExportedType et = new ExportedType(
            parent == null ? type.Namespace : string.Empty, type.Name, module, scope);
        // Nested entries carry no forwarder flag; they resolve through the entry just created for
        // their parent.
        if (parent == null) et.IsForwarder = true;
        else et.DeclaringType = parent;
        module.ExportedTypes.Add(et);
        count++;
        foreach (TypeDefinition nested in type.NestedTypes)
            if (nested.IsNestedPublic) AddForwarder(module, nested, scope, et, ref count);
    }
}
