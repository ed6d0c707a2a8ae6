/*
 * Checks what the stone state changes on screen, rendering through real cameras so material values
 * can be read during and after each render. It covers the stone curse bar inside the stamina bar
 * and the _VertexGhost value that hides the stone body from a first-person camera but not from
 * mirror cameras. It also covers the stone material across a customization change and mesh logging
 * for the local character.
 */
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using The_Book_Of_Stones;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static CharacterAfflictions.STATUSTYPE;

public class ViewTests : HostTest
{
    /// <summary>
    /// Reads the target's _VertexGhost at the end of the render of the camera it sits on. A test
    /// can therefore see the value used during that render even if it is restored afterwards.
    /// </summary>
    private class Probe : MonoBehaviour
    {
        public Renderer target;
        public float seen = -1f;

        private void OnPostRender() => seen = target.sharedMaterial.GetFloat("_VertexGhost");
    }

    /// <summary>
    /// Reuses the Camera when one of the listed scripts already supplies it, and adds one
    /// otherwise.
    /// </summary>
    private Camera NewCamera(string name, Vector3 position, params System.Type[] scripts)
    {
        GameObject camera = Track(new GameObject(name, scripts));
        camera.transform.position = position;
        return camera.GetComponent<Camera>() ?? camera.AddComponent<Camera>();
    }

    [Fact]
    public void StoneCurseBarShowsTheCurseWhileStone()
    {
        StaminaBar bar = GUIManager.instance.bar;
        BarAffliction stoneBar = bar.transform.parent.Find("StoneCurse").GetComponent<BarAffliction>();
        BarAffliction hunger = bar.transform.parent.Find("Hunger").GetComponent<BarAffliction>();
        Image fill = bar.staminaBar.GetComponent<Image>();
        Character player = Player();
        // For a player who is not stone, the curse bar is registered with the stamina bar but
        // hidden.
        Time.Pass(0.1f);
        Assert.Contains(stoneBar, bar.afflictions);
        Assert.False(stoneBar.gameObject.activeSelf);

        Item book = Track(GamePrefabs.SpawnItem(15027, player));
        // Using the spawned item turns the player to stone, so the curse bar appears with a 0.1
        // curse giving 40 width. The stamina fill and backing colours change.
        book.StartUsePrimary();
        Time.Pass(0.1f);
        Assert.True(stoneBar.gameObject.activeSelf);
        Assert.Equal(40f, stoneBar.rtf.sizeDelta.x, 3);
        Assert.Same(Plugin.StoneCurseIcon, stoneBar.icon.sprite);
        Assert.Equal("Hunger", hunger.icon.sprite.name);
        Assert.NotEqual(StaminaBar.StaminaColor, fill.color);
        Assert.Equal(0.055f, bar.backing.color.r, 3);

        // Hunger 0.5 gives 200 at the same 400-per-unit scale, and recomputing the bars keeps the
        // curse bar at 40.
        player.refs.afflictions.SetStatus(Hunger, 0.5f);
        bar.ChangeBar();
        stoneBar.ChangeAffliction(bar);
        Assert.Equal(200f, hunger.size, 3);
        Assert.Equal(40f, stoneBar.size, 3);

        // Using the item again ends the stone state, hiding the bar and restoring the stamina
        // colour.
        book.StartUsePrimary();
        Time.Pass(0.1f);
        Assert.False(stoneBar.gameObject.activeSelf);
        Assert.Equal(StaminaBar.StaminaColor, fill.color);
    }

    [Fact]
    public void FirstPersonCameraHidesTheStoneBody()
    {
        Character player = StonePlayer();
        Material body = player.refs.hideTheBody.body.sharedMaterial;
        Material head = player.refs.hideTheBody.headRend.sharedMaterial;
        // A camera at the head ghosts both body and head, and four units away it ghosts neither.
        Camera camera = NewCamera("Camera", player.Head);
        camera.Render();
        Assert.Equal(new[] { 1f, 1f }, new[] { body.GetFloat("_VertexGhost"), head.GetFloat("_VertexGhost") });
        camera.transform.position = player.Head + new Vector3(0f, 0f, 4f);
        camera.Render();
        Assert.Equal(new[] { 0f, 0f }, new[] { body.GetFloat("_VertexGhost"), head.GetFloat("_VertexGhost") });

        // With the full-body option on, only the head is ghosted from the head position.
        FullBodyMod.FullBodyPlugin.ModEnabled.Value = true;
        camera.transform.position = player.Head;
        camera.Render();
        Assert.Equal(new[] { 0f, 1f }, new[] { body.GetFloat("_VertexGhost"), head.GetFloat("_VertexGhost") });

        // Once the stone state ends, rendering no longer writes _VertexGhost, so the value set by
        // hand stays.
        Sync(player).RequestSetStoneState(false);
        body.SetFloat("_VertexGhost", 0.5f);
        camera.Render();
        Assert.Equal(0.5f, body.GetFloat("_VertexGhost"));
    }

    [Fact]
    public void MirrorsShowTheStoneBody()
    {
        Character player = StonePlayer();
        Renderer body = player.refs.hideTheBody.body;
        Camera eye = NewCamera("Eye", player.Head);
        eye.Render();
        // A camera named MirrorCamera with a Mirror component renders the body unghosted, and the
        // value is back to 1 afterwards.
        Camera mirror = NewCamera("MirrorCamera", player.Head + new Vector3(0f, 0f, 3f), typeof(Camera), typeof(Probe), typeof(Mirror));
        Probe probe = mirror.GetComponent<Probe>();
        probe.target = body;
        mirror.Render();
        Assert.Equal(0f, probe.seen);
        Assert.Equal(1f, body.sharedMaterial.GetFloat("_VertexGhost"));

        // A MirrorReflection's reflection camera gets the same treatment as the mirror camera.
        Track(new GameObject("Reflection", typeof(MirrorReflection))).GetComponent<MirrorReflection>().reflectionCamera = NewCamera("ReflectionCamera", Vector3.zero);
        mirror.Render();
        Assert.Equal(0f, probe.seen);
        Assert.Equal(1f, body.sharedMaterial.GetFloat("_VertexGhost"));

        MirrorCameraScript broken = Track(new GameObject("Broken", typeof(MirrorCameraScript))).GetComponent<MirrorCameraScript>();
        // RenderMirror throws without a mirror camera but leaves the ghost value at 1, and works
        // once one is assigned.
        Assert.Throws<System.NullReferenceException>(broken.RenderMirror);
        Assert.Equal(1f, body.sharedMaterial.GetFloat("_VertexGhost"));
        broken.mirrorCamera = mirror;
        probe.seen = -1f;
        broken.RenderMirror();
        Assert.Equal(0f, probe.seen);
        Assert.Equal(1f, body.sharedMaterial.GetFloat("_VertexGhost"));

        // At six units every ghostable material on the player clears, and back at the head all
        // four are set again.
        eye.transform.position = player.Head + new Vector3(0f, 0f, 6f);
        eye.Render();
        Assert.Equal(new[] { 0f, 0f, 0f, 0f }, Ghosts(player));
        eye.transform.position = player.Head;
        eye.Render();
        Assert.Equal(new[] { 1f, 1f, 1f, 1f }, Ghosts(player));
    }

    /// <summary>
    /// Gathers _VertexGhost from every material on the player that has it, including those on
    /// inactive renderers.
    /// </summary>
    private static float[] Ghosts(Character player) => player.GetComponentsInChildren<Renderer>(true)
        .SelectMany(renderer => renderer.sharedMaterials)
        .Where(material => material.HasProperty("_VertexGhost"))
        .Select(material => material.GetFloat("_VertexGhost")).ToArray();

    [Fact]
    public void ANewLookKeepsTheStoneAndShowsAfterwards()
    {
        Character player = StonePlayer();
        Renderer body = player.refs.hideTheBody.body;
        Color look = new Color(0.2f, 0.3f, 0.9f);
        // A look change while stone keeps the stone body material, and the new skin colour shows
        // in the property block once the stone state ends.
        player.refs.customization.OnPlayerDataChange(look);
        Assert.True(StoneTransformation.IsTransformed(player));
        Assert.Equal("BookOfStones_Body", body.sharedMaterial.name);

        Sync(player).RequestSetStoneState(false);
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        body.GetPropertyBlock(block, 0);
        Assert.Equal("M_Player", body.sharedMaterial.name);
        Assert.Equal(look, block.GetColor("_SkinColor"));
    }

    [Fact]
    public void LocalCharacterLogsItsMeshes()
    {
        // Spawning the local player logs each mesh, while a character spawned for another Photon
        // player logs nothing.
        Assert.Contains("MESH: Body | Vertices: 4 | UV0: True | UV1: False", Log(() => Player()));
        Assert.DoesNotContain("MESH:", Log(() => Track(GamePrefabs.SpawnPlayer(PhotonNetwork.LocalPlayer, new Player(2)))));
    }
}
