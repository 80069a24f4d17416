// The start: does the part of the game and of BepInEx around the plugin, then prints what comes back.
using System;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;
using VelvaTra;

// Builds the bodies, starts the plugin and fills the catalog; BodyCatalog.skins stays empty until
// this has run.
Host.Start();

foreach (GameObject body in Host.Bodies)
{
    Console.WriteLine(body.name + ":");
    foreach (SkinDef skin in BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)])
    {
        // Default skins made by MakeBody have no rendererInfos, so this gives null, and the test
        // on the next line then prints no material.
        Material material = skin.rendererInfos.Select(info => info.defaultMaterial).FirstOrDefault();
        // A token with no loaded string comes back unchanged, so default skins show
        // "DEFAULT_SKIN".
        Console.WriteLine("  skin " + skin.name + " \"" + Host.Language.GetLocalizedStringByToken(skin.nameToken) + "\""
            + (material ? ", material " + material.name + " with shader " + material.shader.name : ""));
    }
}

GameObject commando = Host.Model(Host.Bodies[0]);
// Row 0 is Commando because it is the first body given to SetBodyPrefabs; Single throws unless
// exactly one skin has this name.
SkinDef maMow = BodyCatalog.skins[0].Single(skin => skin.name == "MaMowSkinDef");
// MakeBody gives every renderer 70 bones, so this prints 70.
Console.WriteLine("bones before: " + Host.BaseBoneCount(commando));
// The accessories come from the hook on SkinDef.Apply, since the game's Apply does nothing here.
maMow.Apply(commando);
Console.WriteLine("MaMowSkinDef applied to " + commando.name + ":");
foreach (DynamicBone bone in commando.GetComponentsInChildren<DynamicBone>(true))
{
    // The name is the accessory instance's; the parent is the model bone it was put under.
    Console.WriteLine("  " + bone.name + " under " + bone.transform.parent.name + ": damping " + bone.m_Damping + ", elasticity " + bone.m_Elasticity
        + ", stiffness " + bone.m_Stiffness + ", inert " + bone.m_Inert + ", radius " + bone.m_Radius);
}
Console.WriteLine("bones: " + Host.BaseBoneCount(commando));
// Entry 0 is MakeBody's default skin, and applying it takes the accessories off, so the count
// returns to 0 and the bones to 70.
BodyCatalog.skins[0][0].Apply(commando);
Console.WriteLine(BodyCatalog.skins[0][0].name + " applied: accessories " + commando.GetComponentsInChildren<DynamicBone>(true).Length
    + ", bones " + Host.BaseBoneCount(commando));

/// <summary>The host's part: the game's bodies, BepInEx loading the plugin, and the game's start.</summary>
public static class Host
{
    /// <summary>
    /// The one Language that Start loads after the plugin is running.
    /// </summary>
    public static readonly Language Language = new Language();
    public static GameObject[] Bodies;

    public static void Start()
    {
        Bodies = new[] { MakeBody("CommandoBody"), MakeBody("HuntressBody"), MakeBody("CaptainBody") };
        VelvaTraPlugin plugin = new GameObject("BepInEx_Manager").AddComponent<VelvaTraPlugin>();
        // Start is a non-public instance method, called here by reflection as Unity would call it.
        typeof(VelvaTraPlugin).GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, null);
        // Runs after the plugin's Start; the tests show that a Language loaded at that point
        // answers the skins' tokens.
        Language.LoadStrings();
        // Reads each model's ModelSkinController skins into the catalog, then runs the callbacks
        // waiting on BodyCatalog.availability.
        BodyCatalog.SetBodyPrefabs(Bodies);
    }

    /// <summary>A body whose model has a default skin and renderers sharing one list of bones, "stomach" and "head" among them.</summary>
    public static GameObject MakeBody(string name, int rendererCount = 12)
    {
        var body = new GameObject(name);
        var model = new GameObject("mdl" + name);
        model.transform.SetParent(body.transform, false);
        body.AddComponent<ModelLocator>().modelTransform = model.transform;
        var armature = new GameObject("ROOT");
        armature.transform.SetParent(model.transform, false);
        var bones = new Transform[70];
        for (int i = 0; i < bones.Length; i++)
        {
            // Accessories are parented by bone name, so "stomach" (bone 10) and "head" (bone 20)
            // are the anchors.
            bones[i] = new GameObject(i == 10 ? "stomach" : i == 20 ? "head" : "bone" + i).transform;
            bones[i].SetParent(armature.transform, false);
        }
        // The default of 12 renderers can be lowered; the tests pass 1 to make a body with too few
        // renderers for a skin.
        for (int i = 0; i < rendererCount; i++)
        {
            var renderer = new GameObject(name + "Mesh" + i);
            renderer.transform.SetParent(model.transform, false);
            // All renderers share this one array until a skin with accessories gives each renderer
            // its own.
            renderer.AddComponent<SkinnedMeshRenderer>().bones = bones;
        }
        SkinDef defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
        defaultSkin.name = "skin" + name + "Default";
        defaultSkin.nameToken = "DEFAULT_SKIN";
        defaultSkin.rootObject = model;
        model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };
        return body;
    }

    public static GameObject Model(GameObject body) => body.GetComponent<ModelLocator>().modelTransform.gameObject;

    /// <summary>
    /// Reads only the first renderer's bones.
    /// </summary>
    public static int BaseBoneCount(GameObject model) => model.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].bones.Length;
}
