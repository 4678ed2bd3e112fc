// Stand-in for the game's Utils: gzip compression, horizontal distance, prefab names of clones,
// child search, keeping UI on screen, ids, and the save folder (here a settable root, Utils.SaveRoot).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

public static class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }

    /// <summary>Stand-in only: the folder every save goes under (set by the start before anything is saved).</summary>
    public static string SaveRoot;

    /// <summary>The save folder of a source: the root for Local, Legacy and Auto; &lt;root&gt;/cloud for Cloud.</summary>
    public static string GetSaveDataPath(FileHelpers.FileSource fileSource)
    {
        if (string.IsNullOrEmpty(SaveRoot)) throw new InvalidOperationException("Utils.SaveRoot is not set");
        return fileSource == FileHelpers.FileSource.Cloud ? Path.Combine(SaveRoot, "cloud") : SaveRoot;
    }

    public static byte[] Compress(byte[] inputArray)
    {
        using MemoryStream output = new MemoryStream();
        using (GZipStream gz = new GZipStream(output, CompressionLevel.Fastest)) gz.Write(inputArray, 0, inputArray.Length);
        return output.ToArray();
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>The prefab an object was cloned from: its name without the "(Clone)" suffix.</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return i >= 0 ? name.Substring(0, i).TrimEnd() : name;
    }

    /// <summary>The first descendant named <paramref name="aName"/>, searched depth- or breadth-first.</summary>
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        if (searchType == IterativeSearchType.DepthFirst)
        {
            for (int i = 0; i < aParent.childCount; i++)
            {
                Transform child = aParent.GetChild(i);
                if (child.name == aName) return child;
                Transform found = FindChild(child, aName, searchType);
                if (found != null) return found;
            }
            return null;
        }
        Queue<Transform> queue = new Queue<Transform>();
        queue.Enqueue(aParent);
        while (queue.Count > 0)
        {
            Transform t = queue.Dequeue();
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                if (child.name == aName) return child;
                queue.Enqueue(child);
            }
        }
        return null;
    }

    /// <summary>Moves a UI rect so that its corners lie inside the screen.</summary>
    public static void ClampUIToScreen(RectTransform transform)
    {
        Vector3[] c = new Vector3[4];
        transform.GetWorldCorners(c);
        float dx = 0f, dy = 0f;
        if (c[2].x > Screen.width) dx = Screen.width - c[2].x;
        if (c[0].x + dx < 0f) dx = -c[0].x;
        if (c[0].y < 0f) dy = -c[0].y;
        if (c[2].y + dy > Screen.height) dy = Screen.height - c[2].y;
        if (dx != 0f || dy != 0f) transform.position = transform.position + new Vector3(dx, dy, 0f);
    }

    /// <summary>A random non-zero id.</summary>
    public static long GenerateUID()
    {
        long id;
        do id = System.Random.Shared.NextInt64(1L, long.MaxValue); while (id == 0L);
        return id;
    }
}
