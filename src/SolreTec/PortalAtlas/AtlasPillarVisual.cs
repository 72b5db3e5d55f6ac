/*
 * Turns a cloned piece prefab into a custom waystone. Build strips the prefab's existing LOD
 * groups, renderers, mesh filters and colliders, derives a family of stone materials from a
 * vanilla wall material and embedded PNG textures, and rebuilds the visual from meshes read out of
 * an embedded model resource, with each part picking its material by name. It then stacks box
 * colliders, removes snap points, attaches a crown wisp copied from the Demister's ball visual and
 * adds two orange point lights, while AtlasCrownWispBob animates that crown each frame.
 * AtlasRenameDialog hooks Enter-to-submit onto the shared TextInput, and Harmony patches drop that
 * hook whenever the dialog hides or a new request starts.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace SolreTec.PortalAtlas
{
    internal static class AtlasPillarVisual
    {
        /// <summary>
        /// Mutates the prefab in place. The stripping loops must run before anything is added,
        /// otherwise they would also destroy the new meshes, colliders and lights built below.
        /// </summary>
        internal static void Build(GameObject prefab)
        {
            // Rotation is reset so the model parts, the box colliders and the lights line up with
            // the prefab's own axes.
            prefab.transform.localRotation = Quaternion.identity;
            // LOD groups go first so none is left referring to the renderers destroyed next.
            foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true))
                Object.DestroyImmediate(group);
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                Object.DestroyImmediate(renderer);
            foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
                Object.DestroyImmediate(filter);
            // The original colliders are replaced by the box stack added further down.
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
                Object.DestroyImmediate(collider);

            // The base material copies the shared material of the first MeshRenderer under the
            // wall's WearNTear m_new object. Constructing a new Material keeps the vanilla wall's
            // shared material untouched by the edits below.
            Material stone = new(((MeshRenderer)PrefabManager.Instance.GetPrefab("stone_wall_2x1")
                .GetComponent<WearNTear>().m_new.GetComponentInChildren<MeshRenderer>(true)).sharedMaterial)
            { name = "Atlas native stone finish" };
            stone.mainTexture = PaintedStone();
            stone.color = Color.white;
            stone.mainTextureScale = Vector2.one;
            stone.mainTextureOffset = Vector2.zero;
            // A 1x1 linear texture with RGB (0.5, 0.5, 1) encodes a straight-up tangent-space
            // normal, replacing the wall's bump detail with a flat surface.
            Texture2D flat = new(1, 1, TextureFormat.RGBA32, false, true);
            flat.SetPixel(0, 0, new Color(.5f, .5f, 1f, .5f));
            flat.Apply();
            stone.SetTexture("_BumpMap", flat);
            stone.SetFloat("_Glossiness", 0f);
            stone.SetColor("_EmissionColor", Color.black);
            stone.DisableKeyword("_EMISSION");
            stone.SetFloat("_ValueNoise", 0f);
            stone.SetFloat("_ValueNoiseVertex", 0f);
            stone.SetFloat("_AddRain", 0f);
            stone.SetFloat("_RippleDistance", 0f);
            stone.SetFloat("_SpecularHighlights", 0f);
            stone.SetFloat("_GlossyReflections", 0f);
            // Here mainTexture is the texture just returned by PaintedStone, so its pixels have
            // already passed through StoneGrey.
            Texture2D source = (Texture2D)stone.mainTexture;
            Color32[] colors = source.GetPixels32();
            for (int i = 0; i < colors.Length; i++)
            {
                Color32 colour = colors[i];
                // Keeps only strongly orange pixels and paints the rest opaque black, so they emit
                // nothing. For example, (220, 140, 40) passes, since 220 > 180, 220−40 = 180 > 100
                // and 140−40 = 100 > 35. A grey (200, 200, 200) fails because r−b is 0. The byte
                // fields promote to int, so negative differences compare correctly.
                if (colour.r <= 180 || colour.r - colour.b <= 100 || colour.g - colour.b <= 35)
                    colors[i] = new Color32(0, 0, 0, 255);
            }
            Texture2D inset = new(source.width, source.height, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            inset.SetPixels32(colors);
            inset.Apply();
            stone.SetTexture("_EmissionMap", inset);
            // An emission colour above 1 makes the masked orange areas glow brighter than their
            // albedo. Every material cloned from stone after this point inherits the map and
            // colour.
            stone.SetColor("_EmissionColor", new Color(1.2f, 1.2f, 1.2f, 1f));
            stone.EnableKeyword("_EMISSION");
            // Carved and insets are separate instances identical to stone, including its emissive
            // mask, so each can be tuned on its own.
            Material carved = new(stone) { name = "Atlas painted carved stone" };
            Material insets = new(stone) { name = "Atlas painted orange insets" };
            Material mutedInsets = new(stone) { name = "Atlas unlit direction insets" };
            Color32[] mutedColors = source.GetPixels32();
            for (int i = 0; i < mutedColors.Length; i++) {
                Color32 color = mutedColors[i];
                // Rec. 709 luminance is dimmed to 45%. For example, (200, 100, 50) gives 42.52 +
                // 71.52 + 3.61 = 117.65, times .45 is 52.94, which the cast truncates to 52. The
                // maximum is 255 × .45 = 114.75, so the byte never overflows.
                byte grey = (byte)((color.r * .2126f + color.g * .7152f + color.b * .0722f) * .45f);
                mutedColors[i] = new Color32(grey, grey, grey, color.a);
            }
            Texture2D mutedTexture = new(source.width, source.height, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            mutedTexture.SetPixels32(mutedColors);
            mutedTexture.Apply();
            mutedInsets.mainTexture = mutedTexture;
            // The greyed direction insets carry no emission, unlike the orange ones.
            mutedInsets.SetColor("_EmissionColor", Color.black);
            mutedInsets.DisableKeyword("_EMISSION");
            Material masonry = new(stone) { name = "Atlas painted masonry" };
            masonry.mainTexture = PaintedStone("waystone-masonry");
            // PaintedStone returns clamped textures, so masonry switches to Repeat to let UVs
            // outside 0..1 tile.
            masonry.mainTexture.wrapMode = TextureWrapMode.Repeat;
            masonry.SetColor("_EmissionColor", Color.black);
            masonry.DisableKeyword("_EMISSION");
            WaystonePart[] parts;
            using (Stream model = Assembly.GetExecutingAssembly().GetManifestResourceStream("PortalAtlas.waystone.mesh"))
                parts = WaystoneModel.Read(model);
            foreach (WaystonePart part in parts)
            {
                // Each part supplies only vertices, UVs and triangles. Normals must be
                // recalculated before tangents, because tangent generation uses normals and UVs.
                // Bounds are recalculated for culling.
                Mesh mesh = new() { name = "Atlas waystone " + part.name };
                mesh.vertices = part.vertices;
                mesh.uv = part.uv;
                mesh.triangles = part.triangles;
                mesh.RecalculateNormals();
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                // The child takes the prefab's layer so it renders and collides under the same
                // layer rules.
                GameObject child = new("AtlasWaystone_" + part.name) { layer = prefab.layer };
                child.transform.SetParent(prefab.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = mesh;
                // Part names other than muted, masonry, orange and recess fall back to the base
                // stone material.
                child.AddComponent<MeshRenderer>().sharedMaterial = part.name == "muted" ? mutedInsets : part.name == "masonry" ? masonry : part.name == "orange" ? insets : part.name == "recess" ? carved : stone;
            }

            // Seven boxes on the root approximate the silhouette from the ground up. The first
            // spans y 0 to .07 at a .75 m footprint, and the last spans 1.39 to 1.5, matching the
            // 1.50 m height in the log below.
            Collider(prefab, new Vector3(0f, .035f, 0f), new Vector3(.75f, .07f, .75f));
            Collider(prefab, new Vector3(0f, .135f, 0f), new Vector3(.69f, .13f, .69f));
            Collider(prefab, new Vector3(0f, .25f, 0f), new Vector3(.6f, .1f, .6f));
            Collider(prefab, new Vector3(0f, .5f, 0f), new Vector3(.526f, .4f, .526f));
            Collider(prefab, new Vector3(0f, .735f, 0f), new Vector3(.62f, .075f, .62f));
            Collider(prefab, new Vector3(0f, 1.08f, 0f), new Vector3(.44f, .62f, .44f));
            Collider(prefab, new Vector3(0f, 1.445f, 0f), new Vector3(.49f, .11f, .49f));
            // The truthiness check skips entries already destroyed as descendants of an earlier
            // snap point, since DestroyImmediate also removes children.
            foreach (Transform transform in prefab.GetComponentsInChildren<Transform>(true))
                if (transform && transform != prefab.transform && transform.CompareTag("snappoint"))
                    Object.DestroyImmediate(transform.gameObject);
            // A failed wisp only logs a warning, so the pillar is still built without its crown.
            try
            {
                AddCrownWisp(prefab);
            }
            catch (System.Exception error)
            {
                UnityEngine.Debug.LogWarning("[Portal Atlas] Crown wisp could not render: " + error);
            }
            Light(prefab, "AtlasWindowGlow", new Vector3(0f, .94f, 0f), 1.2f, .45f);
            Light(prefab, "AtlasBaseGlow", new Vector3(0f, .18f, 0f), .75f, .25f);
            UnityEngine.Debug.Log("[Portal Atlas] Approved waystone built: 1.50 m shoulder height, 0.75 m footprint; native wisp crown and orange insets.");
        }

        /// <summary>
        /// Adds the box to the parent object itself rather than to a child, so every box shares the
        /// prefab's transform.
        /// </summary>
        private static void Collider(GameObject parent, Vector3 center, Vector3 size)
        {
            BoxCollider collider = parent.AddComponent<BoxCollider>();
            collider.center = center;
            collider.size = size;
        }

        /// <summary>
        /// Creates a child point light at a local position with a fixed orange colour and shadows
        /// off.
        /// </summary>
        private static void Light(GameObject parent, string name, Vector3 position, float range, float intensity)
        {
            GameObject child = new(name);
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = position;
            Light light = child.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, .33f, .05f);
            light.range = range;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
        }

        /// <summary>
        /// Loads the embedded PNG named "PortalAtlas.&lt;resource&gt;.png". LoadImage resizes the
        /// 2x2 placeholder to the image size and leaves it readable, which lets GetPixels32 work
        /// here and in Build. Each pixel is then mapped through StoneGrey.
        /// </summary>
        private static Texture2D PaintedStone(string resource = "waystone-painted")
        {
            Texture2D texture = new(2, 2, TextureFormat.RGBA32, false) { name = "Atlas approved painted finish", wrapMode = TextureWrapMode.Clamp };
            using (Stream image = Assembly.GetExecutingAssembly().GetManifestResourceStream("PortalAtlas." + resource + ".png"))
            using (MemoryStream bytes = new()) {
                image.CopyTo(bytes);
                texture.LoadImage(bytes.ToArray());
            }
            Color32[] colors = texture.GetPixels32();
            for (int i = 0; i < colors.Length; i++) colors[i] = WaystoneColours.StoneGrey(colors[i]);
            texture.SetPixels32(colors);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Skipped on a device with no graphics. The ball prefab is found through the Demister
        /// item, first as a Jotunn prefab, then from ObjectDB, via its equip status effect, with
        /// the demister_ball prefab as the fallback. If none is found it throws, which Build
        /// catches.
        /// </summary>
        private static void AddCrownWisp(GameObject parent)
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            GameObject wispPrefab = PrefabManager.Instance.GetPrefab("Demister");
            if (!wispPrefab && ObjectDB.instance) wispPrefab = ObjectDB.instance.GetItemPrefab("Demister");
            SE_Demister demister = wispPrefab ? wispPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect as SE_Demister : null;
            GameObject source = demister ? demister.m_ballPrefab : PrefabManager.Instance.GetPrefab("demister_ball");
            if (!source) throw new System.InvalidOperationException("Native wisplight visual prefab is unavailable");
            GameObject crown = new("AtlasCrownWisp");
            // The crown stays inactive while it is assembled, so the copied children do not wake
            // or start their particles before they are configured.
            crown.SetActive(false);
            crown.transform.SetParent(parent.transform, false);
            // Sits just above the 1.5 m top. The bob component overwrites this position from its
            // first Update onward.
            crown.transform.localPosition = new Vector3(0f, 1.59f, 0f);
            // Each visual is looked up by path. A path that is absent yields null, and that piece
            // is skipped.
            CopyWispVisual(source.transform.Find("demister_ball"), crown.transform, "AtlasWispCore");
            GameObject sparks = CopyWispVisual(source.transform.Find("effects/flame/sparcs_front"), crown.transform, "AtlasWispSparks");
            if (sparks) ConfigureSparks(sparks);
            CopyWispVisual(source.transform.Find("effects/flame/flare"), crown.transform, "AtlasWispHalo");
            // A small cyan light sets the crown apart from the two orange glows.
            Light light = crown.AddComponent<Light>();
            light.color = new Color(.35f, .8f, 1f);
            light.range = .8f;
            light.intensity = .55f;
            light.shadows = LightShadows.None;
            crown.AddComponent<AtlasCrownWispBob>();
            crown.SetActive(true);
        }

        /// <summary>
        /// Clones a source visual at half its scale and strips MonoBehaviours, colliders and
        /// rigidbodies, so only its appearance remains.
        /// </summary>
        private static GameObject CopyWispVisual(Transform source, Transform parent, string name)
        {
            if (!source) return null;
            GameObject child = Object.Instantiate(source.gameObject, parent, false);
            child.name = name;
            child.transform.localRotation = Quaternion.identity;
            child.transform.localScale = source.localScale * .5f;
            MeshFilter filter = child.GetComponent<MeshFilter>();
            // Centres the mesh on the parent origin using the halved scale. For example, a bounds
            // centre of (0, .2, 0) at scale .5 gives a position of (0, −.1, 0).
            child.transform.localPosition = filter && filter.sharedMesh ? -Vector3.Scale(filter.sharedMesh.bounds.center, child.transform.localScale) : Vector3.zero;
            foreach (MonoBehaviour script in child.GetComponentsInChildren<MonoBehaviour>(true)) Object.DestroyImmediate(script);
            foreach (Collider collider in child.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(collider);
            foreach (Rigidbody body in child.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(body);
            foreach (Renderer rendererComponent in child.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = rendererComponent.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (!materials[i]) continue;
                    // Materials are duplicated so that turning distortion off does not alter the
                    // native wisp's shared materials.
                    materials[i] = new Material(materials[i]);
                    materials[i].DisableKeyword("_DISTORTION_ON");
                    foreach (string property in new[] { "_DistortionEnabled", "_DistortionStrength", "_DistortionBlend" })
                        if (materials[i].HasProperty(property)) materials[i].SetFloat(property, 0f);
                    // A renderer whose shader name contains "distort" is disabled entirely,
                    // whatever its properties were set to.
                    if (materials[i].shader && materials[i].shader.name.ToLowerInvariant().Contains("distort"))
                        rendererComponent.enabled = false;
                }
                // sharedMaterials returns a copy of the array, so the edited array has to be
                // assigned back.
                rendererComponent.sharedMaterials = materials;
            }
            // The child stays hidden until the inactive crown itself is activated.
            child.SetActive(true);
            return child;
        }

        private static void ConfigureSparks(GameObject sparks)
        {
            foreach (ParticleSystem system in sparks.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Stopping and clearing first means the reconfigured system restarts without
                // leftover particles from the original setup.
                system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = system.main;
                main.loop = true;
                main.playOnAwake = true;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                main.startColor = Color.white;
                main.startLifetime = new ParticleSystem.MinMaxCurve(.8f, .95f);
                main.startSize = new ParticleSystem.MinMaxCurve(.012f, .022f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(.7f, .85f);
                main.gravityModifier = 0f;
                main.maxParticles = 12;
                ParticleSystem.EmissionModule emission = system.emission;
                emission.enabled = true;
                // At 5 per second with lifetimes up to .95 s, roughly 5 sparks are alive at once,
                // well under the cap of 12.
                emission.rateOverTime = 5f;
                emission.rateOverDistance = 0f;
                ParticleSystem.ShapeModule shape = system.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = .06f;
                shape.position = Vector3.zero;
                shape.scale = Vector3.one;
                ParticleSystem.NoiseModule noise = system.noise;
                noise.enabled = false;
                ParticleSystem.ColorOverLifetimeModule colourOverLifetime = system.colorOverLifetime;
                colourOverLifetime.enabled = true;
                Gradient colours = new();
                // Alpha fades in over the first 8% of life, holds near .85 until 70%, then fades
                // to zero.
                colours.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, .08f), new GradientAlphaKey(.85f, .7f), new GradientAlphaKey(0f, 1f) });
                colourOverLifetime.color = colours;
                ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = system.sizeOverLifetime;
                sizeOverLifetime.enabled = true;
                // Each spark shrinks linearly to a quarter of its start size.
                sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, .25f));
                ParticleSystem.ExternalForcesModule external = system.externalForces;
                external.enabled = false;
                ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
                velocity.enabled = false;
                ParticleSystem.InheritVelocityModule inherit = system.inheritVelocity;
                inherit.enabled = false;
                system.Play(true);
            }
            foreach (Renderer renderer in sparks.GetComponentsInChildren<Renderer>(true))
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (!material) continue;
                    // A tint of 1.5 brightens whichever colour properties the spark materials
                    // expose.
                    Color emission = new(1.5f, 1.5f, 1.5f, 1f);
                    foreach (string property in new[] { "_Color", "_TintColor", "_EmissionColor" })
                        if (material.HasProperty(property)) material.SetColor(property, emission);
                }
        }
    }

    internal sealed class AtlasCrownWispBob : MonoBehaviour
    {
        private void Update()
        {
            // Offset amplitude is .02 at 1.4 rad/s, a period of about 4.49 s, and the position is
            // computed by CrownPosition.
            transform.localPosition = WaystoneModel.CrownPosition(Mathf.Sin(Time.time * 1.4f) * .02f);
        }
    }

    internal static class AtlasRenameDialog
    {
        /// <summary>
        /// Static, so only one Enter listener exists at a time, and the exact delegate is kept so
        /// Detach can remove it.
        /// </summary>
        private static TMPro.TMP_InputField input;
        private static UnityEngine.Events.UnityAction<string> submit;
        /// <summary>
        /// Detaches first, opens the shared dialog with a 48-character limit, then reads its
        /// private input field by reflection. If that field is not found, the dialog still opens
        /// but without the Enter hook.
        /// </summary>
        internal static void Open(TextReceiver receiver, string topic)
        {
            Detach();
            TextInput dialog = TextInput.instance;
            dialog.RequestText(receiver, topic, 48);
            input = HarmonyLib.AccessTools.Field(typeof(TextInput), "m_inputField").GetValue(dialog) as TMPro.TMP_InputField;
            if (!input) return;
            // onSubmit can fire after the panel closes, so OnEnter runs only while the panel is
            // still active.
            submit = text => { if (dialog && dialog.m_panel.activeInHierarchy) dialog.OnEnter(); };
            input.onSubmit.AddListener(submit);
        }
        /// <summary>
        /// Safe to call repeatedly. With nothing attached, it just clears both fields.
        /// </summary>
        internal static void Detach()
        {
            if (input && submit != null) input.onSubmit.RemoveListener(submit);
            input = null;
            submit = null;
        }
        /// <summary>
        /// Clears the hook when the dialog hides and before any RequestText call. Inside Open, that
        /// prefix runs before the new field and listener are assigned, so the fresh hook survives.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(TextInput), nameof(TextInput.Hide))]
        private static class Closed { private static void Postfix() { Detach(); } }
        [HarmonyLib.HarmonyPatch(typeof(TextInput), nameof(TextInput.RequestText))]
        private static class Requested { private static void Prefix() { Detach(); } }
    }
}
