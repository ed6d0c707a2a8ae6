/*
 * Debug helper that logs every skinned mesh renderer under a character, inactive ones included,
 * with its vertex count and which of UV channels 0–7 hold data. A channel counts as present only
 * when it has one UV per vertex, so an empty or partial channel reads False.
 */
using System.Collections.Generic;
using UnityEngine;

public static class StoneBindPoseUV
{
    public static void InspectCharacter(Character character)
    {
        if (character == null)
        {
            return;
        }

        SkinnedMeshRenderer[] renderers =
            character.GetComponentsInChildren<SkinnedMeshRenderer>(true);

        Debug.Log(
            "[Book Of Stones] Bind Pose inspection started. Renderers: " +
            renderers.Length
        );

        foreach (SkinnedMeshRenderer renderer in renderers)
        {
            if (renderer == null || renderer.sharedMesh == null)
            {
                continue;
            }

            Mesh mesh = renderer.sharedMesh;

            Debug.Log(
                "[Book Of Stones] MESH: " +
                renderer.name +
                " | Vertices: " + mesh.vertexCount +

                " | UV0: " + HasUV(mesh, 0) +
                " | UV1: " + HasUV(mesh, 1) +
                " | UV2: " + HasUV(mesh, 2) +
                " | UV3: " + HasUV(mesh, 3) +
                " | UV4: " + HasUV(mesh, 4) +
                " | UV5: " + HasUV(mesh, 5) +
                " | UV6: " + HasUV(mesh, 6) +
                " | UV7: " + HasUV(mesh, 7)
            );
        }

        Debug.Log(
            "[Book Of Stones] Bind Pose inspection completed!"
        );
    }

    private static bool HasUV(Mesh mesh, int channel)
    {
        List<Vector4> uvs = new List<Vector4>();

        // Example: a 500-vertex mesh with no data in channel 3 yields 0 entries, so HasUV(mesh, 3)
        // is False.
        mesh.GetUVs(channel, uvs);

        return uvs.Count == mesh.vertexCount;
    }
}
