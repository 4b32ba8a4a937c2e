/*
 * Patches the game's managed assemblies in place with Mono.Cecil. Each assembly is always read
 * from a ".orig" backup, which is made on first use, so every run starts from unmodified IL and
 * patches never stack. PatchGameAssemblies loads Assembly-CSharp.dll from that backup into memory,
 * adds a SyleNia.Runtime assembly reference, and runs every patch step against the same
 * ModuleDefinition. It then writes to a ".patched" temp file and moves that over the original. The
 * steps work in three ways: they insert calls into existing methods, replace whole bodies with
 * newly emitted IL, or splice single instructions. MKGlowSystem.dll then goes through the same
 * backup, load, patch and write cycle on its own.
 */
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace SyleNia
{
    /// <summary>
    /// Rewrites the game's managed Assembly-CSharp.dll at build time:
    ///   1. Redirects all type references from namespace "UnityEngine.PS4" → "SyleNia.Runtime".
    ///   2. Hooks Bootstrapper.Awake() & Bootstrapper.OnApplicationQuit() to our runtime's entry and exit.
    ///   3. Rewrites InputManager.Update() to read hybrid input.
    ///   4. Redirects TitleUI / TitlePanelPS4 start and pad detection to SyleNia.Runtime.HybridInput.
    ///   5. Lets the trophy validation loop pass by reporting no pending missions.
    /// </summary>
    public static class AssemblyPatcher
    {
        /// <summary>
        /// managedDir must contain Assembly-CSharp.dll, or a FileNotFoundException is thrown before
        /// anything is touched. Assembly-CSharp.dll is fully written and moved before
        /// MKGlowSystem.dll is opened, so a failure in the MKGlow step leaves the main patch in
        /// place.
        /// </summary>
        public static void PatchGameAssemblies(string managedDir)
        {
            string origPath = Path.Combine(managedDir, "Assembly-CSharp.dll");
            if (!File.Exists(origPath))
                throw new FileNotFoundException("Assembly-CSharp.dll not found in " + managedDir);

            // Lets Cecil resolve the game's referenced assemblies (UnityEngine and others) from
            // the same folder when it resolves members or writes the image.
            DefaultAssemblyResolver resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(managedDir);

            // The backup is only created when absent and is never refreshed. If
            // Assembly-CSharp.dll is later replaced while the .orig file exists, patching still
            // starts from the older backup.
            string backupPath = origPath + ".orig";
            if (!File.Exists(backupPath))
                File.Copy(origPath, backupPath);

            // Load from the untouched backup so we can apply idempotent patches repeatedly.
            ReaderParameters rp = new ReaderParameters
            {
                AssemblyResolver = resolver,
                ReadWrite = false,
                InMemory = true,
            };

            // Reading the backup into a byte array and a MemoryStream, together with InMemory,
            // keeps no file handle open on disk, so the original path can be overwritten further
            // down.
            byte[] origBytes = File.ReadAllBytes(backupPath);
            using MemoryStream origStream = new MemoryStream(origBytes);

            // Disposed when the method returns, after the MKGlow step has also run.
            using var asm = AssemblyDefinition.ReadAssembly(origStream, rp);
            var mod = asm.MainModule;

            // Inject a reference to SyleNia.Runtime so we can call into it from IL.
            var runtimeRef = mod.AssemblyReferences.FirstOrDefault(r => r.Name == "SyleNia.Runtime");
            // Reuses an existing reference only if the unpatched assembly already names
            // SyleNia.Runtime; otherwise it adds a new one. Every later TypeReference into the
            // runtime is scoped to this object.
            if (runtimeRef == null)
            {
                runtimeRef = new AssemblyNameReference("SyleNia.Runtime", new Version(1, 0, 0, 0));
                mod.AssemblyReferences.Add(runtimeRef);
            }

            // ------------------------------------------------------------------
            // Retarget every member reference rooted at UnityEngine.PS4 → runtimeRef.
            // ------------------------------------------------------------------
            RedirectPs4TypeReferences(mod, runtimeRef);

            // ------------------------------------------------------------------
            // Patch Bootstrapper.Awake()
            // ------------------------------------------------------------------
            PatchBootstrapperAwake(mod, runtimeRef);

            // ------------------------------------------------------------------
            // Patch Bootstrapper.OnApplicationQuit()
            // ------------------------------------------------------------------
            PatchBootstrapperQuit(mod, runtimeRef);

            // ------------------------------------------------------------------
            // Replace InputManager.Update()
            // ------------------------------------------------------------------
            PatchInputManagerUpdate(mod, runtimeRef);

            // ------------------------------------------------------------------
            // Patch TitleUI.IsPadStart + TitlePanelPS4.OnAssignJoystick
            // ------------------------------------------------------------------
            PatchTitleInput(mod, runtimeRef);

            // ------------------------------------------------------------------
            // Patch trophy state validation
            // ------------------------------------------------------------------
            PatchTrophySafety(mod);

            // Write to a temp path, then overwrite the original so downstream tooling
            // sees the patched image at its canonical location.
            string tempOut = origPath + ".patched";
            // Writing to a side file first means a failed Write leaves Assembly-CSharp.dll as it
            // was.
            asm.Write(tempOut);
            File.Move(tempOut, origPath, overwrite: true);

            // ------------------------------------------------------------------
            // MKGlowSystem.dll patch — disable MKGlow bloom post-process.
            // OnEnable is forced to disable the MKGlow component right away (no
            // bloom) and OnRenderImage just blits the source to the destination.
            // ------------------------------------------------------------------
            PatchMkGlowAssembly(managedDir);
        }

        /// <summary>
        /// Optional step. It returns without writing when the DLL or the MKGlowSystem.MKGlow type
        /// is missing, which leaves the file on disk untouched.
        /// </summary>
        private static void PatchMkGlowAssembly(string managedDir)
        {
            string origPath = Path.Combine(managedDir, "MKGlowSystem.dll");
            if (!File.Exists(origPath))
                return;

            DefaultAssemblyResolver resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(managedDir);

            // Same backup rule as the main assembly: created once, then always read from instead
            // of the live file.
            string backupPath = origPath + ".orig";
            if (!File.Exists(backupPath))
                File.Copy(origPath, backupPath);

            ReaderParameters rp = new ReaderParameters
            {
                AssemblyResolver = resolver,
                ReadWrite = false,
                InMemory = true,
            };

            byte[] origBytes = File.ReadAllBytes(backupPath);
            using MemoryStream origStream = new MemoryStream(origBytes);

            using var asm = AssemblyDefinition.ReadAssembly(origStream, rp);
            var mod = asm.MainModule;

            // MKGlow : MonoBehaviour — OnRenderImage already exists in the assembly,
            // so we *replace* its body with a plain Graphics.Blit of source to
            // destination so the frame still renders.
            var glowType = mod.GetType("MKGlowSystem.MKGlow");
            if (glowType == null)
                return;

            // Find OnRenderImage and OnEnable.
            var onRenderImage = glowType.Methods.FirstOrDefault(m => m.Name == "OnRenderImage");
            var onEnable = glowType.Methods.FirstOrDefault(m => m.Name == "OnEnable");
            // The get_enabled reference is taken from OnRenderImage's existing IL only to borrow
            // its declaring type for building set_enabled. If OnRenderImage is missing or never
            // calls get_enabled, this is null and OnEnable is left unpatched.
            MethodReference? getEnabled = onRenderImage?.Body.Instructions
                .Select(i => i.Operand)
                .OfType<MethodReference>()
                .FirstOrDefault(m => m.Name == "get_enabled");

            // Patch OnEnable to force MKGlow.enabled = false right away.
            if (onEnable != null && getEnabled != null)
            {
                // Hand-built instance setter: void return, one bool parameter, on the same
                // declaring type as get_enabled.
                var setEnabled = new MethodReference("set_enabled", mod.TypeSystem.Void, getEnabled.DeclaringType)
                {
                    HasThis = true,
                };
                setEnabled.Parameters.Add(new ParameterDefinition(mod.TypeSystem.Boolean));

                // Locals and exception handlers are cleared along with the instructions because
                // they would otherwise refer to instructions no longer in the body.
                onEnable.Body.Instructions.Clear();
                onEnable.Body.Variables.Clear();
                onEnable.Body.ExceptionHandlers.Clear();
                var ilProc = onEnable.Body.GetILProcessor();
                // Emits this.enabled = false; return. The component turns itself off as soon as it
                // is enabled.
                ilProc.Append(ilProc.Create(OpCodes.Ldarg_0));
                ilProc.Append(ilProc.Create(OpCodes.Ldc_I4_0));
                ilProc.Append(ilProc.Create(OpCodes.Call, setEnabled));
                ilProc.Append(ilProc.Create(OpCodes.Ret));
            }

            // Patch OnRenderImage to simply pass source through with a single Blit.
            if (onRenderImage != null)
            {
                // Find the 2-argument Graphics.Blit reference already used by the module.
                var blitRef = mod.GetMemberReferences()
                    .OfType<MethodReference>()
                    .FirstOrDefault(m => m.Name == "Blit" && m.DeclaringType.FullName == "UnityEngine.Graphics" && m.Parameters.Count == 2);

                // A two-parameter Blit overload has to be referenced somewhere in the module
                // already. If none is found, OnRenderImage keeps its original body.
                if (blitRef != null)
                {
                    onRenderImage.Body.Instructions.Clear();
                    onRenderImage.Body.Variables.Clear();
                    onRenderImage.Body.ExceptionHandlers.Clear();
                    var ilProc = onRenderImage.Body.GetILProcessor();
                    // Blit pass-through: Graphics.Blit(source /*arg1*/, destination /*arg2*/)
                    ilProc.Append(ilProc.Create(OpCodes.Ldarg_1));
                    ilProc.Append(ilProc.Create(OpCodes.Ldarg_2));
                    ilProc.Append(ilProc.Create(OpCodes.Call, blitRef));
                    ilProc.Append(ilProc.Create(OpCodes.Ret));
                }
            }

            // Written and moved the same way as Assembly-CSharp.dll, so a failed Write leaves the
            // original in place.
            string tempOut = origPath + ".patched";
            asm.Write(tempOut);
            File.Move(tempOut, origPath, overwrite: true);
        }

        /// <summary>
        /// Returns the number of references it changed; PatchGameAssemblies ignores that count.
        /// Only the assembly scope is changed, and namespace and name stay the same, so
        /// SyleNia.Runtime has to define types with the same full names.
        /// </summary>
        private static int RedirectPs4TypeReferences(ModuleDefinition mod, AssemblyNameReference runtimeRef)
        {
            int changes = 0;
            foreach (var tr in mod.GetTypeReferences())
            {
                // Walk up to the root scope.
                TypeReference? root = tr;
                // A nested type reference takes its scope from its outermost declaring type. For
                // example, UnityEngine.PS4.Foo/Bar walks up to Foo, and Foo's scope is the one
                // that gets replaced.
                while (root.DeclaringType != null)
                    root = root.DeclaringType;

                // Matches the namespace exactly, so sub-namespaces of UnityEngine.PS4 are not
                // redirected. A root reached through several nested references is counted once per
                // reference.
                if (root.Namespace == "UnityEngine.PS4")
                {
                    // Replace the scope — SyleNia.Runtime has type-exact forwarding stubs.
                    root.Scope = runtimeRef;
                    changes++;
                }
            }
            return changes;
        }

        /// <summary>
        /// Throws if Elen.Bootstrapper or its Awake is missing, which aborts the whole patch before
        /// anything is written.
        /// </summary>
        private static void PatchBootstrapperAwake(ModuleDefinition mod, AssemblyNameReference runtimeRef)
        {
            var bootstrapper = mod.GetType("Elen.Bootstrapper");
            if (bootstrapper == null)
                throw new InvalidOperationException("Type Elen.Bootstrapper not found.");

            var awake = bootstrapper.Methods.FirstOrDefault(m => m.Name == "Awake");
            if (awake == null)
                throw new InvalidOperationException("Elen.Bootstrapper.Awake not found.");

            // Static void RuntimeBootstrap.Initialize() in SyleNia.Runtime, built by name; it is
            // only checked when the game loads the patched assembly.
            var rtType = new TypeReference("SyleNia.Runtime", "RuntimeBootstrap", mod, runtimeRef);
            var initRef = new MethodReference("Initialize", mod.TypeSystem.Void, rtType)
            {
                HasThis = false,
            };

            // Idempotency: skip if already injected.
            bool already = awake.Body.Instructions.Any(i =>
                i.OpCode == OpCodes.Call &&
                i.Operand is MethodReference mr &&
                mr.Name == "Initialize" &&
                mr.DeclaringType.Name == "RuntimeBootstrap");
            // Because the module always comes from the backup, this matches only when the
            // unpatched Awake already calls Initialize.
            if (already)
                return;

            var il = awake.Body.GetILProcessor();
            // Inserting before the old first instruction places the call at entry. Branches that
            // targeted that instruction still point at it, so only the entry path runs Initialize.
            var first = awake.Body.Instructions[0];
            il.InsertBefore(first, il.Create(OpCodes.Call, initRef));
        }

        /// <summary>
        /// A missing Bootstrapper throws, but a missing OnApplicationQuit is skipped silently.
        /// </summary>
        private static void PatchBootstrapperQuit(ModuleDefinition mod, AssemblyNameReference runtimeRef)
        {
            var bootstrapper = mod.GetType("Elen.Bootstrapper")
                ?? throw new InvalidOperationException("Type Elen.Bootstrapper not found.");
            var quit = bootstrapper.Methods.FirstOrDefault(m => m.Name == "OnApplicationQuit");
            if (quit == null)
                return;

            // Idempotency
            bool already = quit.Body.Instructions.Any(i =>
                i.OpCode == OpCodes.Call &&
                i.Operand is MethodReference mr &&
                mr.Name == "FlushAndCleanExit" &&
                mr.DeclaringType.Name == "RuntimeBootstrap");
            if (already)
                return;

            var rtType = new TypeReference("SyleNia.Runtime", "RuntimeBootstrap", mod, runtimeRef);
            var flushRef = new MethodReference("FlushAndCleanExit", mod.TypeSystem.Void, rtType)
            {
                HasThis = false,
            };

            // Turn every `ret` into a call to FlushAndCleanExit followed by a new `ret`.
            var il = quit.Body.GetILProcessor();
            // Each ret is turned into the call in place instead of inserting before it, so
            // branches that targeted the ret now land on the call and every exit path runs
            // FlushAndCleanExit. For example, a body with two rets gains two instructions, ending
            // as two call/ret pairs.
            for (int i = 0; i < quit.Body.Instructions.Count; i++)
            {
                var instr = quit.Body.Instructions[i];
                if (instr.OpCode == OpCodes.Ret)
                {
                    instr.OpCode = OpCodes.Call;
                    instr.Operand = flushRef;
                    var ret = il.Create(OpCodes.Ret);
                    il.InsertAfter(instr, ret);
                    // Skips the ret just inserted; without this the loop would reach it next and
                    // keep rewriting forever.
                    i++;
                }
            }
        }

        /// <summary>
        /// Discards Update's original body and emits one that sorts the game state into a mode
        /// number, then hands both pressed-state arrays and that mode to HybridInput.UpdateInputEx.
        /// Every type, field and method looked up here must exist, since First throws when nothing
        /// matches.
        /// </summary>
        private static void PatchInputManagerUpdate(ModuleDefinition mod, AssemblyNameReference runtimeRef)
        {
            var input = mod.GetType("Elen.InputManager")
                ?? throw new InvalidOperationException("Type Elen.InputManager not found.");

            var update = input.Methods.FirstOrDefault(m => m.Name == "Update")
                ?? throw new InvalidOperationException("Elen.InputManager.Update not found.");

            // Resolve field references on the declaring type.
            var currPressed = input.Fields.First(f => f.Name == "m_curr_pressed");
            var prevPressed = input.Fields.First(f => f.Name == "m_prev_pressed");

            // GameSystem helpers — resolve from the game's own assembly.
            var gs = mod.GetType("Elen.GameSystem");
            var gsGet      = gs.Methods.First(m => m.Name == "Get" && m.IsStatic);
            var gsReady    = gs.Methods.First(m => m.Name == "get_Ready");
            var gsPause    = gs.Methods.First(m => m.Name == "get_Pause");
            var gsScene    = gs.Methods.First(m => m.Name == "get_EventScene");
            var gsGui      = gs.Methods.First(m => m.Name == "get_GUI");
            var guiEvent   = mod.GetType("Elen.uGUISystem").Methods.First(m => m.Name == "get_Event");
            var sceneActive= mod.GetType("Elen.EventSceneSystem").Methods.First(m => m.Name == "IsActived");

            // Unity.Object.op_Inequality(Object, Object) → bool.
            // Resolve from the module's existing references (they come from UnityEngine — forwarded).
            var opInequality = mod.GetMemberReferences().OfType<MethodReference>().First(m =>
                m.Name == "op_Inequality" && m.DeclaringType.FullName == "UnityEngine.Object");
            // UnityEngine.GameObject::get_activeSelf
            var getActiveSelf = mod.GetMemberReferences().OfType<MethodReference>().First(m =>
                m.Name == "get_activeSelf" && m.DeclaringType.FullName == "UnityEngine.GameObject");

            // Rt method
            var rtType = new TypeReference("SyleNia.Runtime", "HybridInput", mod, runtimeRef);
            var rtUpdate = new MethodReference("UpdateInputEx", mod.TypeSystem.Void, rtType)
            {
                HasThis = false
            };
            // The signature built here is static void UpdateInputEx(bool[], bool[], int), and it
            // has to match the runtime's method exactly for the call to bind.
            rtUpdate.Parameters.Add(new ParameterDefinition(new ArrayType(mod.TypeSystem.Boolean)));
            rtUpdate.Parameters.Add(new ParameterDefinition(new ArrayType(mod.TypeSystem.Boolean)));
            rtUpdate.Parameters.Add(new ParameterDefinition(mod.TypeSystem.Int32));

            // Body replacement: we always patch from the backup, so earlier patches are not stacked.
            update.Body.Instructions.Clear();
            update.Body.Variables.Clear();
            update.Body.ExceptionHandlers.Clear();
            // With InitLocals set, the mode local starts at 0. The null-Get and not-Ready branches
            // jump straight to the call without storing anything, which relies on that 0.
            update.Body.InitLocals = true;

            // The only local in the new body, so Stloc_0 and Ldloc_0 below always refer to it.
            var modeVar = new VariableDefinition(mod.TypeSystem.Int32);
            update.Body.Variables.Add(modeVar);

            // Mode classification:
            //   if (Get == null || !Get.Ready) mode = 0;
            //   else if (Get.Pause) mode = 2;
            //   else if (!Get.EventScene.IsActived) mode = 1;
            //   else {
            //       mode = 4;
            //       if (Get.GUI != null && Get.GUI.Event != null && Get.GUI.Event.activeSelf) mode = 3;
            //   }
            //   HybridInput.UpdateInputEx(m_curr_pressed, m_prev_pressed, mode);

            var il = update.Body.GetILProcessor();
            // These three instructions are created early so branches can target them, and are
            // appended later at their places in the sequence. callRuntime is the Ldarg_0 that
            // loads this for the first field read.
            var checkScene  = il.Create(OpCodes.Call, gsGet);
            var sceneMode   = il.Create(OpCodes.Ldc_I4_4);
            var callRuntime = il.Create(OpCodes.Ldarg_0);

            // Get != null
            il.Append(il.Create(OpCodes.Call, gsGet));
            il.Append(il.Create(OpCodes.Ldnull));
            il.Append(il.Create(OpCodes.Call, opInequality));
            // Both branches in this block consume their operand and leave the stack empty, so the
            // jump to callRuntime arrives with mode still 0.
            il.Append(il.Create(OpCodes.Brfalse, callRuntime));

            // Get.Ready
            il.Append(il.Create(OpCodes.Call, gsGet));
            il.Append(il.Create(OpCodes.Callvirt, gsReady));
            il.Append(il.Create(OpCodes.Brfalse, callRuntime));

            // Get.Pause → mode = 2
            il.Append(il.Create(OpCodes.Call, gsGet));
            il.Append(il.Create(OpCodes.Callvirt, gsPause));
            // A false Pause jumps to checkScene, which begins by calling Get again because the
            // earlier results were consumed by the branches.
            il.Append(il.Create(OpCodes.Brfalse, checkScene));
            il.Append(il.Create(OpCodes.Ldc_I4_2));
            il.Append(il.Create(OpCodes.Stloc_0));
            il.Append(il.Create(OpCodes.Br, callRuntime));

            // Get.EventScene.IsActived, otherwise mode = 1
            il.Append(checkScene);
            il.Append(il.Create(OpCodes.Callvirt, gsScene));
            il.Append(il.Create(OpCodes.Callvirt, sceneActive));
            // Scene active jumps to sceneMode; otherwise mode 1 is stored and control jumps to the
            // call.
            il.Append(il.Create(OpCodes.Brtrue, sceneMode));
            il.Append(il.Create(OpCodes.Ldc_I4_1));
            il.Append(il.Create(OpCodes.Stloc_0));
            il.Append(il.Create(OpCodes.Br, callRuntime));

            // Active scene → mode = 4
            il.Append(sceneMode);
            // Mode 4 is stored first and is only overwritten with 3 if all three GUI checks below
            // pass. For example, GUI and Event both non-null but Event inactive leaves mode at 4.
            il.Append(il.Create(OpCodes.Stloc_0));

            // GUI event shown → mode = 3
            il.Append(il.Create(OpCodes.Call, gsGet));
            il.Append(il.Create(OpCodes.Callvirt, gsGui));
            // The GUI object is tested with a plain null branch. Only the Event object goes
            // through Unity's op_Inequality.
            il.Append(il.Create(OpCodes.Brfalse, callRuntime));
            il.Append(il.Create(OpCodes.Call, gsGet));
            il.Append(il.Create(OpCodes.Callvirt, gsGui));
            il.Append(il.Create(OpCodes.Callvirt, guiEvent));
            il.Append(il.Create(OpCodes.Ldnull));
            il.Append(il.Create(OpCodes.Call, opInequality));
            il.Append(il.Create(OpCodes.Brfalse, callRuntime));
            il.Append(il.Create(OpCodes.Call, gsGet));
            il.Append(il.Create(OpCodes.Callvirt, gsGui));
            il.Append(il.Create(OpCodes.Callvirt, guiEvent));
            il.Append(il.Create(OpCodes.Callvirt, getActiveSelf));
            il.Append(il.Create(OpCodes.Brfalse, callRuntime));
            il.Append(il.Create(OpCodes.Ldc_I4_3));
            il.Append(il.Create(OpCodes.Stloc_0));

            // HybridInput.UpdateInputEx(m_curr_pressed, m_prev_pressed, mode)
            il.Append(callRuntime);
            il.Append(il.Create(OpCodes.Ldfld, currPressed));
            il.Append(il.Create(OpCodes.Ldarg_0));
            il.Append(il.Create(OpCodes.Ldfld, prevPressed));
            il.Append(il.Create(OpCodes.Ldloc_0));
            il.Append(il.Create(OpCodes.Call, rtUpdate));
            il.Append(il.Create(OpCodes.Ret));
        }

        /// <summary>
        /// Each half is skipped when its type or method is missing. Within the OnAssignJoystick
        /// half, the GameSystem and InputWrapper lookups must succeed.
        /// </summary>
        private static void PatchTitleInput(ModuleDefinition mod, AssemblyNameReference runtimeRef)
        {
            // TitleUI.IsPadStart() → SyleNia.Runtime.HybridInput.CheckTitleStartPressed().
            var rtType = new TypeReference("SyleNia.Runtime", "HybridInput", mod, runtimeRef);
            var checkStart = new MethodReference("CheckTitleStartPressed", mod.TypeSystem.Int32, rtType)
            {
                HasThis = false,
            };

            var titleUi = mod.GetType("Elen.TitleUI");
            var isPadStart = titleUi?.Methods.FirstOrDefault(m => m.Name == "IsPadStart");
            if (isPadStart != null)
            {
                // IsPadStart's body becomes a single forward of CheckTitleStartPressed's int
                // result, ignoring any parameters the method declares.
                isPadStart.Body.Instructions.Clear();
                isPadStart.Body.Variables.Clear();
                isPadStart.Body.ExceptionHandlers.Clear();
                var ilP = isPadStart.Body.GetILProcessor();
                ilP.Append(ilP.Create(OpCodes.Call, checkStart));
                ilP.Append(ilP.Create(OpCodes.Ret));
            }

            // TitlePanelPS4.OnAssignJoystick() — take the player pad from HybridInput.ActivePadIndex.
            var titlePanel = mod.GetType("Elen.TitlePanelPS4");
            var onAssign = titlePanel?.Methods.FirstOrDefault(m => m.Name == "OnAssignJoystick");
            if (onAssign != null)
            {
                var gs = mod.GetType("Elen.GameSystem");
                var gsGet  = gs.Methods.First(m => m.Name == "Get" && m.IsStatic);
                var gsSetId = gs.Methods.First(m => m.Name == "set_DualShockPlayerID");
                // Unity.Object.op_Inequality(Object, Object); resolved the same way as above.
                var opInequality = mod.GetMemberReferences().OfType<MethodReference>().First(m =>
                    m.Name == "op_Inequality" && m.DeclaringType.FullName == "UnityEngine.Object");
                var inputWrapper = mod.GetType("Elen.InputWrapper");
                var getIw = inputWrapper.Methods.First(m => m.Name == "Get" && m.IsStatic);
                var initIw = inputWrapper.Methods.First(m => m.Name == "Init");

                // rt.ActivePadIndex.
                var activeIndex = new MethodReference("get_ActivePadIndex", mod.TypeSystem.Int32, rtType)
                {
                    HasThis = false,
                };

                onAssign.Body.Instructions.Clear();
                onAssign.Body.Variables.Clear();
                onAssign.Body.ExceptionHandlers.Clear();
                var ilP = onAssign.Body.GetILProcessor();
                // posInitCheck is created first so the branch above can target it. When
                // GameSystem.Get() is null, setting the player ID is skipped and only
                // InputWrapper.Get().Init() runs.
                var posInitCheck = ilP.Create(OpCodes.Call, getIw);
                ilP.Append(ilP.Create(OpCodes.Call, gsGet));
                ilP.Append(ilP.Create(OpCodes.Ldnull));
                ilP.Append(ilP.Create(OpCodes.Call, opInequality));
                // A short branch is enough because only three call instructions (15 bytes) lie
                // between it and its target.
                ilP.Append(ilP.Create(OpCodes.Brfalse_S, posInitCheck));
                ilP.Append(ilP.Create(OpCodes.Call, gsGet));
                // Stack: the GameSystem instance, then ActivePadIndex. The setter call consumes
                // both, so the stack is empty before the InputWrapper calls.
                ilP.Append(ilP.Create(OpCodes.Call, activeIndex));
                ilP.Append(ilP.Create(OpCodes.Callvirt, gsSetId));
                ilP.Append(posInitCheck);
                ilP.Append(ilP.Create(OpCodes.Callvirt, initIw));
                ilP.Append(ilP.Create(OpCodes.Ret));
            }
        }

        /// <summary>
        /// Does nothing unless GameSystem has a nested type whose name contains TrophyValidate and
        /// that type has a MoveNext method.
        /// </summary>
        private static void PatchTrophySafety(ModuleDefinition mod)
        {
            // Patch GameSystem's TrophyValidate state machine so its mission count
            // check always sees zero pending missions.
            var gs = mod.GetType("Elen.GameSystem");
            if (gs != null)
            {
                foreach (var nested in gs.NestedTypes)
                {
                    if (nested.Name.Contains("TrophyValidate"))
                    {
                        var moveNext = nested.Methods.FirstOrDefault(m => m.Name == "MoveNext");
                        if (moveNext != null)
                        {
                            var il = moveNext.Body.GetILProcessor();
                            // Only the first GetAwardedMissionCount call in each MoveNext is
                            // changed, because of the break.
                            for (int i = 0; i < moveNext.Body.Instructions.Count; i++)
                            {
                                var instr = moveNext.Body.Instructions[i];
                                if (instr.OpCode == OpCodes.Callvirt && instr.Operand is MethodReference mr && mr.Name == "GetAwardedMissionCount")
                                {
                                    // replace with "pop; ldc.i4.0"
                                    il.Replace(instr, il.Create(OpCodes.Pop));
                                    // After Replace, index i holds the new pop, so the constant
                                    // goes directly after it.
                                    il.InsertAfter(moveNext.Body.Instructions[i], il.Create(OpCodes.Ldc_I4_0));
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
