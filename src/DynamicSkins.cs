/*
 * Keeps, per skin name token, a registered SkinDef and an ordered list of accessories. When
 * SkinDef.Apply runs on a model, it puts that skin's accessories on and takes off the ones an
 * earlier skin left there. AddSkinDef and AddModification fill the two token-keyed tables.
 * SkinDefApply wraps SkinDef.Apply: it runs the original first, then checks appliedSkins, which
 * records for each model object the skin whose instances it carries. PutOn instantiates each
 * prefab under its named parent bone, splices the instance's transforms into the bone arrays of
 * the model's direct-child renderers, and can add a DynamicBone; TakeOff undoes this, newest
 * instance first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RuneFoxMods.DynamicSkins
{
    /// <summary>An accessory that a skin puts on a model: a prefab under one of the model's bones, its bones spliced in at boneIndex.</summary>
    public class Modification
    {
        /// <summary>
        /// The key looked up in the asset bundle, also quoted in warnings.
        /// </summary>
        public readonly string prefabPath;
        /// <summary>
        /// Name of the model transform the instance goes under; the first match in a depth-first
        /// search wins.
        /// </summary>
        public readonly string parentName;
        public readonly string bodyName;
        public readonly string skinNameToken;
        /// <summary>
        /// Position in each base renderer's bones where the instance's transforms are inserted.
        /// </summary>
        public readonly int boneIndex;
        /// <summary>
        /// Only when true are the instance's transforms spliced into the base renderers' bones.
        /// </summary>
        public readonly bool affectsBaseModel;
        /// <summary>
        /// Null when the bundle has no such path; AddModification warns, and PutOn skips it.
        /// </summary>
        public readonly GameObject prefab;
        /// <summary>
        /// Not readonly and not set by the constructor; when it stays null, no DynamicBone is
        /// added.
        /// </summary>
        public DynamicBoneData dynamicBoneData;

        public Modification(string prefabPath, string parentName, string bodyName, string skinNameToken, int boneIndex, bool affectsBaseModel, AssetBundle assetBundle)
        {
            this.prefabPath = prefabPath;
            this.parentName = parentName;
            this.bodyName = bodyName;
            this.skinNameToken = skinNameToken;
            this.boneIndex = boneIndex;
            this.affectsBaseModel = affectsBaseModel;
            prefab = assetBundle.LoadAsset<GameObject>(prefabPath);
        }
    }

    /// <summary>The values of the DynamicBone that a modification's instance gets; name is the transform it starts at.</summary>
    public class DynamicBoneData
    {
        /// <summary>
        /// Name of the transform inside the instance that becomes m_Root; if nothing matches,
        /// m_Root is null.
        /// </summary>
        public readonly string name;
        public readonly float damping, elasticity, stiffness, inert, radius, endLength;
        public readonly AnimationCurve dampingDistrib, elasticityDistrib, stiffnessDistrib, inertDistrib, radiusDistrib;
        public readonly Vector3 endOffset, gravity, force;
        public readonly List<DynamicBoneColliderData> colliders;
        /// <summary>
        /// Names searched for inside the instance; names that match nothing are dropped.
        /// </summary>
        public readonly List<string> exclusions;
        public readonly DynamicBone.FreezeAxis freezeAxis;

        public DynamicBoneData(string name, float damping, AnimationCurve dampingDistrib, float elasticity, AnimationCurve elasticityDistrib,
            float stiffness, AnimationCurve stiffnessDistrib, float inert, AnimationCurve inertDistrib, float radius, AnimationCurve radiusDistrib,
            float endLength, Vector3 endOffset, Vector3 gravity, Vector3 force, List<DynamicBoneColliderData> colliders, List<string> exclusions,
            DynamicBone.FreezeAxis freezeAxis)
        {
            this.name = name;
            this.damping = damping;
            this.dampingDistrib = dampingDistrib;
            this.elasticity = elasticity;
            this.elasticityDistrib = elasticityDistrib;
            this.stiffness = stiffness;
            this.stiffnessDistrib = stiffnessDistrib;
            this.inert = inert;
            this.inertDistrib = inertDistrib;
            this.radius = radius;
            this.radiusDistrib = radiusDistrib;
            this.endLength = endLength;
            this.endOffset = endOffset;
            this.gravity = gravity;
            this.force = force;
            this.colliders = colliders;
            this.exclusions = exclusions;
            this.freezeAxis = freezeAxis;
        }
    }

    public class DynamicBoneColliderData
    {
    }

    /// <summary>Puts the accessories of a dynamic skin on a model when the skin is applied, and takes them off when another is.</summary>
    public class DynamicSkinManager
    {
        private class AppliedSkin
        {
            public SkinDef skinDef;
            /// <summary>
            /// Instances in the order they were put on, which TakeOff walks in reverse.
            /// </summary>
            public readonly List<GameObject> instances = new List<GameObject>();
        }

        /// <summary>
        /// A later SkinDef with the same nameToken replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, SkinDef> skinDefs = new Dictionary<string, SkinDef>();
        /// <summary>
        /// Each list is kept in ascending boneIndex order by AddModification.
        /// </summary>
        private readonly Dictionary<string, List<Modification>> modifications = new Dictionary<string, List<Modification>>();
        /// <summary>
        /// Keyed by model object; an entry exists only while a skin's accessories are on that
        /// model.
        /// </summary>
        private readonly Dictionary<GameObject, AppliedSkin> appliedSkins = new Dictionary<GameObject, AppliedSkin>();

        /// <summary>
        /// Optional; while it is null, warnings and errors are dropped.
        /// </summary>
        public ManualLogSource InstanceLogger { get; set; }

        public void AddSkinDef(SkinDef skinDef)
        {
            skinDefs[skinDef.nameToken] = skinDef;
        }

        public void AddModification(string skinNameToken, int boneIndex, Modification modification)
        {
            // A missing prefab is still registered, only with a warning; PutOn skips it.
            if (!modification.prefab)
            {
                InstanceLogger?.LogWarning("Asset bundle has no \"" + modification.prefabPath + "\" for \"" + skinNameToken + "\"");
            }
            if (!modifications.TryGetValue(skinNameToken, out List<Modification> skinModifications))
            {
                modifications[skinNameToken] = skinModifications = new List<Modification>();
            }
            // Inserts after the last entry with an equal or lower index, keeping the list
            // ascending and equal indices in arrival order. Because PutOn splices in this order,
            // each index already counts the bones spliced before it. For example, with one
            // transform per instance and indices 61, 65, 69 on 70 bones, the instances end up at
            // 61, 65 and 69.
            int after = skinModifications.FindLastIndex(m => m.boneIndex <= boneIndex);
            skinModifications.Insert(after + 1, modification);
        }

        // Hooked onto SkinDef.Apply
        public void SkinDefApply(Action<SkinDef, GameObject> orig, SkinDef self, GameObject modelObject)
        {
            // The game's own skin changes happen first, and the accessories are added on top of
            // them.
            orig(self, modelObject);
            try
            {
                appliedSkins.TryGetValue(modelObject, out AppliedSkin applied);
                // Reapplying the same skin does nothing, so its accessories are not added a second
                // time.
                if (applied != null && applied.skinDef == self) return;
                // Any other skin, registered or not, removes the previous accessories; this is how
                // the default skin clears them.
                if (applied != null) TakeOff(modelObject, applied);
                // The SkinDef registered under the token must be this very object, so another
                // SkinDef sharing the token gets no accessories.
                if (self.nameToken != null && skinDefs.TryGetValue(self.nameToken, out SkinDef skinDef) && skinDef == self
                    && modifications.TryGetValue(self.nameToken, out List<Modification> skinModifications))
                {
                    PutOn(modelObject, self, skinModifications);
                }
            }
            catch (Exception e)
            {
                // A throw inside PutOn leaves the model recorded with the instances made so far,
                // so the next skin's TakeOff still removes them.
                InstanceLogger?.LogError(e);
            }
        }

        private void PutOn(GameObject modelObject, SkinDef skinDef, List<Modification> skinModifications)
        {
            var applied = new AppliedSkin { skinDef = skinDef };
            // Recorded before any instance is made, so a throw partway through leaves the
            // instances already made still tracked.
            appliedSkins[modelObject] = applied;
            foreach (Modification modification in skinModifications)
            {
                if (!modification.prefab) continue;
                // Searches from the model root, depth first, and takes the first transform with
                // that name.
                Transform parent = Find(modelObject.transform, modification.parentName);
                if (!parent)
                {
                    InstanceLogger?.LogWarning("Model \"" + modelObject.name + "\" has no bone \"" + modification.parentName + "\" for \"" + modification.prefabPath + "\"");
                    continue;
                }
                GameObject instance = Object.Instantiate(modification.prefab, parent, false);
                // Strips the suffix that Instantiate adds, so the instance carries the prefab's
                // own name.
                instance.name = instance.name.Replace("(Clone)", "");
                applied.instances.Add(instance);
                if (modification.affectsBaseModel)
                {
                    foreach (SkinnedMeshRenderer renderer in BaseRenderers(modelObject))
                    {
                        // Builds a fresh array for each renderer, so an array shared between
                        // renderers is never changed in place.
                        List<Transform> bones = renderer.bones.ToList();
                        // Inserts the instance root and all its descendants, depth first; an index
                        // past the end of the list throws ArgumentOutOfRangeException.
                        bones.InsertRange(modification.boneIndex, Transforms(instance.transform));
                        renderer.bones = bones.ToArray();
                    }
                }
                if (modification.dynamicBoneData != null) AddDynamicBone(instance, modification.dynamicBoneData);
            }
        }

        private void TakeOff(GameObject modelObject, AppliedSkin applied)
        {
            // Removed first, so the model counts as bare even if a destroy below throws.
            appliedSkins.Remove(modelObject);
            for (int i = applied.instances.Count - 1; i >= 0; i--)
            {
                GameObject instance = applied.instances[i];
                List<Transform> instanceBones = Transforms(instance.transform);
                foreach (SkinnedMeshRenderer renderer in BaseRenderers(modelObject))
                {
                    // Removes by reference every bone belonging to the instance. This runs even
                    // for instances that never affected the base model, and then changes nothing.
                    renderer.bones = renderer.bones.Where(bone => !instanceBones.Contains(bone)).ToArray();
                }
                Object.Destroy(instance);
            }
        }

        private static void AddDynamicBone(GameObject instance, DynamicBoneData data)
        {
            DynamicBone dynamicBone = instance.AddComponent<DynamicBone>();
            // Searched only inside the instance, root included.
            dynamicBone.m_Root = Find(instance.transform, data.name);
            dynamicBone.m_Damping = data.damping;
            dynamicBone.m_DampingDistrib = data.dampingDistrib;
            dynamicBone.m_Elasticity = data.elasticity;
            dynamicBone.m_ElasticityDistrib = data.elasticityDistrib;
            dynamicBone.m_Stiffness = data.stiffness;
            dynamicBone.m_StiffnessDistrib = data.stiffnessDistrib;
            dynamicBone.m_Inert = data.inert;
            dynamicBone.m_InertDistrib = data.inertDistrib;
            dynamicBone.m_Radius = data.radius;
            dynamicBone.m_RadiusDistrib = data.radiusDistrib;
            dynamicBone.m_EndLength = data.endLength;
            dynamicBone.m_EndOffset = data.endOffset;
            dynamicBone.m_Gravity = data.gravity;
            dynamicBone.m_Force = data.force;
            dynamicBone.m_Exclusions = data.exclusions.Select(name => Find(instance.transform, name)).Where(bone => bone != null).ToList();
            dynamicBone.m_FreezeAxis = data.freezeAxis;
        }

        // The SkinnedMeshRenderers that are direct children of the model.
        private static IEnumerable<SkinnedMeshRenderer> BaseRenderers(GameObject modelObject)
        {
            // Only direct children count, so renderers inside an accessory or deeper in the model
            // keep their bones.
            for (int i = 0; i < modelObject.transform.childCount; i++)
            {
                SkinnedMeshRenderer renderer = modelObject.transform.GetChild(i).gameObject.GetComponent<SkinnedMeshRenderer>();
                if (renderer) yield return renderer;
            }
        }

        // The transform and all under it, depth first.
        private static List<Transform> Transforms(Transform root)
        {
            // Pre-order traversal: a root A with children B (which has child C) and D gives A, B,
            // C, D.
            var transforms = new List<Transform> { root };
            for (int i = 0; i < root.childCount; i++) transforms.AddRange(Transforms(root.GetChild(i)));
            return transforms;
        }

        /// <summary>
        /// Null when nothing has the name.
        /// </summary>
        private static Transform Find(Transform root, string name) => Transforms(root).FirstOrDefault(t => t.name == name);
    }
}
