/*
 * Hides every MeshRenderer found on this object and its children at Awake, then re-enables one
 * picked at random.
 */
using UnityEngine;

namespace SolreFen.Components;

public class EnableOneRandomChild : MonoBehaviour
{
    MeshRenderer[] children;
    private void Awake()
    {
        children = GetComponentsInChildren<MeshRenderer>();

        foreach (var child in children)
        {
            child.enabled = false;
        }

        // Integer Random.Range excludes its maximum, so the index stays within 0 to Length minus
        // one.
        children[Random.Range(0, children.Length)].enabled = true;
    }
}
