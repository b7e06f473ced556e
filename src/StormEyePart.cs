using UnityEngine;

namespace BetterStorm {


/// Marks the eye's own objects, so they can be found by component.
internal sealed class StormEyePart : MonoBehaviour
{
}


}
