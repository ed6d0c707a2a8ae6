using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

public class Action_BecomeStone : ItemAction
{
    
    public override void RunAction()
    {
        UnityEngine.Debug.Log("[Book Of Stones] Action_BecomeStone.RunAction called!");

        Character character = this.character;

        if (character == null)
        {
            UnityEngine.Debug.LogError("[Book Of Stones] Character is NULL!");
            return;
        }

        // Only the owning client sends the request; the sync component carries the new state to
        // the other clients.
        if (!character.IsLocal)
        {
            return;
        }

        StoneTransformationSync sync =
            character.GetComponent<StoneTransformationSync>();

        if (sync == null)
        {
            UnityEngine.Debug.LogError("[Book Of Stones] StoneTransformationSync not found!");
            return;
        }

        // The book toggles, so reading it while in stone form asks to turn back.
        bool wantsStone =
            !StoneTransformation.IsTransformed(character);

        sync.RequestSetStoneState(wantsStone);
    }
}
