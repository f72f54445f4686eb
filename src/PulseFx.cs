/*
 * Spawn makes a sphere primitive without its collider at scale 0.2 and adds PulseFx; Setup gives
 * it its own material and a point light, and Update grows and fades it, then destroys both the
 * material and the object after 0.45 seconds.
 */
using UnityEngine;

namespace IxreVia;

// One expanding, fading translucent grey sphere with a dim point light.
internal class PulseFx : MonoBehaviour
{
    private const float Life = 0.45f;
    private const float Grey = 0.45f;
    private const float Alpha = 0.06f;

    internal static void Spawn(Vector3 at, float radius)
    {
        var prim = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        prim.name = "Alter Mimic Pulse";
        var col = prim.GetComponent<Collider>();
        if (col != null) Destroy(col);
        prim.transform.position = at;
        prim.transform.localScale = Vector3.one * 0.2f;
        var pulse = prim.AddComponent<PulseFx>();
        pulse.Setup(radius);
    }

    private float t;
    private float radius;
    private Material mat;
    private Light glow;

    private void Setup(float r)
    {
        radius = r;
        var rend = GetComponent<MeshRenderer>();
        // One material per pulse, since each fades its own colour; it is destroyed explicitly when
        // the pulse ends.
        mat = new Material(Shader.Find("Sprites/Default")) { color = new Color(Grey, Grey, Grey, Alpha) };
        rend.sharedMaterial = mat;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rend.receiveShadows = false;

        glow = gameObject.AddComponent<Light>();
        glow.type = LightType.Point;
        glow.color = new Color(0.6f, 0.6f, 0.62f);
        glow.range = Mathf.Max(3f, radius * 1.5f);
        glow.intensity = 0.8f;
    }

    private void Update()
    {
        t += Time.deltaTime;
        float k = Mathf.Clamp01(t / Life);
        // Ease-out: half the time covers three quarters of the growth. The unit sphere has
        // diameter 1, so an end scale of radius × 2 reaches the given radius: radius 3 scales 0.2
        // up to 6.
        float eased = 1f - (1f - k) * (1f - k); // quick outward push
        transform.localScale = Vector3.one * Mathf.Lerp(0.2f, radius * 2f, eased);
        if (mat != null) mat.color = new Color(Grey, Grey, Grey, Alpha * (1f - k));
        if (glow != null) glow.intensity = 0.8f * (1f - k);
        if (t >= Life)
        {
            if (mat != null) Destroy(mat);
            Destroy(gameObject);
        }
    }
}
