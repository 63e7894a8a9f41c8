// Stand-in for the game's own types: the body catalog, the language, the skins and the parts of a body.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class ResourceAvailability
    {
        private bool available;

        private Action onAvailable;

        public void CallWhenAvailable(Action callback)
        {
            if (available)
            {
                callback();
            }
            else
            {
                onAvailable += callback;
            }
        }

        public void MakeAvailable()
        {
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public enum BodyIndex
    {
        None = -1
    }

    public static class BodyCatalog
    {
        public static ResourceAvailability availability = new();

        // Each body's entry is the very skins array of its model's ModelSkinController.
        public static SkinDef[][] skins = [];

        private static GameObject[] bodyPrefabs = [];

        public static void SetBodyPrefabs(GameObject[] prefabs)
        {
            bodyPrefabs = prefabs;
            skins = [.. prefabs.Select(static prefab => prefab.GetComponent<ModelLocator>()?.modelTransform?.gameObject.GetComponent<ModelSkinController>()?.skins ?? [])];
            availability.MakeAvailable();
        }

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(prefab => prefab.name == bodyName);

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
    }

    // The strings of one language: the game's own, given when it is made, and those set by token.
    public class Language(Dictionary<string, string> gameStrings)
    {
        private Dictionary<string, string> strings = [];

        public void LoadStrings() => strings = new(gameStrings);

        public void SetStringByToken(string token, string text) => strings[token] = text;

        public string GetString(string token) => strings.GetValueOrDefault(token, token);
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName;
    }

    public class CharacterModel
    {
        public struct RendererInfo
        {
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public Renderer renderer;
        }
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

        internal Renderer[] touchedRenderers;

        // Gathers the renderers that the skin touches, so it fails on a skin whose fields are still empty.
        private void Awake()
        {
            touchedRenderers = [.. rendererInfos.Select(static info => info.renderer).Concat(meshReplacements.Select(static replacement => replacement.renderer)).Distinct()];
        }

        public struct MeshReplacement
        {
            public Mesh mesh;
            public Renderer renderer;
        }

        public struct GameObjectActivation
        {
        }

        public struct MinionSkinReplacement
        {
        }

        public struct ProjectileGhostReplacement
        {
        }
    }
}

namespace RoR2.ContentManagement
{
    public static class ContentManager
    {
        public static UnlockableDef[] unlockableDefs = [];
    }
}
