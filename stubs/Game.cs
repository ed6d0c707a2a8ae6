// Stand-in for the game's own classes that the plug-in patches or calls. Each does a small,
// observable thing of its own, so that a patch that skips or changes it shows in the result; the
// parameter names are the ones the patches bind to.
using System;
using System.Collections.Generic;
using System.Linq;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace Peak.Afflictions
{
    public class Affliction
    {
        public enum AfflictionType { Bingbong, BingBongShield, HealAll, Invincibility, RadiateInfiniteStam, Other }

        public AfflictionType type = AfflictionType.Other;

        public virtual AfflictionType GetAfflictionType() => type;
    }

    public class Affliction_HealAll : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.HealAll;
    }

    public class Affliction_Invincibility : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.Invincibility;
    }

    public class Affliction_RadiateInfiniteStam : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.RadiateInfiniteStam;
    }
}

public static class Ascents
{
    public static int currentAscent;
    public static float etcDamageMultiplier = 1f;
}

public static class LocalizedText
{
    public static Dictionary<string, List<string>> mainTable = new Dictionary<string, List<string>>();

    public static string GetNameIndex(string itemName) => "NAME_" + itemName.ToUpperInvariant();
}

public class CharacterData
{
    public float currentStamina = 1f;
    public float extraStamina;
    public int petrifyAmount;
    public bool dead;
    public bool isSkeleton;
    public Item currentItem;

    public void SetPetrify(int amount) => petrifyAmount = Mathf.Clamp(amount, 0, 100);
}

public class CharacterRefs
{
    public CharacterAfflictions afflictions;
    public CharacterCustomization customization;
    public HideTheBody hideTheBody;
    public CharacterRagdoll ragdoll;
}

public class Character : MonoBehaviourPunCallbacks
{
    public static Character localCharacter;
    public static Character observedCharacter;

    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();

    public bool IsLocal => photonView != null && photonView.IsMine;

    public Vector3 Head => transform.position + new Vector3(0f, 1.6f, 0f);

    private void Awake()
    {
        if (!IsLocal) return;
        localCharacter = this;
        observedCharacter = this;
    }

    /// <summary>
    /// Every status takes its share off the full bar of 1.
    /// </summary>
    public float GetMaxStamina() => Mathf.Max(0f, 1f - refs.afflictions.statusSum);

    public void UseStamina(float usage, bool useBonusStamina = true, bool fromRPC = false)
    {
        if (useBonusStamina)
        {
            float fromBonus = Mathf.Min(data.extraStamina, usage);
            data.extraStamina -= fromBonus;
            usage -= fromBonus;
        }
        data.currentStamina = Mathf.Max(0f, data.currentStamina - usage);
    }

    public void AddStamina(float add) => data.currentStamina = Mathf.Min(GetMaxStamina(), data.currentStamina + add);

    public void ClampStamina() => data.currentStamina = Mathf.Clamp(data.currentStamina, 0f, GetMaxStamina());

    public void SetExtraStamina(float amount) => data.extraStamina = amount;

    public void RPCA_ReviveAtPosition(Vector3 position, bool applyStatus, int segmentIndex)
    {
        data.dead = false;
        transform.position = position;
    }
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Curse, Drowsy, Weight, Hot, Thorns, Petrify, Infection, Stamina, Voided }

    public Character character;
    public List<Affliction> afflictionList = new List<Affliction>();

    /// <summary>
    /// The last status sound and particle effect played.
    /// </summary>
    public STATUSTYPE? lastSFX, lastParticle;

    private readonly float[] currentStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];

    public float statusSum => currentStatuses.Sum();

    public float GetCurrentStatus(STATUSTYPE statusType) => currentStatuses[(int)statusType];

    public bool AddStatus(STATUSTYPE statusType, float amount, bool fromRPC = false)
    {
        if (amount <= 0f) return false;
        Set(statusType, GetCurrentStatus(statusType) + amount);
        PushStatuses();
        return true;
    }

    public void SetStatus(STATUSTYPE statusType, float amount, bool pushStatus = true)
    {
        Set(statusType, amount);
        if (pushStatus) PushStatuses();
    }

    private void Set(STATUSTYPE statusType, float amount)
    {
        currentStatuses[(int)statusType] = Mathf.Clamp01(amount);
        character.ClampStamina();
    }

    /// <summary>
    /// Statuses are not sent anywhere in the stand-in.
    /// </summary>
    public void PushStatuses(Photon.Realtime.Player player = null) { }

    public void AddAffliction(Affliction affliction, bool fromRPC = false) => afflictionList.Add(affliction);

    public bool HasAfflictionType(Affliction.AfflictionType afflictionType, out Affliction affliction)
    {
        affliction = afflictionList.FirstOrDefault(a => a.GetAfflictionType() == afflictionType);
        return affliction != null;
    }

    public void RemoveAffliction(Affliction affliction, bool fromRPC = false, bool playEffect = true) => afflictionList.Remove(affliction);

    public void AddPetrify(int petrify) => character.data.SetPetrify(character.data.petrifyAmount + petrify);

    private void StatusSFX(STATUSTYPE statusType, float volume) => lastSFX = statusType;

    public void PlayParticle(STATUSTYPE statusType) => lastParticle = statusType;

    /// <summary>
    /// Weight comes from the item in the character's hands.
    /// </summary>
    private void UpdateWeight() =>
        SetStatus(STATUSTYPE.Weight, character.data.currentItem != null ? character.data.currentItem.carryWeight * 0.025f : 0f);
}

public class CustomizationRefs
{
    public Renderer mainRenderer;
    public Renderer shorts;
    public Renderer skirt;
}

public class CharacterCustomization : MonoBehaviour
{
    private static readonly int SkinColor = Shader.PropertyToID("_SkinColor");

    public CustomizationRefs refs = new CustomizationRefs();

    /// <summary>
    /// Puts the player's chosen skin colour on each material slot of the body renderers.
    /// </summary>
    public void OnPlayerDataChange(Color skinColor)
    {
        foreach (SkinnedMeshRenderer renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            block.SetColor("_SkinColor", skinColor);
            for (int i = 0; i < renderer.sharedMaterials.Length; i++) renderer.SetPropertyBlock(block, i);
        }
    }
}

public class HideTheBody : MonoBehaviour
{
    public SkinnedMeshRenderer body, headRend, sash, medal;
    public SkinnedMeshRenderer[] costumes = new SkinnedMeshRenderer[0];
}

public enum BodypartType { Hip, Torso, Head }

public class Bodypart : MonoBehaviour
{
    public Rigidbody Rig;
}

public class CharacterRagdoll
{
    public Dictionary<BodypartType, Bodypart> partDict = new Dictionary<BodypartType, Bodypart>();
}

/// <summary>
/// The host sets fallDamage when the character lands; the next frame's check applies it as Injury.
/// </summary>
public abstract class FallDamageCheck : MonoBehaviour
{
    public Character character;
    public float fallDamage;

    protected void ApplyFall()
    {
        if (fallDamage <= 0f) return;
        character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, fallDamage);
        fallDamage = 0f;
    }
}

public class CharacterMovement : FallDamageCheck
{
    private void Update() => CheckFallDamage();

    private void CheckFallDamage() => ApplyFall();
}

public class CharacterClimbing : FallDamageCheck
{
    private void Update() => CheckFallDamage();

    private void CheckFallDamage() => ApplyFall();
}

public interface IInteractible { }

public class Item : MonoBehaviourPun, IInteractible
{
    [Flags]
    public enum ItemTags { None = 0, DoNotLog = 1, DoNotClone = 2, Mystical = 4 }

    public ushort itemID;
    public ItemTags itemTags;
    public Character holderCharacter;
    public Rigidbody rig;
    public int carryWeight = 1;

    public bool CanUsePrimary() => holderCharacter != null && !holderCharacter.data.dead;

    /// <summary>
    /// A usable item runs its actions.
    /// </summary>
    public void StartUsePrimary()
    {
        if (!CanUsePrimary()) return;
        foreach (ItemActionBase action in GetComponents<ItemActionBase>()) action.RunAction();
    }
}

public class ItemActionBase : MonoBehaviour
{
    public Item item;

    private void Awake() => item = GetComponent<Item>();

    public virtual void RunAction() { }
}

public class ItemAction : ItemActionBase
{
    public Character character => item.holderCharacter;
}

public class Action_SuperJumpAmulet : ItemAction
{
    public override void RunAction() => character.transform.position = character.transform.position + Vector3.up * 10f;
}

public class Action_ModifyStatus : ItemAction
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float changeAmount;

    public override void RunAction() => character.refs.afflictions.AddStatus(statusType, changeAmount);
}

public class Action_HealingGem : ItemAction
{
    public override void RunAction() => character.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Injury, 0f);
}

public class Action_ApplyAffliction : ItemAction
{
    public Affliction affliction = new Affliction_RadiateInfiniteStam();

    public override void RunAction() => character.refs.afflictions.AddAffliction(affliction);
}

public class Action_CloneSelectedItem : ItemAction
{
    public float range = 4f;
    public int petrify = 10;
    public int petrifyMystical = 30;

    /// <summary>
    /// The shots this item has fired, with the last target.
    /// </summary>
    public int shots;
    public Vector3 lastTarget;

    /// <summary>
    /// Petrifies the holder by the cost of the item in view and shoots at it.
    /// </summary>
    public override void RunAction()
    {
        Interaction.instance.DoInteractableRaycasts(out IInteractible result, range, false);
        Item target = result as Item;
        if (target != null) character.refs.afflictions.AddPetrify(target.itemTags.HasFlag(Item.ItemTags.Mystical) ? petrifyMystical : petrify);
        item.photonView.RPC("RPCA_Shoot", RpcTarget.All, target != null ? target.transform.position : transform.position, target != null);
    }

    [PunRPC]
    public void RPCA_Shoot(Vector3 target, bool hit)
    {
        shots++;
        lastTarget = target;
    }
}

public class Interaction : MonoBehaviour
{
    public static Interaction instance;

    private void Awake() => instance = this;

    /// <summary>
    /// Finds the nearest item lying in front of the main camera within range.
    /// </summary>
    public void DoInteractableRaycasts(out IInteractible interactableResult, float maxDistance, bool includeHeld)
    {
        Transform view = MainCamera.instance.transform;
        interactableResult = FindObjectsOfType<Item>()
            .Where(i => i.holderCharacter == null && i.gameObject.activeInHierarchy)
            .Where(i => Vector3.Distance(i.transform.position, view.position) <= maxDistance)
            .Where(i => Vector3.Angle(view.forward, i.transform.position - view.position) < 10f)
            .OrderBy(i => Vector3.Distance(i.transform.position, view.position))
            .FirstOrDefault();
    }
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;

    private void Awake() => instance = this;
}

public class ScreenVFX : MonoBehaviour
{
    public bool playing;

    public void Play(float intensity, bool loop) => playing = true;

    public void EndFX() => playing = false;
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public StaminaBar bar;
    public ScreenVFX petrifySVFXFull, petrifySVFX2Full;

    private void Awake() => instance = this;
}

public class StaminaBar : MonoBehaviour
{
    public static readonly Color StaminaColor = new Color(0.9f, 0.8f, 0.2f);

    public RectTransform staminaBar;
    public RectTransform fullBar;
    public Image backing;
    public BarAffliction[] afflictions = new BarAffliction[0];

    private void Start() => ChangeBar();

    /// <summary>
    /// The fill follows the observed character's stamina, in its own colour.
    /// </summary>
    private void Update()
    {
        Character character = Character.observedCharacter;
        if (character == null) return;
        staminaBar.sizeDelta.x = character.data.currentStamina * fullBar.sizeDelta.x;
        staminaBar.GetComponent<Image>().color = StaminaColor;
    }

    public void ChangeBar()
    {
        foreach (BarAffliction affliction in afflictions) affliction.ChangeAffliction(this);
    }
}

public class BarAffliction : MonoBehaviour
{
    public CharacterAfflictions.STATUSTYPE afflictionType;
    public Image icon;
    public RectTransform rtf;
    public float size;

    /// <summary>
    /// Sizes the bar from the observed character's status and shows it only while it has one.
    /// </summary>
    public void ChangeAffliction(StaminaBar bar)
    {
        Character character = Character.observedCharacter;
        if (character == null) return;
        size = character.refs.afflictions.GetCurrentStatus(afflictionType) * bar.fullBar.sizeDelta.x;
        gameObject.SetActive(size > 0.01f);
    }

    private void Update() => rtf.sizeDelta.x = size;
}

public class Mirror : MonoBehaviour
{
    public bool rendering;

    private void OnPreRender() => rendering = true;

    private void OnPostRender() => rendering = false;
}

public class MirrorCameraScript : MonoBehaviour
{
    public Camera mirrorCamera;

    private void LateUpdate() => RenderMirror();

    public void RenderMirror() => mirrorCamera.Render();
}

public class MirrorReflection : MonoBehaviour
{
    private static bool insideRendering;

    public Camera reflectionCamera;

    /// <summary>
    /// Renders the reflection camera once, not again from inside its own render.
    /// </summary>
    public void OnWillRenderObject()
    {
        if (insideRendering) return;
        insideRendering = true;
        try
        {
            reflectionCamera.Render();
        }
        finally
        {
            insideRendering = false;
        }
    }
}
