/*
 * xUnit tests that drive the plugin through Host.Start, which the static constructor runs once,
 * and then check the catalog, the strings, the skins' accessories and the logged warnings.
 * Parallel runs are turned off for the assembly because the tests share the static catalog, the
 * Commando model and Console.Out. Each test that applies a skin puts the default skin back, and
 * the test that replaces the catalog restores Host.Bodies in a finally block. Logged captures what
 * the console logger writes while an action runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using RoR2;
using RuneFoxMods.DynamicSkins;
using UnityEngine;
using VelvaTra;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The plugin starts once, as the game starts it, and every test goes through that start.
public class PluginTests
{
    /// <summary>
    /// A static constructor runs once, before the first test touches the class.
    /// </summary>
    static PluginTests() => Host.Start();

    /// <summary>
    /// Looked up in the catalog on every call, so it follows whatever bodies the catalog holds at
    /// that moment.
    /// </summary>
    private static GameObject CommandoModel => Host.Model(BodyCatalog.FindBodyPrefab("CommandoBody"));

    private static string Logged(Action action)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    [Fact]
    public void StartPutsTheGameShaderOnTheSkinMaterials()
    {
        // Default skins have no rendererInfos and null materials are filtered out; Distinct counts
        // a shared material once.
        Material[] materials = BodyCatalog.skins.SelectMany(skins => skins).SelectMany(skin => skin.rendererInfos)
            .Select(info => info.defaultMaterial).Where(material => material).Distinct().ToArray();

        // The three plugin skins carry 3, 2 and 1 materials, giving 6.
        Assert.Equal(6, materials.Length);
        Assert.All(materials, material => Assert.Equal("RoR2/Base/Shaders/HGStandard.shader", material.shader.name));
    }

    [Fact]
    public void LoadingStringsNamesTheSkins()
    {
        // A fresh Language, to show the skin names come from loading strings and not from the Host
        // instance.
        var language = new Language();
        language.LoadStrings();

        Assert.Equal("Ma-mow", language.GetLocalizedStringByToken("PELROZO_SKIN_MAMOWSKINDEF_NAME"));
        Assert.Equal("Sai Bree", language.GetLocalizedStringByToken("PELROZO_SKIN_SAIBREESKINDEF_NAME"));
        Assert.Equal("Mark", language.GetLocalizedStringByToken("PELROZO_SKIN_MARKCAPTAINSKINDEF_NAME"));
    }

    [Theory]
    [InlineData("CommandoBody", "MaMowSkinDef", 3, 3, 3)]
    [InlineData("HuntressBody", "SaiBreeSkinDef", 2, 2, 2)]
    [InlineData("CaptainBody", "MarkCaptainSkinDef", 7, 1, 1)]
    public void TheCatalogHoldsEachSkinOnItsBody(string bodyName, string skinName, int rendererInfos, int materials, int meshReplacements)
    {
        GameObject body = BodyCatalog.FindBodyPrefab(bodyName);
        GameObject model = Host.Model(body);
        SkinDef[] skins = BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)];
        // The plugin's skin follows the default one that MakeBody put first.
        SkinDef skin = skins.Last();

        // The catalog must hold the controller's own array, not a copy.
        Assert.Same(model.GetComponent<ModelSkinController>().skins, skins);
        Assert.Equal(2, skins.Length);
        Assert.Equal(skinName, skin.name);
        Assert.Equal(skinName + "Icon", skin.icon.name);
        Assert.Same(model, skin.rootObject);
        Assert.Equal(rendererInfos, skin.rendererInfos.Length);
        Assert.Equal(materials, skin.rendererInfos.Count(info => info.defaultMaterial));
        Assert.Equal(meshReplacements, skin.meshReplacements.Length);
        Assert.All(skin.meshReplacements, replacement => Assert.True(replacement.mesh));
        Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
        Assert.All(skin.rendererInfos, info => Assert.Contains(info.renderer, renderers));
        if (skinName == "SaiBreeSkinDef")
        {
            SkinDef.GameObjectActivation activation = Assert.Single(skin.gameObjectActivations);
            // Index 11 is the last of the 12 renderers; MakeBody's bones carry no renderers, so
            // the renderer objects come in creation order.
            Assert.Same(renderers[11].gameObject, activation.gameObject);
            Assert.False(activation.shouldActivate);
        }
    }

    [Fact]
    public void ApplyingMaMowPutsItsAccessoriesOnAndTheDefaultSkinTakesThemOff()
    {
        GameObject model = CommandoModel;
        SkinDef[] skins = model.GetComponent<ModelSkinController>().skins;
        SkinnedMeshRenderer[] renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        // Still holds the old contents afterwards, because PutOn assigns new arrays rather than
        // changing this one.
        Transform[] bonesBefore = renderers[0].bones;

        skins[1].Apply(model);

        DynamicBone[] accessories = model.GetComponentsInChildren<DynamicBone>(true);
        // The depth-first order meets stomach (bone 10) before head (bone 20), so the tail comes
        // first.
        Assert.Equal(new[] { "biptail0 stomach", "bipear0L head", "bipear0R head" }, accessories.Select(a => a.name + " " + a.transform.parent.name));
        DynamicBone tail = accessories[0];
        Assert.Equal(new[] { 0.5f, 0.2f, 0.3f, 0.1f, 0.05f }, new[] { tail.m_Damping, tail.m_Elasticity, tail.m_Stiffness, tail.m_Inert, tail.m_Radius });
        Assert.All(renderers, renderer =>
        {
            // 70 + 3, one transform per accessory.
            Assert.Equal(bonesBefore.Length + 3, renderer.bones.Length);
            Assert.Same(accessories[1].transform, renderer.bones[61]);
            Assert.Same(accessories[2].transform, renderer.bones[65]);
            Assert.Same(accessories[0].transform, renderer.bones[69]);
        });

        skins[0].Apply(model);

        Assert.Empty(model.GetComponentsInChildren<DynamicBone>(true));
        // A destroyed object tests false through the implicit bool.
        Assert.All(accessories, accessory => Assert.False(accessory.gameObject));
        Assert.All(renderers, renderer => Assert.Equal(bonesBefore, renderer.bones));
    }

    [Fact]
    public void ABodyThatCannotTakeTheSkinLogsWhyAndGetsNothing()
    {
        // The per-skin method is private and static, so it is called directly against each catalog
        // below.
        MethodInfo addSkin = typeof(VelvaTraPlugin).GetMethod("AddCommandoBodyMaMowSkinDefSkin", BindingFlags.NonPublic | BindingFlags.Static);
        GameObject noController = Host.MakeBody("CommandoBody");
        UnityEngine.Object.Destroy(Host.Model(noController).GetComponent<ModelSkinController>());
        GameObject fewRenderers = Host.MakeBody("CommandoBody", 1);
        (GameObject[] bodies, string warning)[] cases =
        {
            (new GameObject[0], "because \"CommandoBody\" doesn't exist"),
            (new[] { new GameObject("CommandoBody") }, "doesn't have \"ModelLocator\" component"),
            (new[] { noController }, "doesn't have \"ModelSkinController\" component"),
            (new[] { fewRenderers }, "Field causing issue: Renderer Infos"),
        };
        try
        {
            foreach ((GameObject[] bodies, string warning) in cases)
            {
                // Replaces the whole catalog with just this case's bodies.
                BodyCatalog.SetBodyPrefabs(bodies);
                Assert.Contains(warning, Logged(() => addSkin.Invoke(null, null)));
            }
            // A body that is rejected keeps only its default skin.
            Assert.Single(Host.Model(fewRenderers).GetComponent<ModelSkinController>().skins);
            // After the last case, row 0 of the catalog is fewRenderers.
            Assert.Single(BodyCatalog.skins[0]);
        }
        finally
        {
            BodyCatalog.SetBodyPrefabs(Host.Bodies);
        }
    }

    [Fact]
    public void ApplyingASkinTwiceAddsItsAccessoriesOnce()
    {
        GameObject model = CommandoModel;
        SkinDef[] skins = model.GetComponent<ModelSkinController>().skins;

        skins[1].Apply(model);
        DynamicBone[] accessories = model.GetComponentsInChildren<DynamicBone>(true);
        // A second Apply of the same skin must change nothing.
        skins[1].Apply(model);

        Assert.Equal(accessories, model.GetComponentsInChildren<DynamicBone>(true));
        // 70 base bones + 3 accessory transforms.
        Assert.Equal(73, model.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].bones.Length);
        skins[0].Apply(model);
    }

    [Fact]
    public void WhatAModificationCannotDoIsLoggedAndNothingIsThrown()
    {
        GameObject model = Host.Model(Host.MakeBody("CommandoBody"));
        // The bundle knows only these two names, so missing.prefab loads as null.
        AssetBundle bundle = AssetBundle.LoadFromStream(new MemoryStream(Encoding.UTF8.GetBytes("ear.prefab\ntail.prefab")));
        var manager = new DynamicSkinManager { InstanceLogger = new ManualLogSource("test") };
        SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
        skin.nameToken = "TEST_SKIN";
        manager.AddSkinDef(skin);

        string logged = Logged(() =>
        {
            manager.AddModification("TEST_SKIN", 1, new Modification("missing.prefab", "head", "CommandoBody", "TEST_SKIN", 1, true, bundle));
            manager.AddModification("TEST_SKIN", 2, new Modification("ear.prefab", "wing", "CommandoBody", "TEST_SKIN", 2, true, bundle));
            // Index 500 is past the 70 bones, so splicing the tail throws after its instance is
            // already under stomach.
            manager.AddModification("TEST_SKIN", 500, new Modification("tail.prefab", "stomach", "CommandoBody", "TEST_SKIN", 500, true, bundle));
            // Calls the manager directly with an empty orig, without going through the hook.
            manager.SkinDefApply((self, modelObject) => { }, skin, model);
        });

        Assert.Contains("no \"missing.prefab\"", logged);
        Assert.Contains("no bone \"wing\"", logged);
        Assert.Contains("[Error:test] System.ArgumentOutOfRangeException", logged);
        // The default skin is not registered, so it only takes off what TEST_SKIN left.
        manager.SkinDefApply((self, modelObject) => { }, model.GetComponent<ModelSkinController>().skins[0], model);
        Assert.Equal(70, Host.BaseBoneCount(model));
        // Child 0 of the model is ROOT and bone 10 is stomach; the tail made before the throw is
        // gone.
        Assert.Equal(0, model.transform.GetChild(0).GetChild(10).childCount);
    }
}
