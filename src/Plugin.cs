/*
 * Makes two other BepInEx plugins work together by removing a fixed set of one plugin's Harmony
 * hooks and, optionally, redirecting the other plugin's chest sorting and shared-access flag.
 * Awake first checks that both plugins are loaded and match the expected versions and SHA-256 file
 * hashes. Apply then checks each hook in Expected by its reflected signature, unpatches the ones
 * registered under WorkerId, and compares the whole resulting Harmony patch set against a
 * precomputed plan, reinstalling removed patches if anything fails. ApplyChestTransfers and a
 * ChestButtonLayout are set up afterwards, each in its own try, so a failure in either leaves
 * Apply's result in place. LateUpdate drives the layout each frame, and OnDisable and OnDestroy
 * restore it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimCraftingCompatibility
{
    [BepInPlugin(Id, "VikingCrafting / WorkshopWorker Compatibility", "1.0.5")]
    [BepInDependency(VikingId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(WorkerId, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "local.ValheimCraftingCompatibility";
        public const string VikingId = "RenraRel.VikingCraftingAndQuickDeposit";
        public const string WorkerId = "local.WorkshopWorker";
        /// <summary>
        /// Lowercase hex SHA-256 digests that are compared with Hash of each plugin's file, so any
        /// byte change in either file stops compatibility from being applied.
        /// </summary>
        const string VikingHash = "ed8941ea6df38410df6171b330c86093a428be062d3f610a39451e0d51d83e8c";
        const string WorkerHash = "5cc5fe07706e3d0a2064bf048d16dd1204beeafc4b7402ae04a9b585e2fb1a9e";

        /// <summary>
        /// Keys are a type name relative to the WorkshopWorker namespace plus a method name, which
        /// Apply splits at the last dot. Values are the exact strings Signature produces: the
        /// return type's full name, then the parameter full names, with '&amp;' for ref parameters
        /// and '+' for nested types.
        /// </summary>
        static readonly Dictionary<string, string> Expected = new Dictionary<string, string>
        {
            {"RecipeQueries.Prefix", "System.Void(System.Boolean&)"},
            {"RecipeQueries.Finalizer", "System.Exception(System.Exception,System.Boolean)"},
            {"NearbyCounts.Postfix", "System.Void(Inventory,System.String,System.Int32,System.Boolean,System.Int32&)"},
            {"NearbyItem.Postfix", "System.Void(Inventory,System.String,System.Int32,System.Boolean,ItemDrop+ItemData&)"},
            {"NearbyHaveItem.Postfix", "System.Void(Inventory,System.String,System.Boolean,System.Boolean&)"},
            {"RecipeSpend.Prefix", "System.Void(System.Boolean&)"},
            {"RecipeSpend.Finalizer", "System.Exception(System.Exception,System.Boolean)"},
            {"ConsumeNearbyByName.Prefix", "System.Boolean(Inventory,System.String,System.Int32,System.Int32,System.Boolean)"},
            {"ManualMachineScope.Prefix", "System.Void(UnityEngine.Component,System.Boolean&)"},
            {"ManualMachineScope.Finalizer", "System.Exception(System.Exception,System.Boolean)"},
            {"ConsumeNearbyOne.Prefix", "System.Boolean(Inventory,ItemDrop+ItemData,System.Boolean&)"},
            {"ConsumeNearbyStack.Prefix", "System.Boolean(Inventory,ItemDrop+ItemData,System.Int32,System.Boolean&)"},
            {"MachineIngredientPreview.Postfix", "System.Void(UnityEngine.Component,System.Reflection.MethodBase,System.String&)"},
            {"RequirementDisplay.Postfix", "System.Void(UnityEngine.Transform,Piece+Requirement,Player,System.Boolean,System.Int32,System.Int32,System.Boolean)"}
        };

        /// <summary>
        /// Null when setup failed or after Tick threw; LateUpdate does nothing while it is null.
        /// </summary>
        ChestButtonLayout chestLayout;
        ConfigEntry<bool> nativeChestTransfers;
        /// <summary>
        /// Static so the static SortWithMerging prefix can read it. It is set only by
        /// ApplyChestTransfers and cleared again if patching fails, in which case the prefix lets
        /// the original sort run.
        /// </summary>
        static MethodInfo workerSort;

        void Awake()
        {
            try
            {
                // Read only in ApplyChestTransfers during Awake, so a changed value takes effect
                // on the next start.
                nativeChestTransfers = Config.Bind(
                    "Chest transfers",
                    "Use native chest transfers",
                    true,
                    "Use Valheim's exclusive chest access for manual clicks and Take All. This avoids the shared chest transfer queue, but disables simultaneous viewing of the same chest. The Sort Chest button also merges compatible stacks. Restart after changing this option.");

                PluginInfo viking;
                PluginInfo worker;
                // A missing plugin is not an error: the method returns here before any patch is
                // touched.
                if (!Chainloader.PluginInfos.TryGetValue(VikingId, out viking) || !Chainloader.PluginInfos.TryGetValue(WorkerId, out worker))
                {
                    Logger.LogInfo("COMPAT STANDBY: both mods are not present; standalone behavior is unchanged.");
                    return;
                }
                // ReferenceEquals tests for a true null reference and bypasses
                // UnityEngine.Object's overloaded equality.
                if (ReferenceEquals(viking.Instance, null) || ReferenceEquals(worker.Instance, null))
                {
                    throw new InvalidOperationException("A mod did not initialize. Restore both original author DLLs; do not use the previous V1/V2 replacement DLLs.");
                }
                if (viking.Metadata.Version.ToString() != "0.0.5" || worker.Metadata.Version.ToString() != "1.0.5" ||
                    Hash(viking.Location) != VikingHash || Hash(worker.Location) != WorkerHash)
                {
                    throw new InvalidOperationException("An author DLL is updated, patched, or unknown. This build accepts only the verified original VikingCrafting 0.0.5 and WorkshopWorker 1.0.5 binaries. Their new builds must be reviewed before compatibility is applied.");
                }
                // Apply throws on any mismatch, which lands in the outer catch and skips both the
                // chest transfers and the layout.
                Apply(worker.Instance.GetType().Assembly);
                try
                {
                    ApplyChestTransfers(viking.Instance.GetType().Assembly, worker.Instance.GetType().Assembly);
                }
                catch (Exception exception)
                {
                    Logger.LogError("COMPAT CHEST TRANSFERS UNAVAILABLE: " + exception.Message + " Crafting compatibility remains active.");
                }
                try
                {
                    // GetType with true throws if ChestUi is absent, and the catch below turns
                    // that into a logged error.
                    chestLayout = new ChestButtonLayout(viking.Instance, worker.Instance.GetType().Assembly.GetType("WorkshopWorker.ChestUi", true));
                    Logger.LogInfo("COMPAT GUI READY: chest button groups will be separated when both are visible.");
                }
                catch (Exception exception)
                {
                    Logger.LogError("COMPAT GUI UNAVAILABLE: " + exception.Message + " Crafting compatibility remains active.");
                }
            }
            catch (Exception exception)
            {
                Logger.LogError("COMPAT NOT APPLIED: " + exception.Message + " Keep WorkshopWorker [Crafting] Enabled = false, or disable one mod, until this is resolved. See the exception below.");
                Logger.LogError(exception);
            }
        }

        /// <summary>
        /// Does nothing when the option is off. The signature checks ensure that SortChest takes
        /// one Container and returns bool, and that the static Sort returns void and takes that
        /// same parameter type, so the Invoke in SortWithMerging passes a matching argument.
        /// </summary>
        void ApplyChestTransfers(Assembly vikingAssembly, Assembly workerAssembly)
        {
            if (!nativeChestTransfers.Value)
            {
                return;
            }
            var vikingPlugin = vikingAssembly.GetType("VikingCraftingQuickDeposit.Plugin", true);
            var shared = vikingPlugin.GetMethod("get_SharedEnabled", BindingFlags.NonPublic | BindingFlags.Instance);
            var vikingSort = vikingPlugin.GetMethod("SortChest", BindingFlags.NonPublic | BindingFlags.Instance);
            var storage = workerAssembly.GetType("WorkshopWorker.Storage", true);
            workerSort = storage.GetMethod("Sort", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (shared == null || shared.ReturnType != typeof(bool) || shared.GetParameters().Length != 0 ||
                vikingSort == null || vikingSort.ReturnType != typeof(bool) || vikingSort.GetParameters().Length != 1 ||
                vikingSort.GetParameters()[0].ParameterType.FullName != "Container" ||
                workerSort == null || workerSort.ReturnType != typeof(void) || workerSort.GetParameters().Length != 1 ||
                workerSort.GetParameters()[0].ParameterType != vikingSort.GetParameters()[0].ParameterType)
            {
                throw new InvalidOperationException("Chest transfer or sorter method signature changed.");
            }
            // Patches are owned by Id, so the Unpatch calls in the catch remove only what this
            // plugin added.
            var harmony = new Harmony(Id);
            try
            {
                harmony.Patch(shared, postfix: new HarmonyMethod(typeof(Plugin).GetMethod("DisableSharedChest", BindingFlags.Static | BindingFlags.NonPublic)));
                harmony.Patch(vikingSort, prefix: new HarmonyMethod(typeof(Plugin).GetMethod("SortWithMerging", BindingFlags.Static | BindingFlags.NonPublic)));
            }
            catch
            {
                // Rolls back both methods and clears workerSort so the prefix defers to the
                // original. The rethrow reaches Awake's inner catch, which logs it while crafting
                // compatibility stays applied.
                harmony.Unpatch(shared, HarmonyPatchType.Postfix, Id);
                harmony.Unpatch(vikingSort, HarmonyPatchType.Prefix, Id);
                workerSort = null;
                throw;
            }
            Logger.LogInfo("COMPAT CHEST TRANSFERS ACTIVE: native clicks and Take All; both Sort Chest buttons consolidate compatible stacks.");
        }

        /// <summary>
        /// Postfix that forces the getter to return false, so the other plugin always sees shared
        /// chest access as off.
        /// </summary>
        static void DisableSharedChest(ref bool __result)
        {
            __result = false;
        }

        /// <summary>
        /// Harmony passes SortChest's first argument, the Container, as __0. Returning false skips
        /// the original and reports success through __result. Returning true, when no sorter was
        /// set, runs the original unchanged.
        /// </summary>
        static bool SortWithMerging(object __0, ref bool __result)
        {
            if (workerSort == null)
            {
                return true;
            }
            workerSort.Invoke(null, new[] {__0});
            __result = true;
            return false;
        }

        /// <summary>
        /// If Tick throws, the buttons are restored once and the layout is dropped, so the error is
        /// logged only once instead of every frame.
        /// </summary>
        void LateUpdate()
        {
            if (chestLayout == null)
            {
                return;
            }
            try
            {
                chestLayout.Tick();
            }
            catch (Exception exception)
            {
                chestLayout.Restore();
                chestLayout = null;
                Logger.LogError("COMPAT GUI STOPPED: " + exception.Message + " Crafting compatibility remains active.");
            }
        }

        /// <summary>
        /// Puts the buttons back; chestLayout is kept, so LateUpdate resumes calling Tick if the
        /// component is enabled again.
        /// </summary>
        void OnDisable()
        {
            if (chestLayout != null)
            {
                chestLayout.Restore();
            }
        }

        /// <summary>
        /// Same restoration on teardown, in case OnDisable did not already run.
        /// </summary>
        void OnDestroy()
        {
            if (chestLayout != null)
            {
                chestLayout.Restore();
            }
        }

        /// <summary>
        /// BitConverter.ToString produces dash-separated uppercase pairs such as "ED-89". Removing
        /// the dashes and lowercasing gives "ed89", which is the format of the constants.
        /// </summary>
        static string Hash(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// For example, a void method with one ref bool parameter yields
        /// "System.Void(System.Boolean&amp;)", the form used in Expected.
        /// </summary>
        static string Signature(MethodInfo method)
        {
            return method.ReturnType.FullName + "(" + string.Join(",", method.GetParameters().Select(p => p.ParameterType.FullName).ToArray()) + ")";
        }

        /// <summary>
        /// Returns null for a method outside the given assembly or outside the WorkshopWorker
        /// namespace. For example, WorkshopWorker.RecipeQueries.Prefix maps to
        /// "RecipeQueries.Prefix", which matches an Expected key.
        /// </summary>
        static string Key(MethodInfo method, Assembly workerAssembly)
        {
            if (method == null || method.DeclaringType == null || method.DeclaringType.Assembly != workerAssembly)
            {
                return null;
            }
            var type = method.DeclaringType.FullName;
            if (!type.StartsWith("WorkshopWorker.", StringComparison.Ordinal))
            {
                return null;
            }
            return type.Substring("WorkshopWorker.".Length) + "." + method.Name;
        }

        /// <summary>
        /// One patch method applied to one target method, together with its patch kind.
        /// </summary>
        sealed class Registration
        {
            public MethodBase Target;
            public Patch Patch;
            public HarmonyPatchType Kind;
        }

        /// <summary>
        /// Snapshot of every owner's patches on every patched method. ToArray materializes the
        /// method list before GetPatchInfo is queried for each entry.
        /// </summary>
        static List<Registration> AllRegistrations()
        {
            var result = new List<Registration>();
            foreach (MethodBase target in Harmony.GetAllPatchedMethods().ToArray())
            {
                var patches = Harmony.GetPatchInfo(target);
                if (patches == null)
                {
                    continue;
                }
                Add(result, target, patches.Prefixes, HarmonyPatchType.Prefix);
                Add(result, target, patches.Postfixes, HarmonyPatchType.Postfix);
                Add(result, target, patches.Transpilers, HarmonyPatchType.Transpiler);
                Add(result, target, patches.Finalizers, HarmonyPatchType.Finalizer);
            }
            return result;
        }

        static void Add(List<Registration> list, MethodBase target, IEnumerable<Patch> patches, HarmonyPatchType kind)
        {
            foreach (Patch patch in patches)
            {
                list.Add(new Registration {Target = target, Patch = patch, Kind = kind});
            }
        }

        /// <summary>
        /// Built only from module version ids, metadata tokens, owner and kind, so the same
        /// registration gives the same string in separate snapshots, and two snapshots can be
        /// compared as sorted string lists.
        /// </summary>
        static string Identity(Registration r)
        {
            return r.Target.Module.ModuleVersionId + ":" + r.Target.MetadataToken + ":" + r.Patch.owner + ":" + r.Kind + ":" +
                r.Patch.PatchMethod.Module.ModuleVersionId + ":" + r.Patch.PatchMethod.MetadataToken;
        }

        /// <summary>
        /// Runs in three stages: preflight checks, then unpatching with verification, then rollback
        /// on any failure. Every throw propagates to Awake.
        /// </summary>
        void Apply(Assembly workerAssembly)
        {
            var expected = new Dictionary<string, MethodInfo>();
            foreach (var pair in Expected)
            {
                // For example, "NearbyCounts.Postfix" splits into type WorkshopWorker.NearbyCounts
                // and method Postfix.
                int dot = pair.Key.LastIndexOf('.');
                Type type = workerAssembly.GetType("WorkshopWorker." + pair.Key.Substring(0, dot), false);
                var method = type == null ? null : type.GetMethod(pair.Key.Substring(dot + 1), BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null || Signature(method) != pair.Value)
                {
                    throw new InvalidOperationException("WorkshopWorker patch signature changed or is missing: " + pair.Key);
                }
                expected.Add(pair.Key, method);
            }

            // Both static int fields must exist and read 0 before anything is unpatched; otherwise
            // the method throws.
            var crafting = workerAssembly.GetType("WorkshopWorker.Crafting", true);
            foreach (string name in new[] {"QueryDepth", "SpendDepth"})
            {
                FieldInfo field = crafting.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null || field.FieldType != typeof(int) || (int)field.GetValue(null) != 0)
                {
                    throw new InvalidOperationException("Crafting scope is unavailable or already active: " + name);
                }
            }

            var before = AllRegistrations();
            // Every WorkerId registration whose patch method maps to an Expected key. The same
            // patch method can appear more than once here.
            var duplicates = before.Where(r => r.Patch.owner == WorkerId && Key(r.Patch.PatchMethod, workerAssembly) != null && Expected.ContainsKey(Key(r.Patch.PatchMethod, workerAssembly))).ToList();
            // Each expected method must be registered at least once, so an incomplete hook set
            // aborts before any change.
            foreach (MethodInfo method in expected.Values)
            {
                if (!duplicates.Any(r => r.Patch.PatchMethod == method))
                {
                    throw new InvalidOperationException("Expected WorkshopWorker hook is not installed: " + method.DeclaringType.Name + "." + method.Name);
                }
            }
            // Requires at least one hook owned by VikingId, so removal never leaves neither plugin
            // hooking these paths.
            if (!before.Any(r => r.Patch.owner == VikingId))
            {
                throw new InvalidOperationException("VikingCrafting's Harmony hooks are not installed.");
            }
            // Except compares Registration objects by reference, and duplicates was taken from
            // before, so this removes exactly those entries. What remains is the sorted set of
            // identities that should exist after unpatching.
            string[] expectedAfter = before.Except(duplicates).Select(Identity).OrderBy(s => s, StringComparer.Ordinal).ToArray();
            // One entry per target and patch method pair, so Unpatch is called once for each pair.
            var patchesToRemove = duplicates.GroupBy(r => Tuple.Create(r.Target, r.Patch.PatchMethod)).Select(g => g.First()).ToList();
            var removed = new List<Registration>();
            var harmony = new Harmony(Id);
            try
            {
                foreach (Registration r in patchesToRemove)
                {
                    // Recorded before Unpatch, so a pair whose Unpatch throws is still rolled
                    // back.
                    removed.Add(r);
                    harmony.Unpatch(r.Target, r.Patch.PatchMethod);
                }
                var after = AllRegistrations();
                // Any other difference, including changes made by other owners, throws and
                // triggers the rollback below.
                if (!expectedAfter.SequenceEqual(after.Select(Identity).OrderBy(s => s, StringComparer.Ordinal)))
                {
                    throw new InvalidOperationException("The resulting hook set does not match the preflight plan.");
                }
                Logger.LogInfo("COMPAT ACTIVE: removed " + duplicates.Count + " overlapping WorkshopWorker hook registrations. VikingCrafting handles recipes and manual storage inputs. " +
                    after.Count(r => r.Patch.owner == WorkerId) + " other WorkshopWorker hooks and " + after.Count(r => r.Patch.owner == VikingId) + " VikingCrafting hooks remain installed.");
            }
            catch
            {
                // Goes through the removed pairs in reverse. For each pair, it reinstalls every
                // original duplicate registration that is not currently present, under its
                // original owner and with its priority, before and after settings.
                foreach (var r in removed.AsEnumerable().Reverse())
                {
                    var current = AllRegistrations();
                    foreach (var old in duplicates.Where(s => s.Target == r.Target && s.Patch.PatchMethod == r.Patch.PatchMethod))
                    {
                        if (current.Any(s => Identity(s) == Identity(old)))
                        {
                            continue;
                        }
                        var patch = new HarmonyMethod(old.Patch.PatchMethod) {priority = old.Patch.priority, before = old.Patch.before, after = old.Patch.after};
                        var restore = new Harmony(old.Patch.owner);
                        // Picks the public Patch overload with the most HarmonyMethod parameters
                        // after the MethodBase. Slots 1 to 4 receive prefix, postfix, transpiler
                        // and finalizer, and any further slots stay null.
                        MethodInfo overload = typeof(Harmony).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                            .Where(m => m.Name == "Patch")
                            .Where(m => m.GetParameters().Length >= 5 && m.GetParameters()[0].ParameterType == typeof(MethodBase) && m.GetParameters().Skip(1).All(p => p.ParameterType == typeof(HarmonyMethod)))
                            .OrderByDescending(m => m.GetParameters().Length).First();
                        var arguments = new object[overload.GetParameters().Length];
                        arguments[0] = old.Target;
                        arguments[1] = old.Kind == HarmonyPatchType.Prefix ? patch : null;
                        arguments[2] = old.Kind == HarmonyPatchType.Postfix ? patch : null;
                        arguments[3] = old.Kind == HarmonyPatchType.Transpiler ? patch : null;
                        arguments[4] = old.Kind == HarmonyPatchType.Finalizer ? patch : null;
                        overload.Invoke(restore, arguments);
                    }
                }
                // Rethrows after the rollback, so Awake logs the failure.
                throw;
            }
        }
    }
}
