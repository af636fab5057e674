using UnityEngine;

namespace SolreFen.Components
{
    /// <summary>
    /// Keeps the Rigidbody floating for 0.25 s, then turns gravity back on.
    /// </summary>
    public class DelayedGravity : MonoBehaviour
    {
        private void Awake()
        {
            GetComponent<Rigidbody>().useGravity = false;
            // The string passed to Invoke has to match the method name EnableGravity.
            Invoke(nameof(EnableGravity), 0.25f);
        }

        private void EnableGravity()
        {
            GetComponent<Rigidbody>().useGravity = true;
            Destroy(this);
        }
    }
}
