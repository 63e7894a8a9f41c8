// The host's part: the game's content, the loader creating the plug-in, the engine calling Start, and
// the game making its body catalog ready and loading its strings.
using System;
using System.Collections.Generic;
using System.Reflection;
using KnucklesLoader;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

Addressables.content["RoR2/Base/Shaders/HGStandard.shader"] = new Shader { name = "HGStandard" };
GameObject loader = Host.Body("LoaderBody", skins: [new SkinDef { name = "skinLoaderDefault", nameToken = "LOADER_SKIN_DEFAULT_NAME" }]);
GameObject commando = Host.Body("CommandoBody", skins: [new SkinDef { name = "skinCommandoDefault" }]);

Host.StartPlugin();
BodyCatalog.SetBodyPrefabs([commando, loader]);

var language = new Language(new Dictionary<string, string>
{
    ["LOADER_BODY_NAME"] = "Loader",
    ["LOADER_SKIN_DEFAULT_NAME"] = "Default"
});
language.LoadStrings();

Console.WriteLine($"{language.GetString("LOADER_BODY_NAME")} skins in the body catalog:");
SkinDef[] skins = BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(loader)];
foreach (SkinDef skin in skins)
{
    Console.WriteLine($"  {skin.name}: {language.GetString(skin.nameToken)}");
}

if (skins[^1].rendererInfos is [var info])
{
    Console.WriteLine($"Knuckles material's shader: {info.defaultMaterial.shader?.name}");
}

public static class Host
{
    // Creates the plug-in as the loader does, and calls its Start as the engine does.
    public static void StartPlugin()
    {
        var plugin = new GameObject("BepInEx_Manager").AddComponent<KnucklesLoaderPlugin>();
        typeof(KnucklesLoaderPlugin).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
    }

    // A body prefab whose ModelLocator points at a model with a ModelSkinController and renderers under it.
    public static GameObject Body(string name, bool modelLocator = true, bool skinController = true, int renderers = 3, SkinDef[] skins = null)
    {
        var body = new GameObject(name);

        if (modelLocator)
        {
            var model = new GameObject($"{name}Model");
            body.AddComponent<ModelLocator>().modelTransform = model.transform;

            if (skinController)
            {
                model.AddComponent<ModelSkinController>().skins = skins;
            }

            for (int i = 0; i < renderers; i++)
            {
                var child = new GameObject($"{name}Mesh{i}");
                child.AddComponent<Renderer>();
                child.transform.SetParent(model.transform);
            }
        }

        return body;
    }
}
