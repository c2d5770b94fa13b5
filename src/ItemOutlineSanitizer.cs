using System.Linq;
using UnityEngine;

namespace WindTotem
{
    /// <summary>
    /// The game draws a looked-at item's outline over every material slot of the renderers under
    /// it, so the empty slots that bundle renderers can carry are dropped first.
    /// </summary>
    public sealed class ItemOutlineSanitizer : MonoBehaviour
    {
        /// <summary>
        /// Keeps, in order, the slots that hold a material with a shader.
        /// </summary>
        private void Awake()
        {
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
                renderer.sharedMaterials = renderer.sharedMaterials.Where(material => material && material.shader).ToArray();
        }
    }
}
