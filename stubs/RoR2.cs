// Stand-in for Risk of Rain 2's own code (RoR2): the body catalog, languages, skins and the body's components.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public enum BodyIndex
    {
        None = -1
    }

    public static class BodyCatalog
    {
        static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        public static SkinDef[][] skins = Array.Empty<SkinDef[]>();

        public static readonly ResourceAvailability availability = new ResourceAvailability();

        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs = newBodyPrefabs;
            skins = bodyPrefabs.Select(bodyPrefab =>
            {
                var modelTransform = bodyPrefab.GetComponent<ModelLocator>()?.modelTransform;
                return modelTransform?.gameObject.GetComponent<ModelSkinController>()?.skins ?? Array.Empty<SkinDef>();
            }).ToArray();
            availability.MakeAvailable();
        }

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(bodyPrefab => bodyPrefab.name == bodyName);

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
    }

    public class ResourceAvailability
    {
        readonly List<Action> onAvailable = new List<Action>();

        bool available;

        public void CallWhenAvailable(Action callback)
        {
            if (available)
            {
                callback();
                return;
            }
            onAvailable.Add(callback);
        }

        public void MakeAvailable()
        {
            if (available) return;
            available = true;
            onAvailable.ForEach(callback => callback());
            onAvailable.Clear();
        }
    }

    public class Language
    {
        readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        /// <summary>
        /// LoadStrings reads nothing in this stub, so a token with no string set resolves to
        /// itself; the game's Language loads its strings here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStrings()
        {
        }

        public void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;

        public string GetLocalizedStringByToken(string token) => strings.GetValueOrDefault(token, token);
    }

    public class SkinDef : ScriptableObject
    {
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
        public GameObjectActivation[] gameObjectActivations;
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        private void Awake()
        {
        }

        public struct GameObjectActivation
        {
        }

        public struct MeshReplacement
        {
            public Mesh mesh;
            public Renderer renderer;
        }

        public struct MinionSkinReplacement
        {
        }

        public struct ProjectileGhostReplacement
        {
        }
    }

    public class UnlockableDef : ScriptableObject
    {
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public Renderer renderer;
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public Texture portraitIcon;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }
}
