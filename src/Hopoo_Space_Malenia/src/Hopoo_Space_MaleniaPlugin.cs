/*
 * Adds one extra skin to an existing character body once the game's body catalog is ready, and
 * gives the skin's name token a display string. Start loads an asset bundle embedded in this
 * assembly into a static field, and every later step reads it, so the load must come before the
 * catalog callback, the shader swap and the skin build. The catalog callback detours SkinDef.Awake
 * to do nothing and builds a SkinDef with nine renderer slots and nine mesh replacements. It then
 * appends the skin to the body's skin list and removes the detour. Each field assignment goes
 * through TryCatchThrow, so a failure is logged with the label of the field that caused it.
 */
using BepInEx;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace Hopoo_Space_Malenia
{
    [BepInPlugin("com.SydeLin.Hopoo_Space_Malenia", "Hopoo_Space_Malenia", "1.0.0")]
    public class Hopoo_Space_MaleniaPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Filled once in Start and shared by the shader swap, the portrait icon and every asset
        /// lookup of the skin, so none of those may run before Start has loaded it.
        /// </summary>
        private static AssetBundle assetBundle;

        /// <summary>
        /// Collects each material from the bundle that LoadMaterialsWithReplacedShader has given a
        /// game shader.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();
        /// <summary>
        /// Carries the label of the skin field whose assignment threw, in Message, with the real
        /// error as InnerException, so the caller can report which field failed.
        /// </summary>
        private class FieldException : Exception {
            public FieldException(string message, Exception innerException) : base(message, innerException) { }
        }
        internal static Hopoo_Space_MaleniaPlugin Instance { get; private set; }
        /// <summary>
        /// Returns null until Start has set Instance, so logging through it only works after Start
        /// has run.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource InstanceLogger => Instance?.Logger;

        /// <summary>
        /// The order matters: Instance is set first so InstanceLogger works, and the bundle is
        /// loaded before anything that reads assetBundle is registered or run.
        /// </summary>
        void Start()
        {
            Instance = this;
            var str = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Hopoo_Space_Malenia.sydelinhopoo_space_malenia");
            assetBundle = AssetBundle.LoadFromStream(str);

            // BodyCatalogInit runs once the catalog can be queried, because FindBodyPrefab and
            // BodyCatalog.skins need it filled.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // Detours Language.LoadStrings, and the replacement receives the original method as
            // its first argument.
            HookEndpointManager.Add(typeof(Language).GetMethod(nameof(Language.LoadStrings)), new Action<Action<Language>, Language>(LanguageLoadStrings));

            ReplaceShaders();
        }
        static void ReplaceShaders()
        {   // RoR2/Base/Shaders/HGStandard.shader
            // The bundle material gets the game's shader loaded by address, and the renderer infos
            // of the skin load the same material path.
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader",
                "Assets/Skins/Modded/Malenia/Neo/IronCladMaleniaMat.mat"
            );
        }
        static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks until the shader is loaded, so the loop below always
            // assigns a loaded shader.
            var shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (var path in materialPaths)
            {
                var material = assetBundle.LoadAsset<Material>(path);
                material.shader = shader;

                materialsWithRoRShader.Add(material);
            }
        }

        /// <summary>
        /// The original runs first so the language's own strings are loaded, then the skin's token
        /// is set on top. This happens for each language that loads, so every language shows the
        /// same name.
        /// </summary>
        static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);
            self.SetStringByToken("SYDELIN_SKIN_HGFIRONCLADMALENIA_NAME", "Seraphim");
        }

        /// <summary>
        /// Because orig is never called, SkinDef.Awake does none of its own work while this detour
        /// is in place.
        /// </summary>
        static void Nothing(Action<SkinDef> orig, SkinDef self) {
            // This is done so there can be two SkinDefs with the same name in different BodyPrefabs
        }
        /// <summary>
        /// The detour exists only around the skin build, so a SkinDef created at any other time
        /// runs its normal Awake. AddMaleniaBodyHGFIronCladMaleniaSkin catches every exception
        /// itself, so control always reaches the removal line.
        /// </summary>
        static void BodyCatalogInit()
        {
            MethodInfo skinDefAwake = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
            HookEndpointManager.Add(skinDefAwake, new Action<Action<SkinDef>, SkinDef>(Nothing));


            AddMaleniaBodyHGFIronCladMaleniaSkin();


            HookEndpointManager.Remove(skinDefAwake, new Action<Action<SkinDef>, SkinDef>(Nothing));
        }


        /// <summary>
        /// Each missing piece (body prefab, ModelLocator, ModelSkinController) logs a warning and
        /// returns before a SkinDef is made. Any other failure is caught below and logged.
        /// </summary>
        static void AddMaleniaBodyHGFIronCladMaleniaSkin()
        {
            var bodyName = "MaleniaBody";
            var skinName = "HGFIronCladMalenia";
            try
            {
                var bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                if (!bodyPrefab) {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                    return;
                }
                // The portrait icon is set before the later checks, so it stays changed even if
                // the skin is not added.
                bodyPrefab.GetComponent<CharacterBody>().portraitIcon = assetBundle.LoadAsset<Sprite>(@"Assets\Skins\Modded\Malenia\Neo\IronCladMaleniaIcon.png").texture;
                var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator) {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"{nameof(ModelLocator)}\" component");
                    return;
                }
                var modelTransform = modelLocator.modelTransform.gameObject;
                var modelSkinController = modelTransform ? modelTransform.GetComponent<ModelSkinController>() : null;
                if (!modelSkinController) {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"{nameof(ModelSkinController)}\" component");
                    return;
                }
                // Passing true includes inactive child renderers, so parts hidden by default are
                // still found by name below.
                var renderers = modelTransform.GetComponentsInChildren<Renderer>(true);
                // CreateInstance runs SkinDef.Awake, and at this point the detour in
                // BodyCatalogInit turns that call into a no-op.
                var skin = ScriptableObject.CreateInstance<SkinDef>();
                
                // Every assignment is wrapped so that, if it throws, the label passed here ends up
                // in the log.
                TryCatchThrow("Icon", () => {skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\Hopoo_Space_Malenia\Icons\HGFIronCladMaleniaIcon.png");});

                skin.name = skinName;
                skin.nameToken = "SYDELIN_SKIN_HGFIRONCLADMALENIA_NAME";
                skin.rootObject = modelTransform;

                TryCatchThrow("Base Skins", () => {skin.baseSkins = Array.Empty<SkinDef>();});

                TryCatchThrow("Unlockable Name", () => {skin.unlockableDef = null;});

                TryCatchThrow("Game Object Activations", () => {skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();});

                // First throws if no renderer has the given name, and that error is wrapped as a
                // FieldException labelled "Renderer Infos". All nine slots use the same material,
                // and only the sword slot ignores overlays.
                TryCatchThrow("Renderer Infos", () => {skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Modded/Malenia/Neo/IronCladMaleniaMat.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers.First(r => r.name == "body")
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Modded/Malenia/Neo/IronCladMaleniaMat.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers.First(r => r.name == "dress")
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Modded/Malenia/Neo/IronCladMaleniaMat.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers.First(r => r.name == "hair")
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Modded/Malenia/Neo/IronCladMaleniaMat.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers.First(r => r.name == "helmet")
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Modded/Malenia/Neo/IronCladMaleniaMat.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = true,
                        renderer = renderers.First(r => r.name == "sword")
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Modded/Malenia/Neo/IronCladMaleniaMat.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers.First(r => r.name == "finalform_cloth")
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Modded/Malenia/Neo/IronCladMaleniaMat.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers.First(r => r.name == "finalform_hair")
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Modded/Malenia/Neo/IronCladMaleniaMat.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers.First(r => r.name == "finalform_hair.001")
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Modded/Malenia/Neo/IronCladMaleniaMat.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers.First(r => r.name == "finalform_wings.001")
                    }
                }  ;});

                // The nine entries pair with the same renderer names as the renderer infos, giving
                // each renderer its own mesh from the bundle. A missing renderer name fails here
                // the same way as above.
                TryCatchThrow("Mesh Replacements", () => {skin.meshReplacements = new SkinDef.MeshReplacement[]
                {
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\Hopoo_Space_Malenia\Meshes\Body.mesh"),
                        renderer = renderers.First(r => r.name == "body")
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\Hopoo_Space_Malenia\Meshes\Dress.mesh"),
                        renderer = renderers.First(r => r.name == "dress")
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\Hopoo_Space_Malenia\Meshes\Hair.mesh"),
                        renderer = renderers.First(r => r.name == "hair")
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\Hopoo_Space_Malenia\Meshes\Helmet.mesh"),
                        renderer = renderers.First(r => r.name == "helmet")
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\Hopoo_Space_Malenia\Meshes\Sword.mesh"),
                        renderer = renderers.First(r => r.name == "sword")
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\Hopoo_Space_Malenia\Meshes\NeoDress.mesh"),
                        renderer = renderers.First(r => r.name == "finalform_cloth")
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\Hopoo_Space_Malenia\Meshes\NeoHair.mesh"),
                        renderer = renderers.First(r => r.name == "finalform_hair")
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\Hopoo_Space_Malenia\Meshes\NeoHelmet.mesh"),
                        renderer = renderers.First(r => r.name == "finalform_hair.001")
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\Hopoo_Space_Malenia\Meshes\NeoWings.mesh"),
                        renderer = renderers.First(r => r.name == "finalform_wings.001")
                    }
                };});

                TryCatchThrow("Minion Skin Replacements", () => {skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();});

                TryCatchThrow("Projectile Ghost Replacements", () => {skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();});


                // Resize copies the old skins into an array one longer, and the new skin goes in
                // the last slot. For example, with 2 skins the length becomes 3 and the skin lands
                // at index 2.
                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
                // The catalog's entry for this body is replaced with the same enlarged array, so
                // the catalog and the controller list the same skins.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;
            }
            catch(FieldException e)
            {
                // A FieldException means a wrapped field assignment failed, so the field label and
                // the original error are logged separately.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
            catch(Exception e)
            {
                // Catches errors outside the wrapped assignments, such as the array append or the
                // catalog lookup.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(e);
            }
        }
        /// <summary>
        /// A null action is skipped without error. Any exception from the action is rethrown as a
        /// FieldException whose message is the given label and whose inner exception is the
        /// original.
        /// </summary>
        static void TryCatchThrow(string message, Action action) {
            try {
                if(action is null) return;
                action();
            } catch(Exception e) {
                throw new FieldException(message, e);
            }
        }
    }
}
