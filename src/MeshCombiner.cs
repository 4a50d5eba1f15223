using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Combine children meshes
/// </summary>
public class MeshCombiner
{
    /// <summary>
    /// Combines in a post process step renderers belonging to this game object by grouping them per material
    /// </summary>
	public static void CombineAllChildren(GameObject rootObject, HashSet<Material> materials)
	{
        // A null root leaves the materials set untouched.
        if (rootObject == null)
            return;

		// Collect all meshes per material in instances
        Dictionary<Material, List<CombineInstance>>instances = new Dictionary<Material, List<CombineInstance>>();
        // Every mesh is expressed in the root's local space, so the merged objects sit at the
        // root's local origin.
        for (int i = 0; i < rootObject.transform.childCount; ++i)
            CollectInstances(rootObject.transform.GetChild(i), instances, rootObject.transform.worldToLocalMatrix);

        // Destroy specific children without batching.
        CleanupChildren(rootObject.transform, true);
        
        // Generate a mesh for each instance group, and create a new child game object out of it
        List<GameObject> optimizedChildren = new List<GameObject>();
        foreach (var keyValuePair in instances)
        {
            Material material = keyValuePair.Key;
            
            // A group can be empty. A renderer whose first material ends in "NoBatch" creates its
            // list and then adds nothing, so no mesh is built, yet the material is still added to
            // the set.
            if(keyValuePair.Value.Count > 0)
            {
                List<CombineInstance> combineInstances = keyValuePair.Value;
                
                Mesh mesh = new Mesh();
                // Submeshes are merged into one, so each new object renders with a single
                // material. The stored matrices are applied.
                mesh.CombineMeshes(combineInstances.ToArray(), true, true);
                mesh.Optimize();

                GameObject opt = new GameObject();
                optimizedChildren.Add(opt);

                MeshFilter meshFilter = opt.AddComponent<MeshFilter>();
                meshFilter.mesh = mesh;

                MeshRenderer meshRenderer = opt.AddComponent<MeshRenderer>();
                meshRenderer.sharedMaterial = material;
            }

            // Insert the creation of an instance of the material for the first time
            materials.Add(material);
        }

        // Cleanup original children
        CleanupChildren(rootObject.transform, true);

        // Add optimized children to the parent
        foreach (GameObject child in optimizedChildren)
        {
            // New objects are parented only after cleanup, so cleanup never removes them.
            child.transform.parent = rootObject.transform;
            child.transform.localPosition = Vector3.zero;
            child.transform.localRotation = Quaternion.identity;
            child.transform.localScale = Vector3.one;
        }
	}

    /// <summary>
    /// Collect all mesh from that GameObject hierarchy and organizes them in a dictionnary by Material
    /// </summary>
    static void CollectInstances(Transform root, Dictionary<Material, List<CombineInstance>> instances, Matrix4x4 rootWorldToLocal)
    {
        GameObject gameObject = root.gameObject;
        
        MeshFilter mesh = gameObject.GetComponent<MeshFilter>();

        // Add mesh to combine
		if (mesh != null) 
		{
			Material[] materials = mesh.GetComponent<Renderer>().sharedMaterials;
			// Maps mesh space into root space. For example, with no rotation or scale, a child at
			// world x = 5 under a root at x = 2 lands at x = 3.
			Matrix4x4 matrix = rootWorldToLocal * root.localToWorldMatrix;
		
			for (int i = 0; i < materials.Length; ++i) 
			{
				Material material = materials[i];

				if (material != null) 
				{
                	List<CombineInstance> combineInstances;

                    if (!instances.TryGetValue(material, out combineInstances))
                    {
                        combineInstances = new List<CombineInstance>();
                        instances[material] = combineInstances;
                    }

                    // Check if it should be batched or not
                    if (i == 0 && material.name.EndsWith("NoBatch"))
                        break;

                	CombineInstance combineInstance = new CombineInstance();
                	combineInstance.mesh = mesh.mesh;
                	// Submesh index i is paired with material slot i.
                	combineInstance.subMeshIndex = i;
                	combineInstance.transform = matrix;
					combineInstances.Add(combineInstance);
				}
			}
		}

        // Recurse for all children
        for (int i = 0; i < root.childCount; ++i)
        {
            var child = root.GetChild(i);
            CollectInstances(child, instances, rootWorldToLocal);
        }
    }

    /// <summary>
    /// Destroy specific children of a GameObject hierarchy.
    /// </summary>
    static void CleanupChildren(Transform root, bool isRoot = true)
    {
        // Recurse on all children
        for (int childIndex = root.childCount - 1; childIndex >= 0; --childIndex)
        {
            // Walked from last to first because SetParent(null) below removes children while
            // iterating.
            Transform child = root.GetChild(childIndex);
            CleanupChildren(child, false);
        }

        GameObject gameObject = root.gameObject;

        BoxCollider col = gameObject.GetComponent<BoxCollider>();

        // For non root gameobjects...
    	if (!isRoot)
        {
            MeshFilter meshFilter = gameObject.GetComponent<MeshFilter>();
            Renderer render = null;

			// The root is never changed. A non-root keeps its renderer only when its first
			// material ends in "NoBatch", matching what CollectInstances leaves unmerged.
			var canDelete = true;
            
            // Renderer conditions...
            if (meshFilter != null)
            {
                render = meshFilter.GetComponent<Renderer>();
                if (render != null)
                {
                    if (render.sharedMaterial != null && render.sharedMaterial.name.EndsWith ("NoBatch")) 
                    {
                        canDelete = false;
                    }
                }
            }
			
            // otherwise if still valid as is
            if (canDelete) 
            {
                // If child has children or collider or some other component, just strip the renderer for it to be coillded in a larger one
                if (root.childCount != 0 || col != null)
                {
                    // If there is a renderer, strip it out
                    if (meshFilter != null)
                        GameObject.Destroy(meshFilter);
                    if (render != null)
                        GameObject.Destroy(render);
                }
                // Child has no children and no useful component, just delete it
                else
                {
                    // Detaching first makes the parent's childCount drop at once, since Destroy is
                    // deferred. A parent left with no children and no BoxCollider is then deleted
                    // too.
                    gameObject.transform.SetParent(null, false);
                    GameObject.Destroy(gameObject);
                }
            }
        }
    }
}
