/*
 * Each physics step, turns the object to face the direction its Rigidbody is moving, so it points
 * along its flight path.
 */
using RoR2;
using UnityEngine;

namespace SolreFen.Components
{
    public class RocketRotation : MonoBehaviour
    {
        Rigidbody rb;

        void Awake()
        {
            rb = GetComponent<Rigidbody>();
        }

        void FixedUpdate()
        {
            transform.rotation = Util.QuaternionSafeLookRotation(rb.velocity.normalized);
        }
    }
}
