using UnityEngine;

namespace IxreVia;

// The semibot's shotgun: a copy of the game's shotgun stripped to its meshes (a primitive when the
// game has none), hidden until drawn. Each shot plays the shotgun's sound with a flash, draws a
// short tracer and, where a pellet hit, leaves a brief hurt zone for players.
internal class MimicGun : MonoBehaviour
{
    internal const int Pellets = 6;
    internal const float Spread = 10f;
    internal const float Range = 30f;
    internal const int PelletPlayerDamage = 8;

    private Sound shoot;
    private Transform muzzle;

    internal Vector3 Muzzle => muzzle != null ? muzzle.position : transform.position;

    internal static MimicGun Create()
    {
        var go = new GameObject("Alter Mimic Gun");
        var gun = go.AddComponent<MimicGun>();
        var item = Resources.Load<GameObject>("Items/Item Gun Shotgun");
        GameObject model;
        if (item != null)
        {
            gun.shoot = item.GetComponent<ItemGun>()?.soundShoot;
            // Copied under an inactive parent so none of its scripts wake before they are stripped.
            var building = new GameObject("Alter Mimic Gun (building)");
            building.SetActive(false);
            model = Object.Instantiate(item, building.transform);
            MimicHead.StripToMeshes(model);
            model.transform.SetParent(go.transform, false);
            Object.Destroy(building);
        }
        else
        {
            model = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Object.DestroyImmediate(model.GetComponent<Collider>());
            model.transform.SetParent(go.transform, false);
            model.transform.localScale = new Vector3(0.08f, 0.08f, 0.7f);
        }
        model.transform.localPosition = Vector3.zero;
        model.transform.localRotation = Quaternion.identity;
        model.SetActive(true);
        // The barrel's end: the front of the meshes, measured while the gun sits at the origin.
        float front = 0.35f;
        foreach (var r in model.GetComponentsInChildren<Renderer>(true)) front = Mathf.Max(front, r.bounds.max.z);
        gun.muzzle = new GameObject("Muzzle").transform;
        gun.muzzle.SetParent(go.transform, false);
        gun.muzzle.localPosition = Vector3.forward * front;
        go.SetActive(false);
        return gun;
    }

    internal void Place(Vector3 at, Vector3 direction)
    {
        transform.position = at;
        if (direction.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(direction);
    }

    internal void Show(bool on) { gameObject.SetActive(on); }

    /// <summary>
    /// The hurt zone it leaves where a pellet hit, or null for a miss.
    /// </summary>
    internal HurtCollider Fire(Vector3 to, bool hit, bool surface, int damage, bool effects)
    {
        Vector3 from = Muzzle;
        if (effects)
        {
            if (shoot != null) shoot.Play(from, 1f, 1f, 1f, 1f);
            var flash = new GameObject("Alter Mimic Muzzle Flash").AddComponent<Light>();
            flash.transform.position = from;
            flash.type = LightType.Point;
            flash.color = new Color(1f, 0.8f, 0.4f);
            flash.range = 4f;
            flash.intensity = 6f;
            Destroy(flash.gameObject, 0.06f);
        }
        var tracer = new GameObject("Alter Mimic Tracer").AddComponent<LineRenderer>();
        tracer.useWorldSpace = true;
        tracer.positionCount = 2;
        tracer.SetPosition(0, from);
        tracer.SetPosition(1, to);
        tracer.widthMultiplier = 0.02f;
        tracer.material = MimicFx.Soft;
        Destroy(tracer.gameObject, 0.05f);
        if (!hit) return null;
        var zone = new GameObject("Alter Mimic Pellet");
        zone.transform.position = to;
        var sphere = zone.AddComponent<SphereCollider>();
        sphere.isTrigger = true;
        sphere.radius = 0.2f;
        var hurt = zone.AddComponent<HurtCollider>();
        hurt.playerDamage = damage;
        hurt.enemyLogic = false;
        Destroy(zone, 0.1f);
        return hurt;
    }
}
