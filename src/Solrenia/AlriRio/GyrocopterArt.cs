/*
 * Builds the craft's visible model under root from WagonModel boxes, beams and cylinders in two
 * sets, handing rotor and flame back to the caller. The hull set is committed onto root. The blade
 * set is committed onto a separate rotor child, so turning that transform spins only the blades.
 * Between the two, SurtlingFurnace.Fit places the kiln hopper using the hopper and craft passed
 * in. A hidden, non-spinning child at the rotor pivot carries a looping sound, and the caller
 * toggles it as flame.
 */
using UnityEngine;
namespace Solrenia.AlriRio;

// A hand-assembled gyrocopter.
internal static class GyrocopterArt
{
    internal static void Build(
        ObjectDB db, Transform root, IModHost host, Container hopper, Gyrocopter craft,
        out Transform rotor, out GameObject flame)
    {
        var body = new WagonModel(db, root);
        body.Box("rawwood", 0f, .30f, .09f, 1.18f, .14f, 2.72f); body.Box("wood", 0f, .39f, 1.28f, .61f, .091f, .39f);
        // The loop runs for s = -1 and s = 1 only, mirroring every side part across x = 0; for
        // example x = s * .56 puts the rails at -0.56 and 0.56.
        for (int s = -1; s <= 1; s += 2)
        {
            float x = s * .56f;
            body.Box("finewood", x, .119f, .03f, .12f, .13f, 2.72f); body.Beam("wood", new(x, .13f, 1.31f), new(x, .25f, 1.51f), .12f, .13f);
            body.Box("iron", x, .063f, 0f, .108f, .054f, 2.42f);
            body.Beam("wood", new(x, .165f, -.94f), new(s * .42f, .39f, -.68f), .10f, .11f);
            body.Beam("wood", new(x, .165f, .94f), new(s * .42f, .39f, .74f), .10f, .11f);
            body.Box("bronze", x, .19f, .61f, .132f, .037f, .15f, default); body.Box("bronze", x, .19f, -.59f, .132f, .037f, .15f, default);
            body.Box("wood", x, .52f, .24f, .094f, .087f, 1.99f); body.Box("bronze", x, .52f, 1.20f, .104f, .098f, .19f, default);
            // Both struts on each side meet at y 2.38, z -0.49, directly under the mast cylinders
            // placed at z -0.49 below and the rotor pivot at y 2.49.
            body.Beam("iron", new Vector3(s * .48f, .42f, -.70f), new(s * .119f, 2.38f, -.49f), .075f, .108f);
            body.Beam("wood", new Vector3(s * .48f, .42f, .26f), new(s * .12f, 2.38f, -.49f), .075f, .098f);
            body.Beam("wood", new Vector3(s * .48f, .39f, -1.02f), new(s * .08f, .69f, -2.52f), .109f, .126f);
            body.Beam("leather", new Vector3(s * .44f, .41f, -1.30f), new(s * .07f, .78f, -2.49f), .027f, .034f);
        }
        // z steps by a whole unit from -0.24, so the body runs for z = -0.24 and z = 0.76: two
        // seat rows, matching the pilot and passenger seat z values used by MakeSeat.
        for (float z = -.24f; z < 1f; z++)
        {
            body.Box("finewood", 0f, .541f, z + .14f, .53f, .36f, .32f); body.Box("leather", 0f, .761f, z + .14f, .56f, .055f, .39f);
            body.Box("rawwood", 0f, .935f, z - .072f, .51f, .32f, .084f, new(-9f, 0f, 0f)); body.Box("bronze", 0f, 1.071f, z - .106f, .53f, .058f, .104f, default);
        }
        body.Beam("iron", new Vector3(0f, .41f, 1.04f), new(0f, .91f, 1.12f), .054f, .054f); body.Box("rawwood", 0f, .918f, 1.112f, .48f, .068f, .073f, default); body.Box("bronze", 0f, 1.03f, 1.15f, .16f, .11f, .11f, default);
        body.Box("wood", 0f, 1.06f, -2.42f, .086f, .69f, .64f, new(18f, 0f, 0f)); body.Box("leather", 0f, 1.19f, -2.49f, .098f, .29f, .59f, new(18f, 0f, 0f)); body.Box("bronze", 0f, .727f, -2.43f, .126f, .076f, .64f, default);
        body.Cylinder("iron", 0f, 2.30f, -.49f, .105f, .35f, default); body.Cylinder("bronze", 0f, 2.43f, -.49f, .196f, .13f, default);
        body.Commit(); SurtlingFurnace.Fit(root, new(0f, .33f, -1.04f), .76f, hopper, craft, false);
        // The rotor gets its own WagonModel, so its shapes are positioned relative to the pivot
        // and follow its rotation.
        rotor = WagonModel.Child(root, "Collision-free rotor", new Vector3(0f, 2.49f, -.49f));
        var spin = new WagonModel(db, rotor);
        spin.Cylinder("iron", 0f, 0f, 0f, .172f, .118f, default);
        // Per side: a hub plate at x ±0.34, a blade centred at ±1.31 yawed by s * 3 degrees, a tip
        // block at ±2.12 and a bronze cap near the tip.
        for (int s = -1; s <= 1; s += 2) { spin.Box("bronze", s * .34f, 0f, 0f, .515f, .078f, .139f, default); spin.Box("wood", s * 1.31f, .02f, 0f, 1.63f, .067f, .23f, new(0f, s * 3f, 0f)); spin.Box("rawwood", s * 2.12f, .015f, .022f, .31f, .058f, .176f, new(0f, s * 3f, 0f)); spin.Box("bronze", s * 1.96f, .052f, .015f, .082f, .024f, .246f, default); }
        spin.Commit();
        // Parented to root rather than rotor, so it sits at the pivot without spinning; it starts
        // inactive.
        flame = WagonModel.Child(root, "Rotor under power", new Vector3(0f, 2.49f, -.49f)).gameObject; flame.SetActive(false);
        AddQuietRotor(host, flame);
    }
    /// <summary>
    /// The AudioSource plays on awake, so activating the inactive flame object starts the loop;
    /// fully 3D, very quiet, and fading linearly from 1.5 m to silence at 14 m.
    /// </summary>
    private static void AddQuietRotor(IModHost host, GameObject flame)
    {
        var source = flame.AddComponent<AudioSource>();
        source.clip = Files.Sound(host, "gyro-rotor-454051");
        source.loop = true; source.playOnAwake = true; source.spatialBlend = 1f;
        source.volume = .02f; source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 1.5f; source.maxDistance = 14f;
    }
}
