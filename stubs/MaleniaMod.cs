// Stand-in for the Malenia character mod, which adds the MaleniaBody character to the game.
using RoR2;
using UnityEngine;

public static class MaleniaMod
{
    public static readonly string[] RendererNames = { "body", "dress", "hair", "helmet", "sword", "finalform_cloth", "finalform_hair", "finalform_hair.001", "finalform_wings.001" };

    public static GameObject CreateBody()
    {
        var body = new GameObject("MaleniaBody");
        body.AddComponent<CharacterBody>();
        var model = new GameObject("mdlMalenia");
        model.transform.SetParent(body.transform);
        body.AddComponent<ModelLocator>().modelTransform = model.transform;
        var defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
        defaultSkin.name = "skinMaleniaDefault";
        defaultSkin.nameToken = "MALENIA_SKIN_DEFAULT_NAME";
        model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };
        foreach (var rendererName in RendererNames)
        {
            var part = new GameObject(rendererName);
            part.transform.SetParent(model.transform);
            part.AddComponent<Renderer>();
        }
        return body;
    }
}
