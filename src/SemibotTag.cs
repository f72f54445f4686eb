using UnityEngine;

namespace IxreVia;

// Marks a semibot copy's visuals, so what finds them can get back to their rig.
internal class SemibotTag : MonoBehaviour
{
    internal SemibotRig Rig;
}
