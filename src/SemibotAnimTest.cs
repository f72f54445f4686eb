/*
 * A host-only debug bench that uses one configurable key first to build a SemibotRig copy of the
 * local PlayerAvatar, then to step that copy through the fixed Steps list, one control per press.
 * Update fires any pending landing and state log before it reads the key. The fields next, landAt
 * and logAt carry the sequence from frame to frame. The last step destroys the rig, so the next
 * press starts over with a fresh copy.
 */
using UnityEngine;

namespace IxreVia;

// The semibot body's test bench: a key builds a copy of the local player's body in front of them,
// then each press puts it through its next control and logs the rig's state.
internal class SemibotAnimTest : MonoBehaviour
{
    /// <summary>
    /// Run in this order, one per press: sprint rescales the velocity that walk set, stand ends the
    /// tumble, and release drops what grab took. Only destroy clears the rig, and a rebuild resets
    /// next to 0, so next never reads past the last entry.
    /// </summary>
    private static readonly string[] Steps = { "walk", "sprint", "stop", "jump", "tumble", "stand", "grab", "release", "flash", "destroy" };

    private SemibotRig rig;
    private int next;
    /// <summary>
    /// landAt and logAt are Time.time deadlines, and -1 means nothing is pending; the checks in
    /// Update look for a value above 0.
    /// </summary>
    private float landAt = -1f;
    private float logAt = -1f;

    /// <summary>
    /// One hidden object kept across scene loads, so the key is polled in every scene.
    /// </summary>
    internal static void Create()
    {
        var go = new GameObject("IxreVia.SemibotAnimTest");
        Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        go.AddComponent<SemibotAnimTest>();
    }

    private void Update()
    {
        if (rig != null && landAt > 0f && Time.time >= landAt) { landAt = -1f; rig.Land(); }
        // The state is logged a moment after each control, once the body has taken it up.
        if (rig != null && logAt > 0f && Time.time >= logAt) { logAt = -1f; Plugin.Log.LogInfo($"Semibot test: after {Steps[next - 1]}: {State()}."); }
        // An unbound key (KeyCode.None) turns the test bench off.
        if (Settings.DebugAnimTestKey.Value.MainKey == KeyCode.None || !Settings.DebugAnimTestKey.Value.IsDown()) return;
        if (!R.IsHost || !SemiFunc.RunIsLevel() || PlayerAvatar.instance == null)
        {
            Plugin.Log.LogInfo("Semibot test: the key only works for the host, in a level.");
            return;
        }
        if (rig == null)
        {
            var you = PlayerAvatar.instance.transform;
            // The copy stands three metres ahead of the player, on the ground point
            // MimicSemibot.Ground gives. The yaw of -forward turns it to face the player.
            var feet = MimicSemibot.Ground(you.position + you.forward * 3f);
            rig = SemibotRig.Create(PlayerAvatar.instance, feet, Quaternion.LookRotation(-you.forward).eulerAngles.y);
            next = 0;
            Plugin.Log.LogInfo(rig != null ? $"Semibot test: built a copy of {R.Name(PlayerAvatar.instance)} at {feet}: {State()}." : "Semibot test: the copy couldn't be built.");
            return;
        }
        string step = Steps[next++];
        switch (step)
        {
            case "walk": rig.Moving = true; rig.Sprinting = false; rig.Analog = 1f; rig.Velocity = Quaternion.Euler(0f, rig.Yaw, 0f) * Vector3.forward * 2.5f; break;
            // Keeps the walk direction and sets the speed to 5. Walk always runs just before this
            // step, so Velocity is not zero here.
            case "sprint": rig.Sprinting = true; rig.Velocity = rig.Velocity.normalized * 5f; break;
            case "stop": rig.Moving = rig.Sprinting = false; rig.Velocity = Vector3.zero; break;
            case "jump": rig.Jump(); landAt = Time.time + 0.4f; break;
            // Throws the copy backward and upward at 2 each (about 2.8 in all) and spins it about
            // the world x axis.
            case "tumble": rig.StartTumble(Quaternion.Euler(0f, rig.Yaw, 0f) * Vector3.back * 2f + Vector3.up * 2f, Vector3.right * 4f); break;
            case "stand": rig.EndTumble(); break;
            case "grab":
                var found = rig.FindGrabbable();
                Plugin.Log.LogInfo($"Semibot test: nearest valuable {(found != null ? found.name : "none")}; grab {(found != null && rig.Grab(found, 1.6f) ? "done" : "failed")}.");
                break;
            case "release": rig.Grab(null, 0f); break;
            case "flash": rig.Flash(Color.red, 0.5f); break;
            // Returns before logAt is set, so no state log fires for a rig that is gone. State
            // reads rig without a null check.
            case "destroy":
                Destroy(rig.gameObject);
                rig = null;
                Plugin.Log.LogInfo("Semibot test: the copy is gone.");
                return;
        }
        Plugin.Log.LogInfo($"Semibot test: {step}.");
        logAt = Time.time + 0.3f;
    }

    private string State()
    {
        var a = rig.BodyAnimator;
        return $"animator {(a != null ? $"state {a.GetCurrentAnimatorStateInfo(0).fullPathHash}, Moving {a.GetBool("Moving")}, Sprinting {a.GetBool("Sprinting")}, Tumbling {a.GetBool("Tumbling")}, Jumping {a.GetBool("Jumping")}" : "none")}; "
               + $"moving {rig.Moving}, sprinting {rig.Sprinting}, tumbling {rig.Tumbling}, jump pending {rig.JumpPending}, grounded {rig.Grounded}; "
               + $"beam {(rig.BeamOn ? "on" : "off")}, holding {(rig.Held != null ? rig.Held.name : "nothing")}, eye {(rig.Eye != null ? rig.Eye.position.ToString() : "none")}, "
               + $"eye errors {rig.EyesErrors}, flashlight {(rig.Flashlight != null ? "yes" : "no")}, puppet {(rig.Puppet != null ? "yes" : "no")}, source {R.Name(rig.Source)}; {SemibotRig.All.Count} rig(s)";
    }
}
