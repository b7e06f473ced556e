/*
 * Owns one Material and destroys it when Own replaces it with a different material, or when the
 * component itself is destroyed. Passing the same material again keeps it.
 */
using UnityEngine;

namespace BetterStorm
{
    internal sealed class SandstormCloudMaterialOwner : MonoBehaviour
    {
        private Material ownedMaterial;

        internal Material OwnedMaterial => ownedMaterial;

        internal void Own(Material material)
        {
            if (ownedMaterial != null && ownedMaterial != material)
            {
                Destroy(ownedMaterial);
            }

            ownedMaterial = material;
        }

        private void OnDestroy()
        {
            if (ownedMaterial != null)
            {
                Destroy(ownedMaterial);
                ownedMaterial = null;
            }
        }
    }
}
