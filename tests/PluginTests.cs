/*
 * Starts the plugin once for the class, fills the body catalog with MaleniaBody at index 1, and
 * checks what the plugin is expected to add: a second skin with its renderers, meshes, icons and
 * shader, a name in every language, and logged errors with no skin added when the body is
 * incomplete. The last test passes catalogs of one body each to the plugin's private
 * BodyCatalogInit through reflection.
 */
using Hopoo_Space_Malenia;
using RoR2;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class PluginTests
{
    static readonly StringWriter log = new StringWriter();
    static readonly GameObject malenia = MaleniaMod.CreateBody();
    static readonly string startLog;
    static readonly SkinDef[][] catalogSkins;

    // The plugin's state and hooks are process-wide: it starts once, as the host's part starts it.
    static PluginTests()
    {
        Console.SetOut(log);
        var manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<Hopoo_Space_MaleniaPlugin>();
        manager.SendMessage("Start");
        startLog = log.ToString();
        // CommandoBody first puts Malenia at index 1, and filling the catalog makes it available,
        // which the plugin is expected to wait for.
        BodyCatalog.SetBodyPrefabs(new[] { new GameObject("CommandoBody"), malenia });
        catalogSkins = BodyCatalog.skins;
    }

    [Fact]
    public void StartRunsToItsEndAndWaitsForTheBodyCatalog()
    {
        // An exception from Start would surface from the static constructor and fail every test
        // here, so an empty log means Start ran through without logging.
        Assert.Equal("", startLog);
    }

    static SkinDef[] Skins(GameObject body) => body.GetComponent<ModelLocator>().modelTransform.gameObject.GetComponent<ModelSkinController>().skins;

    [Fact]
    public void SkinIsAppendedToMaleniaBodyWithItsRenderersMeshesAndIcons()
    {
        var skins = Skins(malenia);
        Assert.Equal(new[] { "skinMaleniaDefault", "HGFIronCladMalenia" }, skins.Select(skin => skin.name));
        // SetBodyPrefabs takes each controller's skins array before it runs the availability
        // callbacks, so this holds only if the array with the new skin is stored in both the
        // controller and the catalog.
        Assert.Same(skins, catalogSkins[1]);
        var skin = skins[1];
        Assert.Equal(MaleniaMod.RendererNames, skin.rendererInfos.Select(info => info.renderer.name));
        Assert.Equal(MaleniaMod.RendererNames, skin.meshReplacements.Select(replacement => replacement.renderer.name));
        var meshes = new[] { "Body", "Dress", "Hair", "Helmet", "Sword", "NeoDress", "NeoHair", "NeoHelmet", "NeoWings" };
        Assert.Equal(meshes.Select(mesh => $@"Assets\SkinMods\Hopoo_Space_Malenia\Meshes\{mesh}.mesh"), skin.meshReplacements.Select(replacement => replacement.mesh.name));
        Assert.Equal(new[] { "sword" }, skin.rendererInfos.Where(info => info.ignoreOverlays).Select(info => info.renderer.name));
        Assert.NotNull(skin.icon);
        Assert.NotNull(malenia.GetComponent<CharacterBody>().portraitIcon);
    }

    [Fact]
    public void EveryLanguageNamesTheSkinSeraphim()
    {
        var english = new Language();
        var french = new Language();
        english.LoadStrings();
        french.LoadStrings();
        Assert.Equal("Seraphim", english.GetLocalizedStringByToken("SYDELIN_SKIN_HGFIRONCLADMALENIA_NAME"));
        Assert.Equal("Seraphim", french.GetLocalizedStringByToken(Skins(malenia)[1].nameToken));
    }

    [Fact]
    public void SkinMaterialHasTheGamesStandardShader()
    {
        // Stub assets are named by the key they were loaded with, and shader?.name makes a missing
        // shader fail the check instead of throwing.
        Assert.All(Skins(malenia)[1].rendererInfos, info => Assert.Equal("RoR2/Base/Shaders/HGStandard.shader", info.defaultMaterial.shader?.name));
    }

    static string BodyCatalogInit(GameObject body)
    {
        log.GetStringBuilder().Clear();
        // The catalog is already available from the static constructor, so MakeAvailable returns
        // at once and BodyCatalogInit has to be invoked by hand.
        BodyCatalog.SetBodyPrefabs(new[] { body });
        typeof(Hopoo_Space_MaleniaPlugin).GetMethod("BodyCatalogInit", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        return log.ToString();
    }

    [Fact]
    public void MissingBodyComponentOrRendererIsLoggedAndAddsNothing()
    {
        Assert.Contains("because \"MaleniaBody\" doesn't exist", BodyCatalogInit(new GameObject("CommandoBody")));

        var withoutLocator = new GameObject("MaleniaBody");
        withoutLocator.AddComponent<CharacterBody>();
        Assert.Contains("doesn't have \"ModelLocator\" component", BodyCatalogInit(withoutLocator));

        var withoutController = new GameObject("MaleniaBody");
        withoutController.AddComponent<CharacterBody>();
        withoutController.AddComponent<ModelLocator>().modelTransform = new GameObject("mdlMalenia").transform;
        Assert.Contains("doesn't have \"ModelSkinController\" component", BodyCatalogInit(withoutController));

        var withoutSword = MaleniaMod.CreateBody();
        // Renaming sword means no renderer can be found by that name, and afterwards the
        // controller and catalog entry 0 must still hold only the default skin.
        withoutSword.GetComponentsInChildren<Renderer>(true).First(renderer => renderer.name == "sword").name = "blade";
        Assert.Contains("Field causing issue: Renderer Infos", BodyCatalogInit(withoutSword));
        Assert.Single(Skins(withoutSword));
        Assert.Single(BodyCatalog.skins[0]);
    }
}
