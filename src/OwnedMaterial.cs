using UnityEngine;

namespace BetterStorm {


/// A cloned material we own and must destroy.
internal sealed class OwnedMaterial : MonoBehaviour
{
    internal Material Material;

    private void OnDestroy()
    {
        // Unity's null check also catches a material already destroyed elsewhere.
        if (Material != null)
        {
            Object.Destroy(Material); // cloned materials are destroyed manually
        }
    }
}


}
