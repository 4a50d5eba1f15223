/*
 * Tracks one grid cell of a rendered level: its door, chest and fight references, the game objects
 * it owns, and a batch root that groups objects for mesh combining. Setting Culled shows or hides
 * every owned object, and the static helpers walk hierarchies to set layers and active state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using AssemblyCSharp;

public class RenderingCell
{
    /// <summary>
    /// These are cell coordinates; the batch root is placed 10 units per step, so cell (2,3) sits
    /// at (20, 0, 30).
    /// </summary>
    public RenderingCell(int x, int y)
    {
        _x = x;
        _y = y;
    }

    public DoorScript BottomDoor { get; set; }
    public DoorScript RightDoor { get; set; }
    public ChestScript Chest { get; set; }

    public bool VisibleFrom(int cellX, int cellY)
    {
        // A CullDistance above 1000 always yields false; otherwise the result is true when the
        // Manhattan distance is at least CullDistance. Example: cell (2,3) seen from (5,1) is 3 +
        // 2 = 5 away, so CullDistance 4 gives true and 6 gives false.
        if (CullDistance > 1000)
            return false;
        return CullDistance <= System.Math.Abs(cellX - _x) + System.Math.Abs(cellY - _y);
    }

    public bool Culled
    {
        get
        {
            return _culled;
        }

        set
        {
            // Objects are touched only when the value changes; ForceUpdate reapplies the current
            // state.
            if(value != _culled)
            {
                _culled = value;

                foreach (var go in cellObjects)
                    UpdateCulled(go);
            }
        }    
    }

    public void ForceUpdate()
    {
        foreach (var go in cellObjects)
            UpdateCulled(go);
    }

    private void UpdateCulled(GameObject go)
    {
        go.SetActive(!_culled);
    }

    public GameObject BatchRoot
    {
        get
        {
            return _batchGameObject;
        }
    }

    public void AddBatchedObject(GameObject go)
    {
        // The batch root is created on the first call and added to cellObjects, so culling and
        // layer updates also cover it.
        if(_batchGameObject == null)
        {
            _batchGameObject = new GameObject();
            _batchGameObject.name = String.Format("Batch_{0}_{1}", _x, _y);
            cellObjects.Add(_batchGameObject);
            _batchGameObject.transform.localPosition = new Vector3(10.0f * _x, 0, 10.0f * _y);
        }
        go.transform.parent = _batchGameObject.transform;
    }

    /// <summary>
    /// Expects AddBatchedObject to have created the batch root already.
    /// </summary>
    public void CombineBatchedObjects(HashSet<Material> materials)
    {
        MeshCombiner.CombineAllChildren(_batchGameObject, materials);

        foreach (var go in cellObjects)
            UpdateLayer(go);
    }

    public void UpdateLayer()
    {
        foreach (var go in cellObjects)
            UpdateLayer(go);
    }

    public static void UpdateLayer(GameObject go)
    {
        int layer = 8;
        go.layer = layer;
        var t = go.transform;
        for (int i = 0; i < t.childCount; ++i)
            UpdateLayer(t.GetChild(i).gameObject);
    }


    public static void CullGameObject(GameObject go, bool culled)
    {
        // Culled objects move to layer 0 and become inactive, others to layer 8 and active, across
        // the whole hierarchy.
        int layer = culled ? 0 : 8;
        go.layer = layer;
        go.SetActive(!culled);
        var t = go.transform;
        for (int i = 0; i < t.childCount; ++i)
            CullGameObject(t.GetChild(i).gameObject, culled);
    }

    public void CleanUpAll()
    {
    }

    private bool _culled = false;
    public int EligibleMask = 0;
    public int CullDistance = 0;
    public List<GameObject> cellObjects = new List<GameObject>();
    private GameObject _batchGameObject = null;
    private int _x;
    private int _y;
    public bool HasColumn = false;
    public FightNode Fight { get; set; }
}
