/*
 * Loads an asset bundle embedded in the assembly and uses it to add one extra skin to the game's
 * "LoaderBody" character, along with a display name for it. Start stores the instance, loads the
 * bundle into shared static state and swaps the bundled material's shader to the game's HGStandard
 * shader. It also registers a callback for when the body catalog is ready and a hook on
 * Language.LoadStrings that injects the skin's name token. When the catalog is ready,
 * SkinDef.Awake is briefly hooked to a no-op while the skin is built, and each skin field is set
 * through TryCatchThrow so that a failure is logged with that field's label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace KnucklesLoader
{
    [BepInPlugin("com.DalnoTo.KnucklesLoader", "Knuckles Loader", "1.0.1")]
    public class KnucklesLoaderPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned once in Start and read later by the shader replacement and the skin
        /// construction, which both run after that assignment.
        /// </summary>
        private static AssetBundle assetBundle;

        /// <summary>
        /// Keeps a static reference to each material whose shader was replaced.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = [];

        internal static KnucklesLoaderPlugin Instance { get; private set; }

        /// <summary>
        /// This is null until Start has run.
        /// </summary>
        internal static ManualLogSource InstanceLogger => Instance?.Logger;

        private void Start()
        {
            Instance = this;

            // The resource name must match the embedded resource's name exactly.
            using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("KnucklesLoader.dalnotoknucklesloader"))
            {
                assetBundle = AssetBundle.LoadFromStream(manifestResourceStream);
            }

            // Add "KnucklesSkinDef" skin to loader
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // Hook
            HookEndpointManager.Add(typeof(Language).GetMethod(nameof(Language.LoadStrings)), (Action<Action<Language>, Language>)LanguageLoadStrings);

            // Fix Shader
            ReplaceShaders();
        }

        private static void ReplaceShaders()
        {
            // Replace shader of materials in the list with the ror shader
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", "Assets/Resources/KnucklesMat.mat");
        }

        /// <summary>
        /// WaitForCompletion blocks until Addressables returns the shader, so every listed material
        /// gets the same loaded shader instance before Start continues.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // Get the RoR shader
            Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();

            foreach (string path in materialPaths)
            {
                // Load the material and replace the shader
                var material = assetBundle.LoadAsset<Material>(path);
                // Each path must exist in the bundle, since a null material here throws and ends
                // Start.
                material.shader = shader;

                // Add to the list
                materialsWithRoRShader.Add(material);
            }
        }

        /// <summary>
        /// The original LoadStrings runs first and the token is set afterwards, so the game's own
        /// string loading cannot overwrite it.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);
            self.SetStringByToken("DALNOTO_SKIN_KNUCKLESSKINDEF_NAME", "Knuckles");
        }

        /// <summary>
        /// Stands in for SkinDef.Awake while hooked; because it never calls orig, Awake's body is
        /// skipped entirely.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {
            // Do nothing
        }

        /// <summary>
        /// The order matters: the hook must be active before CreateInstance runs inside the skin
        /// builder, and it is removed afterwards so later SkinDefs run Awake normally. The builder
        /// catches its own exceptions, so Remove is still reached when building fails.
        /// </summary>
        private static void BodyCatalogInit()
        {
            MethodInfo awakeMethod = typeof(SkinDef).GetMethod(
                "Awake",
                BindingFlags.Instance | BindingFlags.NonPublic
            );

            HookEndpointManager.Add(awakeMethod, (Action<Action<SkinDef>, SkinDef>)Nothing);

            AddLoaderBodyKnucklesSkinDefSkin();

            HookEndpointManager.Remove(awakeMethod, (Action<Action<SkinDef>, SkinDef>)Nothing);
        }

        /// <summary>
        /// Each missing piece (the body prefab, its ModelLocator or its ModelSkinController) logs a
        /// warning and returns without changing anything.
        /// </summary>
        private static void AddLoaderBodyKnucklesSkinDefSkin()
        {
            string characterName = "LoaderBody";
            string skinName = "KnucklesSkinDef";

            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(characterName);

                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($"""Failed to add "{skinName}" skin because "{characterName}" doesn't exist""");
                    return;
                }

                var modelLocator = bodyPrefab.GetComponent<ModelLocator>();

                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"""Failed to add "{skinName}" skin to "{characterName}" because it doesn't have "ModelLocator" component""");
                    return;
                }

                // A null modelTransform throws here, and the generic catch below logs it.
                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model ? model.GetComponent<ModelSkinController>() : null;

                if (!skinController)
                {
                    InstanceLogger.LogWarning($"""Failed to add "{skinName}" skin to "{characterName}" because it doesn't have "ModelSkinController" component""");
                    return;
                }

                // Passing true includes inactive renderers, and the indices 0 to 2 used below need
                // at least three of them; with fewer, the failure is reported under the field that
                // indexed past the end.
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                TryCatchThrow("Icon", () =>
                {
                    skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\KnucklesLoader\Icons\KnucklesSkinDefIcon.png");
                });

                skin.name = skinName;
                skin.nameToken = "DALNOTO_SKIN_KNUCKLESSKINDEF_NAME";
                skin.rootObject = model;

                TryCatchThrow("Base Skins", () =>
                {
                    // The first existing skin becomes the base, so an empty skins array fails
                    // under the label "Base Skins".
                    skin.baseSkins = [skinController.skins[0]];
                });

                TryCatchThrow("Unlockable Name", () =>
                {
                    // FirstOrDefault leaves unlockableDef null when no def has the cached name
                    // "Knuckles".
                    skin.unlockableDef = ContentManager.unlockableDefs.FirstOrDefault(static def => def.cachedName == "Knuckles");
                });

                TryCatchThrow("Game Object Activations", () =>
                {
                    skin.gameObjectActivations = [];
                });

                TryCatchThrow("Renderer Infos", () =>
                {
                    // The bundled material is applied only to the third renderer.
                    skin.rendererInfos =
                    [
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/KnucklesMat.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[2]
                        }
                    ];
                });

                TryCatchThrow("Mesh Replacements", () =>
                {
                    skin.meshReplacements =
                    [
                        new SkinDef.MeshReplacement
                        {
                            mesh = null,
                            renderer = renderers[0]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = null,
                            renderer = renderers[1]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\KnucklesLoader\Meshes\obj1.mesh"),
                            renderer = renderers[2]
                        }
                    ];
                });

                TryCatchThrow("Minion Skin Replacements", () =>
                {
                    skin.minionSkinReplacements = [];
                });

                TryCatchThrow("Projectile Ghost Replacements", () =>
                {
                    skin.projectileGhostReplacements = [];
                });

                // Array.Resize allocates a new array and stores it back in the field. For example,
                // 3 skins become 4, and the new skin goes at index 3.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                // Because Resize replaced the array, the catalog's per-body entry is pointed at
                // the new array so that it includes the added skin.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (FieldException ex)
            {
                // For a FieldException, the message is the label of the field that failed, and the
                // inner exception holds the original error.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{characterName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
                InstanceLogger.LogError(ex.InnerException);
            }
            catch (Exception ex)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{characterName}\"");
                InstanceLogger.LogError(ex);
            }
        }

        /// <summary>
        /// Wraps any exception from action with the given label so the caller can tell which field
        /// failed; a null action does nothing.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception ex)
            {
                throw new FieldException(message, ex);
            }
        }

        /// <summary>
        /// Exists only to carry that label, which lets the outer catch tell field failures apart
        /// from other errors.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }
    }
}
