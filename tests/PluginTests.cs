/*
 * Drives the plug-in the way Host does: each test starts it, then gives the body catalog its
 * prefabs, and SetBodyPrefabs runs the callbacks the plug-in queued on BodyCatalog.availability.
 * The constructor resets the static state the tests read, because xunit makes a new instance for
 * every test. Bundle reads the plug-in's private static asset bundle by reflection. Skins returns
 * a body's ModelSkinController array, or null when the locator or the controller is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using KnucklesLoader;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

// All tests are in this one class, so xunit runs them one at a time over the shared static state.
public class PluginTests
{
    private readonly Shader shader = new();

    public PluginTests()
    {
        Addressables.content["RoR2/Base/Shaders/HGStandard.shader"] = shader;
        // A fresh availability drops callbacks queued by earlier tests' plug-ins, so they cannot
        // run again here.
        BodyCatalog.availability = new ResourceAvailability();
        ContentManager.unlockableDefs = [];
    }

    private static AssetBundle Bundle() =>
        (AssetBundle)typeof(KnucklesLoaderPlugin).GetField("assetBundle", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

    private static SkinDef[] Skins(GameObject body) =>
        body.GetComponent<ModelLocator>()?.modelTransform.gameObject.GetComponent<ModelSkinController>()?.skins;

    [Fact]
    public void StartGivesTheBundleMaterialTheGameShader()
    {
        Host.StartPlugin();

        // The stub bundle keeps the asset it makes on the first load, so this load returns the
        // same material the plug-in changed.
        Assert.Same(shader, Bundle().LoadAsset<Material>("Assets/Resources/KnucklesMat.mat").shader);
    }

    [Fact]
    public void KnucklesSkinIsAddedToTheLoaderAndTheCatalog()
    {
        // Knuckles is placed second, so the unlockable check below fails if the first entry is
        // picked instead of the one named Knuckles.
        ContentManager.unlockableDefs = [new UnlockableDef { cachedName = "Other" }, new UnlockableDef { cachedName = "Knuckles" }];
        var defaultSkin = new SkinDef();
        GameObject loader = Host.Body("LoaderBody", skins: [defaultSkin]);

        Host.StartPlugin();
        // The loader is at index 1, which is why the catalog entry checked below is skins[1].
        BodyCatalog.SetBodyPrefabs([Host.Body("CommandoBody"), loader]);

        SkinDef[] skins = Skins(loader);
        // SetBodyPrefabs copies the controller's array into the catalog before it runs the
        // callbacks, so this holds only if the plug-in updates both the controller and the
        // catalog.
        Assert.Same(skins, BodyCatalog.skins[1]);
        // Two skins: the default skin plus Knuckles.
        Assert.Equal(2, skins.Length);
        SkinDef skin = skins[1];
        Assert.Same(defaultSkin, Assert.Single(skin.baseSkins));
        Assert.Equal("Knuckles", skin.unlockableDef.cachedName);
        CharacterModel.RendererInfo info = Assert.Single(skin.rendererInfos);
        // The model has no renderer of its own, so index 2 is the third child mesh.
        Assert.Same(loader.GetComponent<ModelLocator>().modelTransform.gameObject.GetComponentsInChildren<Renderer>(true)[2], info.renderer);
        Assert.Same(shader, info.defaultMaterial.shader);
        Assert.Equal([null, null, Bundle().LoadAsset<Mesh>("Assets/SkinMods/KnucklesLoader/Meshes/obj1.mesh")], skin.meshReplacements.Select(static replacement => replacement.mesh));
        // A bundle without obj1 would give null here and would still pass the line above, so this
        // check is needed.
        Assert.NotNull(skin.meshReplacements[2].mesh);
        Assert.ThrowsAny<Exception>(static () => ScriptableObject.CreateInstance<SkinDef>());
    }

    [Fact]
    public void SkinNameTokenReadsKnucklesAfterEachLoad()
    {
        var language = new Language(new Dictionary<string, string> { ["LOADER_BODY_NAME"] = "Loader" });
        Host.StartPlugin();

        // LoadStrings rebuilds the table from the game strings alone, so the Knuckles name is
        // still there after the second load only if it is set again after every load.
        language.LoadStrings();
        Assert.Equal("Knuckles", language.GetString("DALNOTO_SKIN_KNUCKLESSKINDEF_NAME"));
        Assert.Equal("Loader", language.GetString("LOADER_BODY_NAME"));

        language.LoadStrings();
        Assert.Equal("Knuckles", language.GetString("DALNOTO_SKIN_KNUCKLESSKINDEF_NAME"));
    }

    /// <summary>
    /// Each case breaks one thing the skin needs: there is no LoaderBody, no locator, no
    /// controller, no default skin to base it on, or two renderers where a third is needed.
    /// </summary>
    [Fact]
    public void WarningSaysWhyAndNothingHalfBuiltIsAdded()
    {
        (GameObject body, string warning)[] cases =
        [
            (Host.Body("CommandoBody", skins: [new SkinDef()]), "\"LoaderBody\" doesn't exist"),
            (Host.Body("LoaderBody", modelLocator: false), "doesn't have \"ModelLocator\" component"),
            (Host.Body("LoaderBody", skinController: false), "doesn't have \"ModelSkinController\" component"),
            (Host.Body("LoaderBody", skins: []), "Field causing issue: Base Skins"),
            (Host.Body("LoaderBody", renderers: 2, skins: [new SkinDef()]), "Field causing issue: Renderer Infos")
        ];
        // The console is saved so it can be restored after the log is captured.
        TextWriter console = Console.Out;

        foreach ((GameObject body, string warning) in cases)
        {
            var log = new StringWriter();
            Console.SetOut(log);
            // A new availability for each case stops the plug-ins started in earlier cases from
            // running again on this body.
            BodyCatalog.availability = new ResourceAvailability();
            // The array is taken before Start, so the last assert can show it was not replaced.
            SkinDef[] skins = Skins(body);

            Host.StartPlugin();
            BodyCatalog.SetBodyPrefabs([body]);

            Assert.Contains("[Warning:Knuckles Loader] Failed to add \"KnucklesSkinDef\" skin", log.ToString());
            Assert.Contains(warning, log.ToString());
            Assert.Same(skins, Skins(body));
        }

        Console.SetOut(console);
    }
}
