/*
 * Builds a compact furnace on a wagon and animates it. Fit copies the native smelter's textured
 * meshes, adds a procedural frame, blower wheel, ember disc, flickering light, smoke and a looping
 * burn sound, then leaves the combustion object inactive. Each frame, SurtlingFurnace.Update
 * checks the hopper for coal every 0.3 s and reads an optional IFurnacePower to decide whether the
 * fire shows, how fast the blower turns and how loud and high the crackle plays. The remaining
 * helpers add a forwarding tow handle, look up the game's own audio by prefab name, report towing
 * and input state, and read defaults from an older config file. Fit needs ZNetScene and ObjectDB
 * to be loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
namespace Solrenia.AlriRio
{
    // Compact Surtling furnace mounted on a cart. Its blower speed and crackle follow
    // the power source; without one the fire shows whenever the hopper holds coal.
    internal sealed class SurtlingFurnace : MonoBehaviour
    {
        /// <summary>
        /// Inventory checked for coal. If it is null, fueled stays false.
        /// </summary>
        [SerializeField] private Container hopper;
        /// <summary>
        /// Only read through the IFurnacePower interface. A component that doesn't implement it
        /// counts as no power source.
        /// </summary>
        [SerializeField] private MonoBehaviour powerSource;
        /// <summary>
        /// Combustion object holding the ember disc, light, smoke and burn loop. Update does
        /// nothing until it is set.
        /// </summary>
        [SerializeField] private GameObject hot;
        [SerializeField] private Transform fan;
        [SerializeField] private AudioSource crackle;
        /// <summary>
        /// Time.time of the next hopper check. It starts at 0, so the first Update always checks.
        /// </summary>
        private float checkAt;
        /// <summary>
        /// Blower rotation in degrees, kept within 0 to 360.
        /// </summary>
        private float angle;
        /// <summary>
        /// Current blower speed in degrees per second, eased toward a target each frame.
        /// </summary>
        private float speed;
        /// <summary>
        /// Cached result of the last hopper check, reused between checks.
        /// </summary>
        private bool fueled;
        // Copies the native smelter's meshes and materials into a compact furnace under
        // the given parent, then adds its base, blower, embers, light, smoke and burn loop.
        // Returns false if the native renderers could not be copied.
        internal static bool Fit(Transform parent, Vector3 center, float height, Container hopper,
            MonoBehaviour powerSource = null, bool exposedWheel = false)
        {
            // If the scene isn't loaded or has no smelter prefab, nothing is built and Fit returns
            // false.
            GameObject smelterPrefab = ZNetScene.instance?.GetPrefab("smelter");
            Smelter smelter = smelterPrefab == null ? null : smelterPrefab.GetComponent<Smelter>();
            if (smelter == null)
            {
                return false;
            }
            // Everything built below hangs under this root, so destroying it removes the whole
            // furnace.
            Transform root = WagonModel.Child(parent, "Compact Surtling furnace", center);
            Transform nativeBody = WagonModel.Child(root, "Vanilla furnace body", Vector3.zero);
            if (!CopyNativeExterior(smelter, nativeBody, height))
            {
                // Only the empty body node exists at this point, so the failed copy leaves nothing
                // behind.
                UnityEngine.Object.Destroy(root.gameObject);
                return false;
            }
            // The exposed-wheel variant sits on a thinner dark base plate.
            ObjectDB db = ObjectDB.instance;
            WagonModel frame = new WagonModel(db, root);
            if (exposedWheel)
            {
                // Footprint scales with height, but plate thickness is fixed.
                frame.Box("dark", 0f, 0.015f, 0f, height * 0.82f, 0.035f, height * 0.77f);
            }
            else
            {
                frame.Box("finewood", 0f, 0.04f, 0f, height * 0.83f, 0.1f, height * 0.74f);
            }
            // Side rails with bronze studs at each end.
            for (int side = -1; side <= 1; side += 2)
            {
                frame.Box(exposedWheel ? "dark" : "iron", side * height * 0.35f,
                    exposedWheel ? 0.031f : 0.066f, 0f,
                    exposedWheel ? 0.038f : 0.07f, exposedWheel ? 0.04f : 0.072f, height * 0.78f);
                for (int end = -1; end <= 1; end += 2)
                {
                    frame.Cylinder("bronze", side * height * 0.35f, exposedWheel ? 0.053f : 0.105f,
                        end * height * 0.31f, exposedWheel ? 0.014f : 0.026f, 0.019f, Vector3.zero);
                }
            }
            // Front iron housing around the blower.
            if (!exposedWheel)
            {
                // The housing sits at z = -0.43·height, just behind the blower at -0.52·height.
                frame.Cylinder("iron", 0f, height * 0.44f, -height * 0.43f, height * 0.14f, 0.15f,
                    new Vector3(90f, 0f, 0f));
            }
            frame.Commit();
            // Blower wheel at the front of the chamber. Its speed follows the power source.
            Transform fanRoot = WagonModel.Child(root, "Furnace blower", new Vector3(0f, height * 0.44f,
                -height * 0.52f));
            WagonModel blower = new WagonModel(db, fanRoot);
            if (exposedWheel)
            {
                // A twelve-segment dark rim with six bronze spokes around a dark hub.
                Vector3[] petal = new Vector3[12];
                for (int i = 0; i < petal.Length; i++)
                {
                    // Twelve points on a circle of radius 0.2·height, 30° apart. For example, i =
                    // 3 is rotated 90° about z.
                    petal[i] = Quaternion.Euler(0f, 0f, i * 360f / 12f) * Vector3.up * (height * 0.2f);
                }
                for (int i = 0; i < 12; i++)
                {
                    // (i + 1) % 12 joins petal 11 back to petal 0, closing the rim.
                    blower.Beam("dark", petal[i], petal[(i + 1) % 12], 0.019f, 0.026f);
                }
                for (int i = 0; i < 12; i += 2)
                {
                    // Uses every other petal (0, 2 … 10), giving six spokes. Each runs from 22% to
                    // 93% of the radius, so it clears both hub and rim.
                    blower.Beam("aged_bronze", petal[i] * 0.22f, petal[i] * 0.93f, 0.016f, 0.022f);
                }
                blower.Cylinder("dark", 0f, 0f, 0f, height * 0.048f, 0.043f, new Vector3(90f, 0f, 0f));
            }
            else
            {
                blower.Cylinder("bronze", 0f, 0f, 0f, height * 0.064f, 0.061f, new Vector3(90f, 0f, 0f));
                for (int i = 0; i < 5; i++)
                {
                    // Five blades 72° apart, each placed at 0.081·height from the hub and turned
                    // to its own angle.
                    float angle = i * 72f;
                    Vector3 end = Quaternion.Euler(0f, 0f, angle) * Vector3.up * (height * 0.081f);
                    blower.Box("iron", end.x, end.y, 0f, height * 0.07f, height * 0.12f, 0.025f, new Vector3(0f, 0f, angle));
                }
            }
            blower.Commit();
            // Update shows and hides everything under this node with a single SetActive call.
            GameObject hotroot = WagonModel.Child(root, "Furnace combustion", Vector3.zero).gameObject;
            // A glowing ember disc behind the blower.
            WagonModel coaldisc = new WagonModel(db, hotroot.transform);
            coaldisc.Cylinder("ember", 0f, height * 0.44f, -height * 0.49f, height * 0.11f, 0.018f,
                new Vector3(90f, 0f, 0f));
            coaldisc.Commit();
            // The light sits slightly in front of the ember disc (z = -0.55·height against
            // -0.49·height).
            Light hearth = WagonModel.Child(hotroot.transform, "Coal fire light", new Vector3(0f,
                height * 0.44f, -height * 0.55f)).gameObject.AddComponent<Light>();
            hearth.type = LightType.Point;
            hearth.color = new Color(1f, 0.47f, 0.17f);
            hearth.range = 1.8f;
            hearth.intensity = 0.65f;
            // The glow component sets intensity every frame, so 0.65 only holds until its first
            // Update.
            hearth.gameObject.AddComponent<SurtlingFurnaceGlow>();
            // Takes its material from the first smoke particle renderer in the smelter prefab,
            // else the kiln prefab.
            SurtlingEffects.AddSmoke(hotroot.transform, new Vector3(0f, height * 0.86f, 0f),
                "smelter", "charcoal_kiln");
            // Adds the AudioSource to hotroot that is read back a few lines below. If no clip is
            // found, none is added.
            SurtlingEffects.AddKilnLoop(smelter, hotroot);
            SurtlingFurnace furnace = root.gameObject.AddComponent<SurtlingFurnace>();
            furnace.hopper = hopper;
            furnace.powerSource = powerSource;
            furnace.hot = hotroot;
            furnace.fan = fanRoot;
            // Null when AddKilnLoop found no clip, and Update then skips all audio work.
            furnace.crackle = hotroot.GetComponent<AudioSource>();
            // A powered furnace starts silent and Update raises the volume toward its target. An
            // unpowered one keeps the loop's own volume.
            if (powerSource != null && furnace.crackle != null)
            {
                furnace.crackle.volume = 0f;
            }
            // Stays hidden until Update sees coal, burning or a fuelled occupied source.
            hotroot.SetActive(false);
            return true;
        }

        /// <summary>
        /// Uses the first LOD's renderers when a LODGroup exists, otherwise every MeshRenderer. It
        /// skips parts with no mesh, material or main texture, and anything under the smelter's
        /// m_enabledObject. It then fits the kept parts so their combined height equals the height
        /// argument, with the bottom centre at the target's origin.
        /// </summary>
        private static bool CopyNativeExterior(Smelter smelter, Transform target, float height)
        {
            Transform prefab = smelter.transform;
            LODGroup lod = prefab.GetComponentInChildren<LODGroup>(true);
            MeshRenderer[] native = lod == null
                ? prefab.GetComponentsInChildren<MeshRenderer>(true)
                : lod.GetLODs().FirstOrDefault().renderers?.OfType<MeshRenderer>().ToArray();
            if (native == null)
            {
                return false;
            }

            List<(MeshRenderer renderer, Mesh mesh)> copied = new List<(MeshRenderer, Mesh)>();
            Bounds local = new Bounds();
            foreach (MeshRenderer renderer in native)
            {
                Mesh mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null || renderer.sharedMaterial == null || renderer.sharedMaterial.mainTexture == null
                    || (smelter.m_enabledObject != null && renderer.transform.IsChildOf(smelter.m_enabledObject.transform)))
                {
                    continue;
                }
                copied.Add((renderer, mesh));
                Bounds box = mesh.bounds;
                // Bit 0 picks x, bit 1 picks y and bit 2 picks z. Corner 5 (binary 101) is (max.x,
                // min.y, max.z).
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 world = renderer.transform.TransformPoint(new Vector3((corner & 1) == 0 ? box.min.x : box.max.x,
                        (corner & 2) == 0 ? box.min.y : box.max.y, (corner & 4) == 0 ? box.min.z : box.max.z));
                    Vector3 point = prefab.InverseTransformPoint(world);
                    // The first corner of the first kept mesh seeds the bounds. A default Bounds
                    // would wrongly include the prefab origin.
                    if (copied.Count == 1 && corner == 0)
                    {
                        local = new Bounds(point, Vector3.zero);
                    }
                    else
                    {
                        local.Encapsulate(point);
                    }
                }
            }
            // Fails if nothing was kept or the parts are under 0.05 tall, which keeps the scale
            // below from blowing up.
            if (copied.Count == 0 || local.size.y < 0.05f)
            {
                return false;
            }

            // Example: parts 2.5 tall and height 1 give scale 0.4. A part at (0.5, 1.0, 0) with
            // origin (0, 0, 0) lands at (0.2, 0.4, 0).
            float scale = height / local.size.y;
            Vector3 origin = new Vector3(local.center.x, local.min.y, local.center.z);
            foreach ((MeshRenderer renderer, Mesh mesh) in copied)
            {
                Transform part = WagonModel.Child(target, renderer.name,
                    (prefab.InverseTransformPoint(renderer.transform.position) - origin) * scale);
                // Rotation relative to the prefab root, so the prefab's own placement doesn't
                // carry over.
                part.localRotation = Quaternion.Inverse(prefab.rotation) * renderer.transform.rotation;
                Vector3 parent = prefab.lossyScale;
                Vector3 own = renderer.transform.lossyScale;
                // The per-axis ratio of part to prefab world scale turns each part's scale into
                // one relative to the prefab.
                part.localScale = scale * new Vector3(own.x / parent.x, own.y / parent.y, own.z / parent.z);
                part.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                // Materials are shared with the native smelter, so changing them here would change
                // the original too.
                part.gameObject.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
            }
            return true;
        }

        private void Update()
        {
            if (hot == null)
            {
                return;
            }
            if (Time.time >= checkAt)
            {
                // Inventory lookups run at most about three times a second. The fan and audio
                // still update every frame.
                checkAt = Time.time + 0.3f;
                // Any coal item in the hopper counts as fuel.
                fueled = hopper?.GetInventory()?.GetItem("Coal", -1, true) != null;
            }
            IFurnacePower power = powerSource as IFurnacePower;
            bool burning = power != null && power.IsBurning;
            float load = power == null ? 0f : power.EngineLoad;
            // Lets an occupied source with fuel show the fire and idle the blower even when it
            // isn't burning.
            bool freestanding = power != null && power.Occupied && power.HasFuel;
            bool drawing = fueled || burning || freestanding;
            if (hot.activeSelf != drawing) hot.SetActive(drawing);
            // Burning targets 330 to 740 °/s by load, so load 0.5 gives 535. Idle fire targets 95
            // and no fire targets 0. The change is capped at 1100 °/s², so 0 to 740 takes about
            // 0.67 s.
            speed = Mathf.MoveTowards(speed, burning ? Mathf.Lerp(330f, 740f, load)
                : (drawing ? 95f : 0f), Time.deltaTime * 1100f);
            // Repeat wraps the angle, so it never grows without bound.
            angle = Mathf.Repeat(angle + speed * Time.deltaTime, 360f);
            fan.localRotation = Quaternion.Euler(0f, 0f, angle);

            if (crackle == null)
            {
                return;
            }
            // Without a power source the pitch is fixed and the volume is left as Fit set it.
            if (power == null)
            {
                crackle.pitch = 0.87f; // early, unpowered cart behaves as before
                return;
            }
            // Mathf.Lerp clamps load to 0–1. At load 0.5 a burning marine source aims for 0.385
            // volume, a land one for 0.132.
            float targetVolume = power.Marine
                ? (burning ? Mathf.Lerp(0.15f, 0.62f, load) : 0.055f)
                : (burning ? Mathf.Lerp(0.054f, 0.21f, load) : 0.041f);
            float targetPitch = burning ? Mathf.Lerp(0.81f, 1.23f, load) : 0.76f;
            // Volume moves at most 1.9 and pitch at most 2.1 per second, so changes in load ramp
            // in rather than jump.
            crackle.volume = Mathf.MoveTowards(crackle.volume, targetVolume, Time.deltaTime * 1.9f);
            crackle.pitch = Mathf.MoveTowards(crackle.pitch, targetPitch, Time.deltaTime * 2.1f);
        }
    }

    internal static class SurtlingEffects
    {
        // Copies the native kiln's burn loop onto the furnace's combustion object.
        internal static void AddKilnLoop(Smelter kiln, GameObject flame)
        {
            // Searches the lit object (or the whole kiln if there is none). Descending order on
            // the bool puts looping sources first, then the first with any clip is taken. The
            // fallback searches the whole kiln for a looping source only.
            AudioSource loop = (kiln.m_enabledObject != null ? kiln.m_enabledObject : kiln.gameObject)
                .GetComponentsInChildren<AudioSource>(true)
                .OrderByDescending(audio => audio.loop).FirstOrDefault(audio => Clip(audio) != null);
            AudioClip clip = loop != null ? Clip(loop) : null;
            if (clip == null)
            {
                loop = kiln.GetComponentsInChildren<AudioSource>(true)
                    .FirstOrDefault(audio => audio.loop && Clip(audio) != null);
                clip = loop != null ? Clip(loop) : null;
            }
            if (clip == null)
            {
                ZLog.LogWarning("Surtling furnace: charcoal kiln burn loop was unavailable.");
                return;
            }

            AudioSource source = flame.AddComponent<AudioSource>();
            // If the chosen source has a ZSFX, its volume range replaces the source's own volume.
            ZSFX envelope = loop.GetComponent<ZSFX>();
            source.clip = clip;
            source.loop = true;
            source.playOnAwake = true;
            source.spatialBlend = loop.spatialBlend;
            // Midpoint of the ZSFX range. For example, 0.4 and 0.8 give 0.6.
            source.volume = envelope != null ? (envelope.m_minVol + envelope.m_maxVol) * 0.5f : loop.volume;
            source.pitch = loop.pitch;
            source.rolloffMode = loop.rolloffMode;
            source.minDistance = loop.minDistance;
            source.maxDistance = loop.maxDistance;
            source.outputAudioMixerGroup = loop.outputAudioMixerGroup;
        }

        internal static void AddSmoke(Transform furnace, Vector3 point, params string[] sources)
        {
            ZNetScene scene = ZNetScene.instance;
            // Prefabs are searched in argument order. The first renderer whose name contains
            // "smoke" in any case and that has a material wins. Missing prefabs are skipped.
            ParticleSystemRenderer smoke = sources.Select(id => scene.GetPrefab(id)).Where(prefab => prefab != null)
                .SelectMany(prefab => prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                .FirstOrDefault(part => part.name.IndexOf("smoke",
                    StringComparison.OrdinalIgnoreCase) >= 0 && part.sharedMaterial != null);
            // Without a smoke material no particle system is added at all.
            if (smoke == null)
            {
                return;
            }

            Transform smokeRoot = WagonModel.Child(furnace, "Chimney smoke", point);
            ParticleSystem particles = smokeRoot.gameObject.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = particles.main;
            main.loop = true;
            // World space lets puffs stay behind as the wagon moves instead of following it.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSize = new ParticleSystem.MinMaxCurve(0.095f, 0.15f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.25f, 2.15f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.34f, 0.52f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.34f, 0.3f, 0.26f, 0.29f),
                new Color(0.48f, 0.45f, 0.4f, 0.37f));
            // Capped at 14 particles, with 4 emitted per second.
            main.maxParticles = 14;
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.radius = 0.028f;
            shape.angle = 14f;
            // A cone emits along local z. Turning -90° about x points it straight up.
            smokeRoot.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = 4f;
            ParticleSystem.ColorOverLifetimeModule color = particles.colorOverLifetime;
            color.enabled = true;
            // Alpha rises from 0 to 0.75 at 24% of a particle's life, then fades to 0.
            color.color = new ParticleSystem.MinMaxGradient(new Gradient
            {
                colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                alphaKeys = new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.75f, 0.24f),
                    new GradientAlphaKey(0f, 1f) }
            });
            ParticleSystem.SizeOverLifetimeModule size = particles.sizeOverLifetime;
            size.enabled = true;
            // Each puff grows from 0.64 to 2.8 times its start size over its life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.64f, 1f, 2.8f));
            // Only the material is borrowed. The renderer itself is the one that came with the new
            // ParticleSystem.
            smokeRoot.GetComponent<ParticleSystemRenderer>().sharedMaterial = smoke.sharedMaterial;
        }

        /// <summary>
        /// Returns the source's own clip, else the first non-null ZSFX clip, else null.
        /// </summary>
        internal static AudioClip Clip(AudioSource audio)
        {
            AudioClip clip = audio.clip;
            if (clip != null)
            {
                return clip;
            }

            ZSFX effect = audio.GetComponent<ZSFX>();
            return effect == null ? null : effect.m_audioClips.FirstOrDefault(existing => existing != null);
        }

    }

    public sealed class SurtlingFurnaceGlow : MonoBehaviour
    {
        private Light glow;
        private float phase;
        private void Awake()
        {
            glow = GetComponent<Light>();
            // The lowest 8 bits of the instance ID, divided by 32, give a phase of 0 to about 7.97
            // rad, so separate lights flicker out of step. An ID of 300 gives 44 × 0.03125 =
            // 1.375.
            phase = (GetInstanceID() & 255) * 0.03125f;
        }

        private void Update()
        {
            // Two sine waves at different rates keep the intensity between about 0.465 and 0.855.
            glow.intensity = 0.66f + Mathf.Sin(phase + Time.time * 7.1f) * 0.13f
                + Mathf.Sin(phase + Time.time * 13.8f) * 0.065f;
        }
    }

    // Raised tow handle on a wagon. Hover text and interaction are passed on to the
    // wagon itself, after a ward access check.
    public sealed class GroundedHitch : MonoBehaviour, Hoverable, Interactable
    {
        private Vagon wagon;

        /// <summary>
        /// The wagon is looked up once, from this object or its parents.
        /// </summary>
        private void Awake() => wagon = GetComponentInParent<Vagon>();
        public string GetHoverName() => wagon.GetHoverName();
        public string GetHoverText() => wagon.GetHoverText();
        public float GetHoverOffset() => wagon.GetHoverOffset();
        public bool Interact(Humanoid user, bool hold, bool alt)
            => !hold && PrivateArea.CheckAccess(transform.position, 0f, true, false) && wagon.Interact(user, hold, alt);
        /// <summary>
        /// No item can be used on the handle.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        internal static void AddHandle(Vagon wagon)
        {
            Transform root = wagon.transform;
            Vector3 center = wagon.m_attachPoint.localPosition;
            // Keeps the attach point's x and z but fixes the height at 0.98.
            center.y = 0.98f;

            Component control = WagonModel.Child(root, "Raised tow handle", Vector3.zero);
            GroundedHitch marker = control.gameObject.AddComponent<GroundedHitch>();
            // The collider must exist before ConfigureControl, which returns early without one.
            control.gameObject.AddComponent<BoxCollider>();
            // The trigger box sits slightly above the attach point.
            ConfigureControl(marker, root, center + Vector3.up * 0.22f, new Vector3(1f, 0.88f, 0.76f));
        }

        internal static void ConfigureControl(Component control, Transform root, Vector3 center, Vector3 size)
        {
            BoxCollider collider = control == null ? null : control.GetComponent<BoxCollider>();
            if (collider == null)
            {
                return;
            }
            // Reparenting keeps local values, which are then reset so only center and size decide
            // placement.
            control.transform.SetParent(root, false);
            control.transform.localPosition = center;
            control.transform.localRotation = Quaternion.identity;
            control.transform.localScale = Vector3.one;
            collider.center = Vector3.zero;
            collider.size = size;
            // A trigger, so the handle box doesn't collide with anything.
            collider.isTrigger = true;
        }
    }

    internal static class NativeAudio
    {
        // Reuses the game's own clips by name from the ZNetScene prefab, so the trailer
        // plays audio that already exists in the client rather than shipping more.
        internal static AudioClip[] GameAudio(string name)
        {
            // Never returns null. It tries ZSFX clips first, then the first AudioSource clip, and
            // otherwise returns an empty array.
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene == null ? null : scene.GetPrefab(name);
            if (prefab == null)
            {
                return Array.Empty<AudioClip>();
            }

            AudioClip[] sounds = prefab.GetComponentInChildren<ZSFX>(true)?.m_audioClips?
                .Where(clip => clip != null).ToArray();
            if (sounds != null && sounds.Length > 0)
            {
                return sounds;
            }

            AudioSource loop = prefab.GetComponentInChildren<AudioSource>(true);
            return loop != null && loop.clip != null ? new[] { loop.clip } : Array.Empty<AudioClip>();
        }

        internal static void Cue(string effect, Vector3 at, float volume)
        {
            AudioClip[] sound = GameAudio(effect);
            if (sound.Length != 0)
            {
                // The integer Random.Range excludes its upper bound, so any clip index can be
                // picked.
                AudioSource.PlayClipAtPoint(sound[UnityEngine.Random.Range(0, sound.Length)], at, volume);
            }
        }
    }

    // Helpers for towing state, input blocking and the hitch sound.
    internal static class VehicleUse
    {
        /// <summary>
        /// Reflection handle to Vagon's private static m_instances list. It is read fresh on each
        /// call.
        /// </summary>
        private static readonly AccessTools.FieldRef<List<Vagon>> Carts =
            AccessTools.StaticFieldRefAccess<List<Vagon>>(AccessTools.Field(typeof(Vagon), "m_instances"));
        internal static bool IsTowing(Player player) => FindTowedWagon(player) != null;

        internal static Vagon FindTowedWagon(Player player)
        {
            // Destroyed entries fail the Unity bool check. The first wagon attached to the player
            // is returned.
            foreach (Vagon wagon in Carts())
            {
                if (wagon && wagon.IsAttached(player))
                {
                    return wagon;
                }
            }
            return null;
        }

        internal static bool InputBlocked()
        {
            Chat chat = Chat.instance;
            // Any open radial, inventory, menu, console, text input or focused chat blocks input.
            // The && is evaluated before the final ||.
            return Hud.InRadial() || InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible()
                || TextInput.IsVisible() || chat != null && chat.HasFocus();
        }

        internal static void HitchCue(Vagon wagon, bool attached)
            => NativeAudio.Cue("sfx_build_hammer_wood", wagon.m_attachPoint.position, attached ? 0.31f : 0.19f);
    }
    // Reads default values from the older config file, when one exists.
    internal static class LegacyGunnrConfig
    {
        private static ConfigFile legacy;
        internal static T Default<T>(string section, string key, T fallback)
        {
            // The file is looked up again on every call, so a missing file always yields the
            // fallback.
            string path = Path.Combine(Paths.ConfigPath, "solrenia.alririo.cfg");
            if (!File.Exists(path))
            {
                return fallback;
            }
            // Opened once and then reused. Both save flags are off, so binding keys never writes
            // to the file. A key absent from it yields the fallback.
            legacy ??= new ConfigFile(path, saveOnInit: false) { SaveOnConfigSet = false };
            return legacy.Bind(section, key, fallback).Value;
        }
    }

}
