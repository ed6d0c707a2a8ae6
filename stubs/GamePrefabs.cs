// Stand-in for the game's prefabs and scene (not a class of the game): the one place that builds
// what the game would load, a player with its parts, the HUD and camera, and items by ID.
using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

public static class GamePrefabs
{
    /// <summary>
    /// Item prefabs by item ID, as the game's item database holds them.
    /// </summary>
    public static readonly Dictionary<ushort, Item> Items = new Dictionary<ushort, Item>();

    private static GameObject Child(Transform parent, string name, params Type[] components)
    {
        GameObject child = new GameObject(name, components);
        child.transform.SetParent(parent, false);
        return child;
    }

    /// <summary>
    /// A flat square of the given side, mapped once onto the whole UV square.
    /// </summary>
    private static Mesh Square(string name, float side) => new Mesh
    {
        name = name,
        vertices = new[] { Vector3.zero, new Vector3(side, 0f, 0f), new Vector3(0f, side, 0f), new Vector3(side, side, 0f) },
        uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) },
        triangles = new[] { 0, 2, 1, 2, 3, 1 }
    };

    private static SkinnedMeshRenderer BodyRenderer(Transform parent, string name, float side, Material material)
    {
        SkinnedMeshRenderer renderer = Child(parent, name, typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = Square(name + "Mesh", side);
        renderer.sharedMaterial = material;
        return renderer;
    }

    /// <summary>
    /// Spawns one client's copy of a player. The owner's copy is local; another client's copy
    /// shares the view ID of the owner's.
    /// </summary>
    public static Character SpawnPlayer(Player owner = null, Player client = null, int viewID = 0)
    {
        GameObject root = new GameObject("Player");
        root.SetActive(false);
        PhotonView view = root.AddComponent<PhotonView>();
        view.ViewID = viewID != 0 ? viewID : PhotonNetwork.AllocateViewID();
        // This stub's view takes Owner and Client by direct assignment; PUN's PhotonView has no
        // Client member.
        view.Owner = owner ?? PhotonNetwork.LocalPlayer;
        view.Client = client ?? PhotonNetwork.LocalPlayer;

        // This stub builds the shader from a name and a property list; Unity gives Shader no
        // public constructor, and shaders come from Shader.Find or from loaded assets.
        Material skin = new Material(new Shader("Game/Character", new[] { ("_SkinColor", ShaderPropertyType.Color) })) { name = "M_Player" };
        CharacterRefs refs = new CharacterRefs
        {
            afflictions = root.AddComponent<CharacterAfflictions>(),
            customization = root.AddComponent<CharacterCustomization>(),
            hideTheBody = root.AddComponent<HideTheBody>(),
            ragdoll = new CharacterRagdoll()
        };
        refs.customization.refs = new CustomizationRefs
        {
            mainRenderer = BodyRenderer(root.transform, "Scout", 1f, skin),
            shorts = BodyRenderer(root.transform, "Shorts", 1f, skin),
            skirt = BodyRenderer(root.transform, "Skirt", 1f, skin)
        };
        refs.hideTheBody.body = BodyRenderer(root.transform, "Body", 2f, skin);
        refs.hideTheBody.headRend = BodyRenderer(root.transform, "Head", 0.5f, skin);

        Bodypart torso = Child(root.transform, "Torso", typeof(Rigidbody), typeof(Bodypart)).GetComponent<Bodypart>();
        torso.Rig = torso.GetComponent<Rigidbody>();
        refs.ragdoll.partDict[BodypartType.Torso] = torso;

        Character character = root.AddComponent<Character>();
        character.refs = refs;
        refs.afflictions.character = character;
        root.AddComponent<CharacterMovement>().character = character;
        root.AddComponent<CharacterClimbing>().character = character;

        root.SetActive(true);
        refs.customization.OnPlayerDataChange(new Color(0.8f, 0.6f, 0.5f));
        return character;
    }

    /// <summary>
    /// The HUD with its stamina bar and Hunger bar, the main camera and the interaction raycaster.
    /// </summary>
    public static void SpawnScene()
    {
        GameObject gui = new GameObject("GUIManager");
        gui.SetActive(false);
        GUIManager manager = gui.AddComponent<GUIManager>();
        manager.petrifySVFXFull = Child(gui.transform, "PetrifySVFXFull", typeof(ScreenVFX)).GetComponent<ScreenVFX>();
        manager.petrifySVFX2Full = Child(gui.transform, "PetrifySVFX2Full", typeof(ScreenVFX)).GetComponent<ScreenVFX>();

        Transform bars = Child(gui.transform, "Bars", typeof(RectTransform)).transform;
        GameObject barObject = Child(bars, "StaminaBar", typeof(RectTransform), typeof(StaminaBar));
        StaminaBar bar = barObject.GetComponent<StaminaBar>();
        bar.staminaBar = (RectTransform)Child(barObject.transform, "Stamina", typeof(RectTransform), typeof(Image)).transform;
        bar.backing = Child(barObject.transform, "Backing", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        bar.fullBar = (RectTransform)Child(barObject.transform, "FullBar", typeof(RectTransform)).transform;
        bar.fullBar.sizeDelta = new Vector2(400f, 20f);
        Transform outline = Child(Child(barObject.transform, "OutlineMask", typeof(RectTransform)).transform, "Outline", typeof(RectTransform)).transform;
        Child(outline, "OutlineImage", typeof(RectTransform), typeof(Image));
        Child(outline, "OutlineCap", typeof(RectTransform), typeof(Image));

        GameObject hunger = Child(bars, "Hunger", typeof(RectTransform), typeof(BarAffliction));
        BarAffliction hungerBar = hunger.GetComponent<BarAffliction>();
        hungerBar.afflictionType = CharacterAfflictions.STATUSTYPE.Hunger;
        hungerBar.rtf = (RectTransform)hunger.transform;
        hungerBar.icon = Child(hunger.transform, "Icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        // This stub's Sprite is made directly and holds only a name; Unity makes a sprite with
        // Sprite.Create or loads it as an asset.
        hungerBar.icon.sprite = new Sprite { name = "Hunger" };
        foreach (string part in new[] { "Outline", "Fill", "Shadow" }) Child(hunger.transform, part, typeof(RectTransform), typeof(Image));
        bar.afflictions = new[] { hungerBar };
        manager.bar = bar;

        Child(gui.transform, "MainCamera", typeof(Camera), typeof(MainCamera));
        Child(gui.transform, "Interaction", typeof(Interaction));
        gui.SetActive(true);
    }

    /// <summary>
    /// An inactive item prefab with a renderer whose second material slot is the crystal.
    /// </summary>
    public static Item CreateItem(string name, ushort itemID, params Type[] actions)
    {
        GameObject prefab = new GameObject(name);
        prefab.SetActive(false);
        prefab.AddComponent<PhotonView>();
        Item item = prefab.AddComponent<Item>();
        item.itemID = itemID;
        item.rig = prefab.AddComponent<Rigidbody>();
        Shader shader = new Shader("Game/Item", new[] { ("_Color", ShaderPropertyType.Color) });
        Material crystal = new Material(shader) { name = name + "_Crystal" };
        crystal.SetColor("_Color", new Color(0.2f, 0.5f, 1f));
        prefab.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(shader) { name = name + "_Base" }, crystal };
        foreach (Type action in actions) prefab.AddComponent(action);
        return item;
    }

    public static Item SpawnItem(ushort itemID, Character holder) => SpawnItem(Items[itemID], holder);

    /// <summary>
    /// Spawns the item into the holder's hands; with no holder it lies at the given place.
    /// </summary>
    public static Item SpawnItem(Item prefab, Character holder, Vector3 position = default)
    {
        Item item = UnityEngine.Object.Instantiate(prefab);
        PhotonView view = item.GetComponent<PhotonView>();
        view.ViewID = PhotonNetwork.AllocateViewID();
        if (holder != null)
        {
            view.Owner = holder.photonView.Owner;
            view.Client = holder.photonView.Client;
            item.holderCharacter = holder;
            holder.data.currentItem = item;
            position = holder.Head;
        }
        item.transform.position = position;
        item.gameObject.SetActive(true);
        return item;
    }
}
