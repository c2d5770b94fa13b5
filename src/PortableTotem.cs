/*
 * Waits until the save manager exists and loading has settled, plus one end of frame, then
 * registers sold items for saving. It then rebuilds LOD 0 from every child renderer, inactive ones
 * included, so they are all culled together.
 */
using UnityEngine;
using System.Collections;

namespace WindTotem
{
    public sealed class PortableTotem : MonoBehaviour
    {
        private IEnumerator Start()
        {
            var item = GetComponent<ShipItem>();
            var saveable = GetComponent<SaveablePrefab>();
            while (!SaveLoadManager.instance || GameState.currentlyLoading || GameState.justStarted)
                yield return null;
            yield return new WaitForEndOfFrame();
            if (item.sold) saveable.RegisterToSave();
            var lod = GetComponent<LODGroup>();
            if (lod)
            {
                var lods = lod.GetLODs();
                if (lods.Length > 0)
                {
                    lods[0].renderers = GetComponentsInChildren<Renderer>(true);
                    lod.SetLODs(lods);
                    lod.RecalculateBounds();
                }
            }
        }
    }
}
