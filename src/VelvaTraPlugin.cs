/*
 * Adds three custom character skins to existing game bodies and attaches dynamic-bone physics
 * parts to them. Start installs a detour on SkinDef.Apply that routes through a
 * DynamicSkinManager, loads an asset bundle embedded in the assembly, hooks string loading for the
 * skin name tokens, moves bundle materials onto the game's HGStandard shader, and then builds the
 * dynamic-bone modifications. When the body catalog becomes available, each skin is assembled from
 * bundle meshes, materials and an icon. It is then appended to its body's ModelSkinController and
 * to BodyCatalog.skins, and announced through a per-skin event whose handler registers the SkinDef
 * with the manager. The static Instance, assetBundle and the two static helper objects are shared
 * by every stage, so the bundle has to be loaded before any stage that reads it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Permissions;
using BepInEx;
using BepInEx.Logging;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using RuneFoxMods.DynamicSkins;

#pragma warning disable CS0618

namespace VelvaTra
{
    /// <summary>
    /// BepInEx reads this attribute to identify and load the plugin; the first string is the
    /// plugin's unique id, followed by its display name and version.
    /// </summary>
    [BepInPlugin("com.PelroZo.VelvaTra", "BririVex Modpack", "1.0.0")]
    public class VelvaTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Produced only by TryCatchThrow. The message holds the label of the skin field whose
        /// assignment failed, and the inner exception holds the real error, so the Add*Skin catch
        /// blocks can log both separately.
        /// </summary>
        private sealed class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }
        /// <summary>
        /// Groups the dynamic-skin setup into four stage methods that the outer plugin calls
        /// through its VoidDelegate fields. BeforeStart runs before the bundle is loaded,
        /// AfterStart after it, and the two BodyCatalog stages around the skin creation. Only
        /// AfterStart reads assetBundle, which is why it runs last in Start.
        /// </summary>
        public class DynamicSkinExtension
        {
            #region Modification variables
            /// <summary>
            /// One Modification per physics part, three for the Commando skin, five for the
            /// Huntress skin and four for the Captain skin. InitializeModifications creates them,
            /// InitializeDynamicBones fills in their dynamicBoneData, and AddModificationsToList
            /// hands them to the manager, so the three calls must run in that order.
            /// </summary>
            private Modification MaMowSkinDefbiptail0Modification;
            private Modification MaMowSkinDefbipear0LModification;
            private Modification MaMowSkinDefbipear0RModification;
            private Modification SaiBreeSkinDefsaiear1LModification;
            private Modification SaiBreeSkinDefsaiear1RModification;
            private Modification SaiBreeSkinDefsaihairModification;
            private Modification SaiBreeSkinDefsaihair002Modification;
            private Modification SaiBreeSkinDefsaitail0Modification;
            private Modification MarkCaptainSkinDefmarkhairFrontModification;
            private Modification MarkCaptainSkinDefmarkearLModification;
            private Modification MarkCaptainSkinDefmarkearRModification;
            private Modification MarkCaptainSkinDefmarktailModification;
            #endregion Modification variables

            // Called from BeforeStart
            internal void BeforeStart()
            {
                // Instance is set at the top of Start before BeforeStart runs, so Instance.Logger
                // is already available here. Calling this stage any earlier would dereference a
                // null Instance.
                _DynamicSkinManager.InstanceLogger = Instance.Logger;

                // Detours SkinDef.Apply so every call goes through the manager's SkinDefApply. The
                // detour receives the original Apply as its first argument, followed by the
                // SkinDef and the target GameObject, matching the Action signature built here.
                MonoMod.RuntimeDetour.Hook currentHook = new
                (
                    typeof(SkinDef).GetMethod("Apply"),
                    new Action<Action<SkinDef, GameObject>, SkinDef, GameObject>(_DynamicSkinManager.SkinDefApply)
                );
                currentHook.Apply();
            }

            // Called from AfterStart
            internal void AfterStart()
            {
                // The order matters: InitializeDynamicBones writes into the Modification objects
                // created here, and AddModificationsToList passes those same objects to the
                // manager.
                InitializeModifications();
                InitializeDynamicBones();
                AddModificationsToList();
            }

            /// <summary>
            /// Runs from BodyCatalogInit before any skin is created. The raise helpers invoke these
            /// events directly, so the handlers have to be attached before
            /// AddCommandoBodyMaMowSkinDefSkin and its siblings fire them.
            /// </summary>
            internal void BeforeBodyCatalogInit()
            {
                // Subscribe to SkinAddedEvent
                CommandoBodyMaMowSkinDefSkinAddedEvent += onSkinAdded;
// All three events share the single onSkinAdded handler, because the handler only needs the
// SkinDef carried in the arguments.
HuntressBodySaiBreeSkinDefSkinAddedEvent += onSkinAdded;
CaptainBodyMarkCaptainSkinDefSkinAddedEvent += onSkinAdded;
            }

            // Called from AfterBodyCatalogInit
            internal void AfterBodyCatalogInit()
            {
            }

            /// <summary>
            /// Builds each Modification from six inputs: a prefab asset name, a "head" or "stomach"
            /// string, the body name, the skin's name token, a number, and a true flag. The static
            /// assetBundle is passed as a seventh argument, so this method must run after Start has
            /// loaded the bundle.
            /// </summary>
            private void InitializeModifications()
            {
                // The token and number given here recur unchanged in AddModificationsToList. For
                // example, biptail0 uses the Commando skin token with 69 in both places, so
                // changing one without the other makes the two calls disagree.
                MaMowSkinDefbiptail0Modification = new Modification("biptail0.prefab", "stomach", "CommandoBody", "PELROZO_SKIN_MAMOWSKINDEF_NAME", 69, true, assetBundle);
MaMowSkinDefbipear0LModification = new Modification("bipear0L.prefab", "head", "CommandoBody", "PELROZO_SKIN_MAMOWSKINDEF_NAME", 61, true, assetBundle);
MaMowSkinDefbipear0RModification = new Modification("bipear0R.prefab", "head", "CommandoBody", "PELROZO_SKIN_MAMOWSKINDEF_NAME", 65, true, assetBundle);
SaiBreeSkinDefsaiear1LModification = new Modification("saiear1L.prefab", "head", "HuntressBody", "PELROZO_SKIN_SAIBREESKINDEF_NAME", 39, true, assetBundle);
SaiBreeSkinDefsaiear1RModification = new Modification("saiear1R.prefab", "head", "HuntressBody", "PELROZO_SKIN_SAIBREESKINDEF_NAME", 43, true, assetBundle);
SaiBreeSkinDefsaihairModification = new Modification("saihair.prefab", "head", "HuntressBody", "PELROZO_SKIN_SAIBREESKINDEF_NAME", 47, true, assetBundle);
SaiBreeSkinDefsaihair002Modification = new Modification("saihair002.prefab", "head", "HuntressBody", "PELROZO_SKIN_SAIBREESKINDEF_NAME", 49, true, assetBundle);
SaiBreeSkinDefsaitail0Modification = new Modification("saitail0.prefab", "stomach", "HuntressBody", "PELROZO_SKIN_SAIBREESKINDEF_NAME", 52, true, assetBundle);
MarkCaptainSkinDefmarkhairFrontModification = new Modification("markhairFront.prefab", "head", "CaptainBody", "PELROZO_SKIN_MARKCAPTAINSKINDEF_NAME", 18, true, assetBundle);
MarkCaptainSkinDefmarkearLModification = new Modification("markearL.prefab", "head", "CaptainBody", "PELROZO_SKIN_MARKCAPTAINSKINDEF_NAME", 16, true, assetBundle);
MarkCaptainSkinDefmarkearRModification = new Modification("markearR.prefab", "head", "CaptainBody", "PELROZO_SKIN_MARKCAPTAINSKINDEF_NAME", 14, true, assetBundle);
// The Captain tail and the Huntress tail both use the number 52, but they carry different skin
// tokens, so the token/number pairs remain distinct.
MarkCaptainSkinDefmarktailModification = new Modification("marktail.prefab", "stomach", "CaptainBody", "PELROZO_SKIN_MARKCAPTAINSKINDEF_NAME", 52, true, assetBundle);
            }

            /// <summary>
            /// Gives every Modification a DynamicBoneData. In every entry all the distribution
            /// curves are null, endLength and the offset, gravity and force vectors are zero, the
            /// collider and exclusion lists are empty, and no axis is frozen. The entries differ
            /// only in name, damping, elasticity, stiffness, inert and radius.
            /// </summary>
            private void InitializeDynamicBones()
            {
                // The name passed here differs from the prefab name for some parts:
                // biptail0.prefab uses "biptail1", and bipear0L.prefab uses "bipear1L".
                MaMowSkinDefbiptail0Modification.dynamicBoneData = new DynamicBoneData
                (
                    name: "biptail1",
                    damping: 0.5f,
                    dampingDistrib: null,
                    elasticity: 0.2f,
                    elasticityDistrib: null,
                    stiffness: 0.3f,
                    stiffnessDistrib: null,
                    inert: 0.1f,
                    inertDistrib: null,
                    radius: 0.05f,
                    radiusDistrib: null,
                    endLength: 0f,
                    endOffset: new Vector3(0f, 0f, 0f),
                    gravity: new Vector3(0f, 0f, 0f),
                    force: new Vector3(0f, 0f, 0f),
                    colliders: new List<DynamicBoneColliderData>() {},
                    exclusions: new List<string>() {},
                    freezeAxis: DynamicBone.FreezeAxis.None
                );
MaMowSkinDefbipear0LModification.dynamicBoneData = new DynamicBoneData
                (
                    name: "bipear1L",
                    damping: 0.2f,
                    dampingDistrib: null,
                    elasticity: 0.05f,
                    elasticityDistrib: null,
                    stiffness: 0.7f,
                    stiffnessDistrib: null,
                    inert: 0.5f,
                    inertDistrib: null,
                    radius: 0.05f,
                    radiusDistrib: null,
                    endLength: 0,
                    endOffset: new Vector3(0,0,0),
                    gravity: new Vector3(0,0,0),
                    force: new Vector3(0,0,0),
                    colliders: new List<DynamicBoneColliderData>() {},
                    exclusions: new List<string>() {},
                    freezeAxis: DynamicBone.FreezeAxis.None
                );
MaMowSkinDefbipear0RModification.dynamicBoneData = new DynamicBoneData
                (
                    name: "bipear1R",
                    damping: 0.2f,
                    dampingDistrib: null,
                    elasticity: 0.05f,
                    elasticityDistrib: null,
                    stiffness: 0.7f,
                    stiffnessDistrib: null,
                    inert: 0.5f,
                    inertDistrib: null,
                    radius: 0.05f,
                    radiusDistrib: null,
                    endLength: 0,
                    endOffset: new Vector3(0,0,0),
                    gravity: new Vector3(0,0,0),
                    force: new Vector3(0,0,0),
                    colliders: new List<DynamicBoneColliderData>() {},
                    exclusions: new List<string>() {},
                    freezeAxis: DynamicBone.FreezeAxis.None
                );
SaiBreeSkinDefsaiear1LModification.dynamicBoneData = new DynamicBoneData
                (
                    name: "saiear2L",
                    damping: 0.2f,
                    dampingDistrib: null,
                    elasticity: 0.05f,
                    elasticityDistrib: null,
                    stiffness: 0.85f,
                    stiffnessDistrib: null,
                    inert: 0.6f,
                    inertDistrib: null,
                    radius: 0.075f,
                    radiusDistrib: null,
                    endLength: 0,
                    endOffset: new Vector3(0,0,0),
                    gravity: new Vector3(0,0,0),
                    force: new Vector3(0,0,0),
                    colliders: new List<DynamicBoneColliderData>() {},
                    exclusions: new List<string>() {},
                    freezeAxis: DynamicBone.FreezeAxis.None
                );
SaiBreeSkinDefsaiear1RModification.dynamicBoneData = new DynamicBoneData
                (
                    name: "saiear2R",
                    damping: 0.2f,
                    dampingDistrib: null,
                    elasticity: 0.05f,
                    elasticityDistrib: null,
                    stiffness: 0.85f,
                    stiffnessDistrib: null,
                    inert: 0.6f,
                    inertDistrib: null,
                    radius: 0.075f,
                    radiusDistrib: null,
                    endLength: 0,
                    endOffset: new Vector3(0,0,0),
                    gravity: new Vector3(0,0,0),
                    force: new Vector3(0,0,0),
                    colliders: new List<DynamicBoneColliderData>() {},
                    exclusions: new List<string>() {},
                    freezeAxis: DynamicBone.FreezeAxis.None
                );
// Both hair parts reuse their prefab names ("saihair", "saihair002") as the name and share the
// same values.
SaiBreeSkinDefsaihairModification.dynamicBoneData = new DynamicBoneData
                (
                    name: "saihair",
                    damping: 0.2f,
                    dampingDistrib: null,
                    elasticity: 0.05f,
                    elasticityDistrib: null,
                    stiffness: 0.5f,
                    stiffnessDistrib: null,
                    inert: 0.5f,
                    inertDistrib: null,
                    radius: 0.05f,
                    radiusDistrib: null,
                    endLength: 0,
                    endOffset: new Vector3(0,0,0),
                    gravity: new Vector3(0,0,0),
                    force: new Vector3(0,0,0),
                    colliders: new List<DynamicBoneColliderData>() {},
                    exclusions: new List<string>() {},
                    freezeAxis: DynamicBone.FreezeAxis.None
                );
SaiBreeSkinDefsaihair002Modification.dynamicBoneData = new DynamicBoneData
                (
                    name: "saihair002",
                    damping: 0.2f,
                    dampingDistrib: null,
                    elasticity: 0.05f,
                    elasticityDistrib: null,
                    stiffness: 0.5f,
                    stiffnessDistrib: null,
                    inert: 0.5f,
                    inertDistrib: null,
                    radius: 0.05f,
                    radiusDistrib: null,
                    endLength: 0,
                    endOffset: new Vector3(0,0,0),
                    gravity: new Vector3(0,0,0),
                    force: new Vector3(0,0,0),
                    colliders: new List<DynamicBoneColliderData>() {},
                    exclusions: new List<string>() {},
                    freezeAxis: DynamicBone.FreezeAxis.None
                );
SaiBreeSkinDefsaitail0Modification.dynamicBoneData = new DynamicBoneData
                (
                    name: "saitail0",
                    damping: 0.2f,
                    dampingDistrib: null,
                    elasticity: 0.05f,
                    elasticityDistrib: null,
                    stiffness: 0.8f,
                    stiffnessDistrib: null,
                    inert: 0.8f,
                    inertDistrib: null,
                    radius: 0,
                    radiusDistrib: null,
                    endLength: 0,
                    endOffset: new Vector3(0,0,0),
                    gravity: new Vector3(0,0,0),
                    force: new Vector3(0,0,0),
                    colliders: new List<DynamicBoneColliderData>() {},
                    exclusions: new List<string>() {},
                    freezeAxis: DynamicBone.FreezeAxis.None
                );
// The Captain hair, ears and tail use names taken directly from their prefab names, except for the
// tail, which uses "marktail1" for marktail.prefab.
MarkCaptainSkinDefmarkhairFrontModification.dynamicBoneData = new DynamicBoneData
                (
                    name: "markhairFront",
                    damping: 0.2f,
                    dampingDistrib: null,
                    elasticity: 0.05f,
                    elasticityDistrib: null,
                    stiffness: 0.5f,
                    stiffnessDistrib: null,
                    inert: 0.5f,
                    inertDistrib: null,
                    radius: 0.05f,
                    radiusDistrib: null,
                    endLength: 0,
                    endOffset: new Vector3(0,0,0),
                    gravity: new Vector3(0,0,0),
                    force: new Vector3(0,0,0),
                    colliders: new List<DynamicBoneColliderData>() {},
                    exclusions: new List<string>() {},
                    freezeAxis: DynamicBone.FreezeAxis.None
                );
MarkCaptainSkinDefmarkearLModification.dynamicBoneData = new DynamicBoneData
                (
                    name: "markearL",
                    damping: 0.2f,
                    dampingDistrib: null,
                    elasticity: 0.05f,
                    elasticityDistrib: null,
                    stiffness: 0.7f,
                    stiffnessDistrib: null,
                    inert: 0.5f,
                    inertDistrib: null,
                    radius: 0.05f,
                    radiusDistrib: null,
                    endLength: 0,
                    endOffset: new Vector3(0,0,0),
                    gravity: new Vector3(0,0,0),
                    force: new Vector3(0,0,0),
                    colliders: new List<DynamicBoneColliderData>() {},
                    exclusions: new List<string>() {},
                    freezeAxis: DynamicBone.FreezeAxis.None
                );
MarkCaptainSkinDefmarkearRModification.dynamicBoneData = new DynamicBoneData
                (
                    name: "markearR",
                    damping: 0.2f,
                    dampingDistrib: null,
                    elasticity: 0.05f,
                    elasticityDistrib: null,
                    stiffness: 0.7f,
                    stiffnessDistrib: null,
                    inert: 0.5f,
                    inertDistrib: null,
                    radius: 0.05f,
                    radiusDistrib: null,
                    endLength: 0,
                    endOffset: new Vector3(0,0,0),
                    gravity: new Vector3(0,0,0),
                    force: new Vector3(0,0,0),
                    colliders: new List<DynamicBoneColliderData>() {},
                    exclusions: new List<string>() {},
                    freezeAxis: DynamicBone.FreezeAxis.None
                );
MarkCaptainSkinDefmarktailModification.dynamicBoneData = new DynamicBoneData
                (
                    name: "marktail1",
                    damping: 0.2f,
                    dampingDistrib: null,
                    elasticity: 0.05f,
                    elasticityDistrib: null,
                    stiffness: 0.5f,
                    stiffnessDistrib: null,
                    inert: 0.5f,
                    inertDistrib: null,
                    radius: 0.05f,
                    radiusDistrib: null,
                    endLength: 0,
                    endOffset: new Vector3(0,0,0),
                    gravity: new Vector3(0,0,0),
                    force: new Vector3(0,0,0),
                    colliders: new List<DynamicBoneColliderData>() {},
                    exclusions: new List<string>() {},
                    freezeAxis: DynamicBone.FreezeAxis.None
                );
            }

            /// <summary>
            /// Registers each Modification with the manager under the skin's name token and number.
            /// The pairs repeat the arguments given to each Modification's constructor in
            /// InitializeModifications.
            /// </summary>
            private void AddModificationsToList()
            {
                // The manager receives the Modification object itself, so the dynamicBoneData
                // assigned earlier goes along with it.
                _DynamicSkinManager.AddModification(
                    "PELROZO_SKIN_MAMOWSKINDEF_NAME",
                    69,
                    MaMowSkinDefbiptail0Modification);
_DynamicSkinManager.AddModification(
                    "PELROZO_SKIN_MAMOWSKINDEF_NAME",
                    61,
                    MaMowSkinDefbipear0LModification);
_DynamicSkinManager.AddModification(
                    "PELROZO_SKIN_MAMOWSKINDEF_NAME",
                    65,
                    MaMowSkinDefbipear0RModification);
_DynamicSkinManager.AddModification(
                    "PELROZO_SKIN_SAIBREESKINDEF_NAME",
                    39,
                    SaiBreeSkinDefsaiear1LModification);
_DynamicSkinManager.AddModification(
                    "PELROZO_SKIN_SAIBREESKINDEF_NAME",
                    43,
                    SaiBreeSkinDefsaiear1RModification);
_DynamicSkinManager.AddModification(
                    "PELROZO_SKIN_SAIBREESKINDEF_NAME",
                    47,
                    SaiBreeSkinDefsaihairModification);
_DynamicSkinManager.AddModification(
                    "PELROZO_SKIN_SAIBREESKINDEF_NAME",
                    49,
                    SaiBreeSkinDefsaihair002Modification);
_DynamicSkinManager.AddModification(
                    "PELROZO_SKIN_SAIBREESKINDEF_NAME",
                    52,
                    SaiBreeSkinDefsaitail0Modification);
_DynamicSkinManager.AddModification(
                    "PELROZO_SKIN_MARKCAPTAINSKINDEF_NAME",
                    18,
                    MarkCaptainSkinDefmarkhairFrontModification);
_DynamicSkinManager.AddModification(
                    "PELROZO_SKIN_MARKCAPTAINSKINDEF_NAME",
                    16,
                    MarkCaptainSkinDefmarkearLModification);
_DynamicSkinManager.AddModification(
                    "PELROZO_SKIN_MARKCAPTAINSKINDEF_NAME",
                    14,
                    MarkCaptainSkinDefmarkearRModification);
_DynamicSkinManager.AddModification(
                    "PELROZO_SKIN_MARKCAPTAINSKINDEF_NAME",
                    52,
                    MarkCaptainSkinDefmarktailModification);
            }

            /// <summary>
            /// A single handler serves all three skin events. It forwards only the SkinDef and
            /// ignores the sender and the body prefab.
            /// </summary>
            private static void onSkinAdded(object sender, SkinAddedArgs e)
            {
                _DynamicSkinManager.AddSkinDef(e.skinDef);
            }
        } // DynamicSkinExtension

        /// <summary>
        /// Carries a newly created skin and the body prefab it was added to, from the raise helpers
        /// to onSkinAdded.
        /// </summary>
        public class SkinAddedArgs : EventArgs {
            public SkinDef skinDef { get; }
            public GameObject bodyPrefab { get; }
            public SkinAddedArgs(SkinDef newSkinDef, GameObject newGameObject) { skinDef = newSkinDef; bodyPrefab = newGameObject; }
        }

        /// <summary>
        /// Set at the start of Start. It stays null until then, which is what InstanceLogger checks
        /// for.
        /// </summary>
        internal static VelvaTraPlugin Instance { get; private set; }

        /// <summary>
        /// Returns null while Instance is unset. Every call site uses ?. on this property, so
        /// messages logged before Start are silently dropped rather than throwing.
        /// </summary>
        internal static ManualLogSource InstanceLogger { 
            get => Instance?.Logger;
        }
        
        /// <summary>
        /// Loaded once in Start from the embedded resource. Shader replacement, the Modification
        /// constructors and every skin lambda read it, so all of them depend on Start having run
        /// first.
        /// </summary>
        private static AssetBundle assetBundle;
        
        /// <summary>
        /// Keeps a reference to each bundle material whose shader ReplaceShaders swapped.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();
        
        /// <summary>
        /// Static instances, created when the class initializes, so they exist before Start touches
        /// them. The extension reaches the manager through this shared field.
        /// </summary>
        private static DynamicSkinExtension _DynamicSkinExtension = new DynamicSkinExtension();

        private static DynamicSkinManager _DynamicSkinManager = new DynamicSkinManager();

        /// <summary>
        /// Each stage delegate starts out null. The matching wrapper method adds the extension's
        /// handler and then invokes the combined delegate.
        /// </summary>
        public delegate void VoidDelegate();

        private static VoidDelegate BeforeStartDelegate;

        /// <summary>
        /// One event per skin. Each is raised only by its own *SkinAdded helper, which runs after
        /// the skin has been appended to the controller and the catalog.
        /// </summary>
        private static event System.EventHandler<SkinAddedArgs> CommandoBodyMaMowSkinDefSkinAddedEvent;
        private static event System.EventHandler<SkinAddedArgs> HuntressBodySaiBreeSkinDefSkinAddedEvent;
        private static event System.EventHandler<SkinAddedArgs> CaptainBodyMarkCaptainSkinDefSkinAddedEvent;

        private static VoidDelegate AfterStartDelegate;

        private static VoidDelegate BeforeBodyCatalogDelegate;

        private static VoidDelegate AfterBodyCatalogDelegate;

        /// <summary>
        /// Start follows a fixed order. It sets Instance, runs the BeforeStart stage, loads the
        /// bundle, defers skin creation until the body catalog is available, hooks language
        /// loading, swaps shaders, and finally runs the AfterStart stage. AfterStart and
        /// ReplaceShaders both read assetBundle, so they must stay after the load.
        /// </summary>
        private void Start()
        {
            // This must come before BeforeStart, which reads Instance.Logger without a null check.
            Instance = this;
            BeforeStart();

            // The embedded resource name is the default namespace followed by the file name. The
            // using block disposes the stream once LoadFromStream has returned.
            using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("VelvaTra.pelrozovelvatra"))
            {
                assetBundle = AssetBundle.LoadFromStream(manifestResourceStream);
            }

            //Body Setup
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            //Language
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), new Action<Action<Language>, Language>(LanguageLoadStrings));

            // Must follow the bundle load, since LoadMaterialsWithReplacedShader calls
            // assetBundle.LoadAsset.
            ReplaceShaders();

            AfterStart();
        }

        private void BeforeStart()
        {
            // Each call adds another copy of the handler to the delegate, so running this wrapper
            // twice would run the extension stage twice on the second call.
            BeforeStartDelegate += _DynamicSkinExtension.BeforeStart;
            BeforeStartDelegate();
        }

        private void AfterStart()
        {
            AfterStartDelegate += _DynamicSkinExtension.AfterStart;
            AfterStartDelegate();
        }

        /// <summary>
        /// The BodyCatalog stages are static because BodyCatalogInit is a static callback that has
        /// no plugin instance.
        /// </summary>
        private static void BeforeBodyCatalogInit()
        {
            BeforeBodyCatalogDelegate += _DynamicSkinExtension.BeforeBodyCatalogInit;
            BeforeBodyCatalogDelegate();
        }

        private static void AfterBodyCatalogInit()
        {
            AfterBodyCatalogDelegate += _DynamicSkinExtension.AfterBodyCatalogInit;
            AfterBodyCatalogDelegate();        
        }

        /// <summary>
        /// Every material listed here is also used as a defaultMaterial in one of the skins'
        /// renderer infos, for example MaMowMat.mat on the Commando skin and MarkMat.mat on the
        /// Captain skin.
        /// </summary>
        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader(@"RoR2/Base/Shaders/HGStandard.shader",
                "Assets/MaMowCommando/TexMat/Protogun001.mat",
"Assets/MaMowCommando/TexMat/Protogun.mat",
"Assets/MaMowCommando/TexMat/MaMowMat.mat",
"Assets/SaiBreeHuntress/TexMat/SaiBreeMat.mat",
"Assets/SaiBreeHuntress/TexMat/fluffue bow.mat",
"Assets/MarkCaptain/TexMat/MarkMat.mat");

        }

        /// <summary>
        /// Loads the game shader once, then for each path loads the material from the bundle, sets
        /// its shader, and records it in materialsWithRoRShader. A path that is missing from the
        /// bundle makes LoadAsset return null, and the shader assignment on the next line then
        /// throws.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks until the Addressables load finishes, so the shader is
            // ready before the loop uses it.
            Shader oldRoRShader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (string item in materialPaths)
            {
                Material localMat = assetBundle.LoadAsset<Material>(item);
                localMat.shader = oldRoRShader;
                materialsWithRoRShader.Add(localMat);
            }
        }

        /// <summary>
        /// Calls the original loader first, then writes the three skin tokens. This way the skins'
        /// nameToken values resolve to these display names after each load, and the original load
        /// cannot overwrite them.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);
    
            // These tokens must match the nameToken set on each SkinDef and the tokens passed to
            // the Modification constructors.
            self.SetStringByToken("PELROZO_SKIN_MAMOWSKINDEF_NAME", "Ma-mow");
self.SetStringByToken("PELROZO_SKIN_SAIBREESKINDEF_NAME", "Sai Bree");
self.SetStringByToken("PELROZO_SKIN_MARKCAPTAINSKINDEF_NAME", "Mark");
        }

        /// <summary>
        /// Hook body that never calls orig, so SkinDef.Awake does nothing while this hook is
        /// installed.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {

        }

        /// <summary>
        /// Runs once the body catalog is available. It fires the BeforeBodyCatalog stage to attach
        /// event handlers, disables SkinDef.Awake, builds the three skins, restores Awake, and then
        /// fires the AfterBodyCatalog stage.
        /// </summary>
        private static void BodyCatalogInit()
        {
            BeforeBodyCatalogInit();

            // Awake is non-public on SkinDef, so both binding flags are needed for GetMethod to
            // find it.
            MethodInfo SkinDefAwake = typeof (SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
            // ScriptableObject.CreateInstance runs Awake on the new SkinDef. With this hook in
            // place, that Awake does nothing on the still-empty skins created below.
            HookEndpointManager.Add(SkinDefAwake, new Action<Action<SkinDef>, SkinDef>(Nothing));


            
            AddCommandoBodyMaMowSkinDefSkin();
AddHuntressBodySaiBreeSkinDefSkin();
AddCaptainBodyMarkCaptainSkinDefSkin();

            // A new delegate for the same static method compares equal to the one that was added,
            // so this removes the hook installed above and restores the normal Awake for every
            // later SkinDef.
            HookEndpointManager.Remove(SkinDefAwake, new Action<Action<SkinDef>, SkinDef>(Nothing));

            AfterBodyCatalogInit();
        }



        /// <summary>
        /// Raises the Commando skin event with the plugin as sender. An event with no subscriber is
        /// null at this point, so BeforeBodyCatalogInit must already have attached onSkinAdded.
        /// </summary>
        private static void CommandoBodyMaMowSkinDefSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            CommandoBodyMaMowSkinDefSkinAddedEvent(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
        }
        /// <summary>
        /// Builds the Commando skin and appends it to the body. Missing bodies or components log a
        /// warning and return before anything is changed. Every field assignment that can fail is
        /// wrapped in TryCatchThrow, so the logged error names the field. The skins array is
        /// extended only after all the fields succeed, so a failed field leaves the body's skin
        /// list untouched.
        /// </summary>
        private static void AddCommandoBodyMaMowSkinDefSkin()
        {
            string bodyName = "CommandoBody";
            string skinname = "MaMowSkinDef";

            try
            {
                // Looks the prefab up by its body name. The Unity object null check on the next
                // line treats both a missing result and a destroyed object as absent.
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                if (!bodyPrefab)
                {
                    InstanceLogger?.LogWarning("Failed to add \"" + skinname + "\" skin because \"" + bodyName + "\" doesn't exist");
                    return;
                }

                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger?.LogWarning("Failed to add \"" + skinname + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                // If modelTransform is null, this line throws before the modelObject check below.
                // The generic catch then logs the failure.
                GameObject modelObject = modelLocator.modelTransform.gameObject;
                ModelSkinController modelSkinController = modelObject ? modelObject.GetComponent<ModelSkinController>() : null;
                if (!modelSkinController)
                {
                    InstanceLogger?.LogWarning("Failed to add \"" + skinname + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                // Passing true includes inactive renderers. The indices used below depend on the
                // order in which the model hierarchy yields them.
                Renderer[] renderers = modelObject.GetComponentsInChildren<Renderer>(true);

                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                // If the icon path is not in the bundle, LoadAsset returns null without throwing,
                // so the skin keeps a null icon rather than failing here.
                TryCatchThrow("Icon", () =>
                {
                    skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\VelvaTra\Icons\MaMowSkinDefIcon.png");
                });

                // Name, token and root are plain assignments that cannot fail, so they are not
                // wrapped.
                skin.name = skinname;
                skin.nameToken = "PELROZO_SKIN_MAMOWSKINDEF_NAME";
                skin.rootObject = modelObject;

                TryCatchThrow("Base Skins", () =>
                {
                    skin.baseSkins = Array.Empty<SkinDef>();
                });

                TryCatchThrow("Unlockable Name", () =>
                {
                    skin.unlockableDef = null;
                });

                TryCatchThrow("Game Object Activations", () =>
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });

                TryCatchThrow("Renderer Infos", () =>
                {
                    // Uses renderers 0, 3 and 6, so the model needs at least seven renderers. With
                    // six, renderers[6] throws IndexOutOfRangeException inside this lambda, and
                    // the catch logs "Field causing issue: Renderer Infos".
                    skin.rendererInfos = new CharacterModel.RendererInfo[3]{new CharacterModel.RendererInfo{defaultMaterial = assetBundle.LoadAsset<Material>(@"Assets/MaMowCommando/TexMat/Protogun001.mat"), defaultShadowCastingMode = ShadowCastingMode.On, ignoreOverlays = false, renderer = renderers[0]}, new CharacterModel.RendererInfo{defaultMaterial = assetBundle.LoadAsset<Material>(@"Assets/MaMowCommando/TexMat/Protogun.mat"), defaultShadowCastingMode = ShadowCastingMode.On, ignoreOverlays = false, renderer = renderers[3]}, new CharacterModel.RendererInfo{defaultMaterial = assetBundle.LoadAsset<Material>(@"Assets/MaMowCommando/TexMat/MaMowMat.mat"), defaultShadowCastingMode = ShadowCastingMode.On, ignoreOverlays = false, renderer = renderers[6]}};
                });

                TryCatchThrow("Mesh Replacements", () =>
                {
                    // The mesh replacements use the same renderer indices as the renderer infos,
                    // so each renderer gets both a new mesh and a new material.
                    skin.meshReplacements = new SkinDef.MeshReplacement[3]{new SkinDef.MeshReplacement{mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\VelvaTra\Meshes\MaxDyn.001.mesh"), renderer = renderers[0]}, new SkinDef.MeshReplacement{mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\VelvaTra\Meshes\MaxDyn.mesh"), renderer = renderers[3]}, new SkinDef.MeshReplacement{mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\VelvaTra\Meshes\MaMowBodyDyn.mesh"), renderer = renderers[6]}};
                });

                TryCatchThrow("Minion Skin Replacements", () =>
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });

                TryCatchThrow("Projectile Ghost Replacements", () =>
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });

                    
                // Array.Resize replaces the controller's array with a copy one slot longer. If the
                // body had 4 skins, the new array has 5 and the custom skin goes in slot 4.
                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
                // Stores the controller's resized array into the catalog's entry for this body, so
                // the catalog holds that same array instead of the old, shorter one.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;

                // Raised only after the skin has been appended, so onSkinAdded registers a SkinDef
                // that is already in use by the body.
                CommandoBodyMaMowSkinDefSkinAdded(skin, bodyPrefab); 

            } catch (FieldException expt) {
                // A FieldException means one of the labelled assignments failed. The label is
                // logged as a warning, and the original exception is logged as an error.
                InstanceLogger?.LogWarning("Failed to add \"" + skinname + "\" skin to \"" + bodyName + "\"");
                InstanceLogger?.LogWarning("Field causing issue: " + expt.Message);
                InstanceLogger?.LogError(expt.InnerException);
            } catch (Exception exp) {
                // Catches failures outside the wrapped fields, such as lookups, the catalog update
                // or the event raise. It logs the exception in full.
                InstanceLogger?.LogWarning("Failed to add \"" + skinname + "\" skin to \"" + bodyName + "\"");
                InstanceLogger?.LogError(exp);
            }
            
        }

        private static void HuntressBodySaiBreeSkinDefSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            HuntressBodySaiBreeSkinDefSkinAddedEvent(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
        }
        /// <summary>
        /// Follows the same steps as the Commando skin, but for the Huntress body, and it also
        /// deactivates one GameObject.
        /// </summary>
        private static void AddHuntressBodySaiBreeSkinDefSkin()
        {
            string bodyName = "HuntressBody";
            string skinname = "SaiBreeSkinDef";

            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                if (!bodyPrefab)
                {
                    InstanceLogger?.LogWarning("Failed to add \"" + skinname + "\" skin because \"" + bodyName + "\" doesn't exist");
                    return;
                }

                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger?.LogWarning("Failed to add \"" + skinname + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                GameObject modelObject = modelLocator.modelTransform.gameObject;
                ModelSkinController modelSkinController = modelObject ? modelObject.GetComponent<ModelSkinController>() : null;
                if (!modelSkinController)
                {
                    InstanceLogger?.LogWarning("Failed to add \"" + skinname + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                Renderer[] renderers = modelObject.GetComponentsInChildren<Renderer>(true);

                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                TryCatchThrow("Icon", () =>
                {
                    skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\VelvaTra\Icons\SaiBreeSkinDefIcon.png");
                });

                skin.name = skinname;
                skin.nameToken = "PELROZO_SKIN_SAIBREESKINDEF_NAME";
                skin.rootObject = modelObject;

                TryCatchThrow("Base Skins", () =>
                {
                    skin.baseSkins = Array.Empty<SkinDef>();
                });

                TryCatchThrow("Unlockable Name", () =>
                {
                    skin.unlockableDef = null;
                });

                TryCatchThrow("Game Object Activations", () =>
                {
                    // Hides the GameObject that owns renderers[11] while this skin is active. The
                    // model therefore needs at least twelve renderers, or this field throws first.
                    skin.gameObjectActivations = new SkinDef.GameObjectActivation[1]{new SkinDef.GameObjectActivation{gameObject = renderers[11].gameObject, shouldActivate = false}};
                });

                TryCatchThrow("Renderer Infos", () =>
                {
                    // Pairs the body material with renderer 10 and the bow material with renderer
                    // 1. The mesh replacements below use the same two indices.
                    skin.rendererInfos = new CharacterModel.RendererInfo[2]{new CharacterModel.RendererInfo{defaultMaterial = assetBundle.LoadAsset<Material>(@"Assets/SaiBreeHuntress/TexMat/SaiBreeMat.mat"), defaultShadowCastingMode = ShadowCastingMode.On, ignoreOverlays = false, renderer = renderers[10]}, new CharacterModel.RendererInfo{defaultMaterial = assetBundle.LoadAsset<Material>(@"Assets/SaiBreeHuntress/TexMat/fluffue bow.mat"), defaultShadowCastingMode = ShadowCastingMode.On, ignoreOverlays = false, renderer = renderers[1]}};
                });

                TryCatchThrow("Mesh Replacements", () =>
                {
                    skin.meshReplacements = new SkinDef.MeshReplacement[2]{new SkinDef.MeshReplacement{mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\VelvaTra\Meshes\SaiBreeDyn.mesh"), renderer = renderers[10]}, new SkinDef.MeshReplacement{mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\VelvaTra\Meshes\BowMeshDyn.mesh"), renderer = renderers[1]}};
                });

                TryCatchThrow("Minion Skin Replacements", () =>
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });

                TryCatchThrow("Projectile Ghost Replacements", () =>
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });

                    
                // Same append as in the Commando method: the array grows by one slot, and the
                // catalog entry is pointed at the new array.
                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;

                HuntressBodySaiBreeSkinDefSkinAdded(skin, bodyPrefab); 

            } catch (FieldException expt) {
                InstanceLogger?.LogWarning("Failed to add \"" + skinname + "\" skin to \"" + bodyName + "\"");
                InstanceLogger?.LogWarning("Field causing issue: " + expt.Message);
                InstanceLogger?.LogError(expt.InnerException);
            } catch (Exception exp) {
                InstanceLogger?.LogWarning("Failed to add \"" + skinname + "\" skin to \"" + bodyName + "\"");
                InstanceLogger?.LogError(exp);
            }
            
        }

        private static void CaptainBodyMarkCaptainSkinDefSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            CaptainBodyMarkCaptainSkinDefSkinAddedEvent(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
        }
        /// <summary>
        /// Follows the same steps as the Commando skin, but for the Captain body, with one replaced
        /// mesh and six extra renderer entries.
        /// </summary>
        private static void AddCaptainBodyMarkCaptainSkinDefSkin()
        {
            string bodyName = "CaptainBody";
            string skinname = "MarkCaptainSkinDef";

            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                if (!bodyPrefab)
                {
                    InstanceLogger?.LogWarning("Failed to add \"" + skinname + "\" skin because \"" + bodyName + "\" doesn't exist");
                    return;
                }

                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger?.LogWarning("Failed to add \"" + skinname + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                GameObject modelObject = modelLocator.modelTransform.gameObject;
                ModelSkinController modelSkinController = modelObject ? modelObject.GetComponent<ModelSkinController>() : null;
                if (!modelSkinController)
                {
                    InstanceLogger?.LogWarning("Failed to add \"" + skinname + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                Renderer[] renderers = modelObject.GetComponentsInChildren<Renderer>(true);

                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                TryCatchThrow("Icon", () =>
                {
                    skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\VelvaTra\Icons\MarkCaptainSkinDefIcon.png");
                });

                skin.name = skinname;
                skin.nameToken = "PELROZO_SKIN_MARKCAPTAINSKINDEF_NAME";
                skin.rootObject = modelObject;

                TryCatchThrow("Base Skins", () =>
                {
                    skin.baseSkins = Array.Empty<SkinDef>();
                });

                TryCatchThrow("Unlockable Name", () =>
                {
                    skin.unlockableDef = null;
                });

                TryCatchThrow("Game Object Activations", () =>
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });

                TryCatchThrow("Renderer Infos", () =>
                {
                    // Only renderer 0 gets a material and shadows. Renderers 1 to 6 get a null
                    // defaultMaterial, shadows off and ignoreOverlays set to true, so at least
                    // seven renderers are required.
                    skin.rendererInfos = new CharacterModel.RendererInfo[7]{new CharacterModel.RendererInfo{defaultMaterial = assetBundle.LoadAsset<Material>(@"Assets/MarkCaptain/TexMat/MarkMat.mat"), defaultShadowCastingMode = ShadowCastingMode.On, ignoreOverlays = false, renderer = renderers[0]}, new CharacterModel.RendererInfo{defaultMaterial = null, defaultShadowCastingMode = ShadowCastingMode.Off, ignoreOverlays = true, renderer = renderers[1]}, new CharacterModel.RendererInfo{defaultMaterial = null, defaultShadowCastingMode = ShadowCastingMode.Off, ignoreOverlays = true, renderer = renderers[2]}, new CharacterModel.RendererInfo{defaultMaterial = null, defaultShadowCastingMode = ShadowCastingMode.Off, ignoreOverlays = true, renderer = renderers[3]}, new CharacterModel.RendererInfo{defaultMaterial = null, defaultShadowCastingMode = ShadowCastingMode.Off, ignoreOverlays = true, renderer = renderers[4]}, new CharacterModel.RendererInfo{defaultMaterial = null, defaultShadowCastingMode = ShadowCastingMode.Off, ignoreOverlays = true, renderer = renderers[5]}, new CharacterModel.RendererInfo{defaultMaterial = null, defaultShadowCastingMode = ShadowCastingMode.Off, ignoreOverlays = true, renderer = renderers[6]}};
                });

                TryCatchThrow("Mesh Replacements", () =>
                {
                    // Only renderer 0 receives a replacement mesh. Renderers 1 to 6 are listed
                    // only in the renderer infos above.
                    skin.meshReplacements = new SkinDef.MeshReplacement[1]{new SkinDef.MeshReplacement{mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\VelvaTra\Meshes\MarkBodyDyn.mesh"), renderer = renderers[0]}};
                });

                TryCatchThrow("Minion Skin Replacements", () =>
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });

                TryCatchThrow("Projectile Ghost Replacements", () =>
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });

                    
                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;

                CaptainBodyMarkCaptainSkinDefSkinAdded(skin, bodyPrefab); 

            } catch (FieldException expt) {
                InstanceLogger?.LogWarning("Failed to add \"" + skinname + "\" skin to \"" + bodyName + "\"");
                InstanceLogger?.LogWarning("Field causing issue: " + expt.Message);
                InstanceLogger?.LogError(expt.InnerException);
            } catch (Exception exp) {
                InstanceLogger?.LogWarning("Failed to add \"" + skinname + "\" skin to \"" + bodyName + "\"");
                InstanceLogger?.LogError(exp);
            }
            
        }

        /// <summary>
        /// Runs one field assignment and converts any exception it throws into a FieldException
        /// labelled with the message. This is what lets the Add*Skin catch blocks report which
        /// field failed.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try {
                // A null action is skipped by the ?. operator and throws nothing.
                action?.Invoke();
            }
            catch (Exception ex) {
                // The original exception is kept as InnerException, and the catch blocks log it
                // from there.
                throw new FieldException(message, ex);
            }
        }
    }
}
#pragma warning restore CS0618
