/*
 * Spawn places a bare object at the point and passes the radius to Setup, which sizes a point
 * light and adds three child particle systems that each fire one burst. Update fades the light out
 * within 0.8 seconds and destroys the object after 4 seconds, taking the child systems with it.
 */
using UnityEngine;

namespace IxreVia;

// The mod's own explosion: a fading point light plus fire, spark and smoke bursts.
internal class Blast : MonoBehaviour
{
    internal static void Spawn(Vector3 at, float radius)
    {
        var go = new GameObject("Alter Mimic Blast");
        go.transform.position = at;
        go.AddComponent<Blast>().Setup(radius);
    }

    private Light flash;
    private float t;
    private float range;

    private void Setup(float radius)
    {
        // The light reaches at least 8 units, otherwise three times the blast radius: radius 2
        // gives 8, radius 5 gives 15.
        range = Mathf.Max(8f, radius * 3f);

        flash = gameObject.AddComponent<Light>();
        flash.type = LightType.Point;
        flash.color = new Color(1f, 0.6f, 0.25f);
        flash.range = range;
        flash.intensity = 10f;

        // Fire.
        Burst("Fire", 45, new Vector2(0.35f, 0.7f), new Vector2(2f, 7f), new Vector2(1.2f, 2.4f) * Mathf.Max(1f, radius * 0.3f),
            new Color(1f, 0.75f, 0.3f, 1f), new Color(0.9f, 0.2f, 0.02f, 0f), -0.2f, radius * 0.15f);
        // Sparks.
        Burst("Sparks", 70, new Vector2(0.4f, 1.1f), new Vector2(6f, 16f), new Vector2(0.03f, 0.08f),
            new Color(1f, 0.85f, 0.4f, 1f), new Color(1f, 0.35f, 0.05f, 0f), 1.2f, 0.1f);
        // Smoke.
        Burst("Smoke", 40, new Vector2(1.8f, 3.2f), new Vector2(0.6f, 2.5f), new Vector2(0.8f, 1.8f) * Mathf.Max(1f, radius * 0.35f),
            new Color(0.25f, 0.23f, 0.22f, 0.7f), new Color(0.15f, 0.15f, 0.15f, 0f), -0.08f, radius * 0.25f);
    }

    /// <summary>
    /// Each Vector2 is a min/max pair fed to a random-between-two-constants curve. The name also
    /// picks the end size and velocity limits below, so only "Smoke" and "Fire" get their own
    /// values and any other name gets the spark settings.
    /// </summary>
    private void Burst(string name, int count, Vector2 life, Vector2 speed, Vector2 size,
        Color from, Color to, float gravity, float shapeRadius)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        var ps = go.AddComponent<ParticleSystem>();
        // The system is stopped and cleared before its main settings change, since Unity does not
        // allow setting duration while a system plays.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.duration = 0.2f;
        main.loop = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(life.x, life.y);
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed.x, speed.y);
        main.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = from;
        main.gravityModifier = gravity;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = count * 2;

        var emission = ps.emission;
        emission.rateOverTime = 0f;
        // One burst of count particles at time 0 with no steady emission; count is cast to short,
        // so it must stay below 32768.
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = Mathf.Max(0.05f, shapeRadius);

        var col = ps.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        // The alpha keys ignore the end colour's alpha: smoke starting at 0.7 drops to 0.42
        // halfway and to 0 at the end.
        grad.SetKeys(new[] { new GradientColorKey(from, 0f), new GradientColorKey(to, 1f) },
            new[] { new GradientAlphaKey(from.a, 0f), new GradientAlphaKey(from.a * 0.6f, 0.5f), new GradientAlphaKey(0f, 1f) });
        col.color = grad;

        var sol = ps.sizeOverLifetime;
        sol.enabled = true;
        // The size multiplier runs from 0.6 to 1.8 for smoke, 1.6 for fire and 0.2 for sparks, so
        // smoke and fire swell while sparks shrink.
        sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.6f),
            new Keyframe(1f, name == "Smoke" ? 1.8f : name == "Fire" ? 1.6f : 0.2f)));

        var lvel = ps.limitVelocityOverLifetime;
        lvel.enabled = true;
        lvel.dampen = name == "Smoke" ? 0.15f : name == "Fire" ? 0.3f : 0.05f;
        lvel.limit = name == "Smoke" ? 0.8f : name == "Fire" ? 1.5f : 4f;

        var rend = go.GetComponent<ParticleSystemRenderer>();
        rend.sharedMaterial = MimicFx.Soft;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rend.receiveShadows = false;
        ps.Play();
    }

    private void Update()
    {
        t += Time.deltaTime;
        // Fades linearly to zero at 0.8 s with a ±15% random flicker each frame: at t = 0.4 the
        // intensity is about 8.
        if (flash != null) flash.intensity = 16f * Mathf.Clamp01(1f - t / 0.8f) * Random.Range(0.85f, 1.15f);
        // Four seconds outlasts the longest particle life set here, 3.2 s for smoke.
        if (t >= 4f) Destroy(gameObject);
    }
}
