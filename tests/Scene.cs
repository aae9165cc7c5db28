// Builds objects as a prefab would: a named GameObject under a parent, at a local Z.
using UnityEngine;

static class Scene
{
    public static T Make<T>(string name, Transform parent = null, float z = 0f) where T : Component, new()
    {
        GameObject go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent);
        go.transform.localPosition = new Vector3(0f, 0f, z);
        return go.transform.GetComponent<T>() ?? go.AddComponent<T>();
    }
}
