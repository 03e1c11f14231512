// The host's part: BepInEx loads the plugin, Unity starts it, the game fills its body catalog and loads a language.
using Hopoo_Space_Malenia;
using RoR2;
using System;
using System.Linq;
using UnityEngine;

var manager = new GameObject("BepInEx_Manager");
manager.AddComponent<Hopoo_Space_MaleniaPlugin>();
// Start runs while the catalog is still empty, before any body exists.
manager.SendMessage("Start");
var malenia = MaleniaMod.CreateBody();
BodyCatalog.SetBodyPrefabs(new[] { new GameObject("CommandoBody"), malenia });
var language = new Language();
language.LoadStrings();

// CommandoBody sits first, so FindBodyIndex gives 1 and this reads Malenia's skins from the
// catalog.
var skins = BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(malenia)];
foreach (var skin in skins)
{
    Console.WriteLine($"{malenia.name} skin {skin.name}: \"{language.GetLocalizedStringByToken(skin.nameToken)}\"");
}
var newSkin = skins.Last();
foreach (var rendererInfo in newSkin.rendererInfos)
{
    // First throws if a renderer info has no mesh replacement for the same renderer.
    var mesh = newSkin.meshReplacements.First(replacement => replacement.renderer == rendererInfo.renderer).mesh;
    Console.WriteLine($"  {rendererInfo.renderer.name}: {mesh.name}, {rendererInfo.defaultMaterial.shader.name}");
}
// The cast uses Object's implicit bool operator, which is true when the icon is not null.
Console.WriteLine($"Portrait icon set: {(bool)malenia.GetComponent<CharacterBody>().portraitIcon}");
