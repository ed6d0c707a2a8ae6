/*
 * Item action that toggles the local player's stone form. It reads the current state from
 * StoneTransformation and asks the character's StoneTransformationSync component to switch to the
 * opposite state.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

public class Action_BecomeStone : ItemAction
{
    
    public override void RunAction()
    {
        Debug.Log("[Book Of Stones] Action_BecomeStone.RunAction called!");

        if (character == null)
        {
            Debug.LogError("[Book Of Stones] Character is NULL!");
            return;
        }

        // Only the owning client sends the request; remote copies of the character stop here.
        if (!character.IsLocal)
        {
            return;
        }

        StoneTransformationSync sync =
            character.GetComponent<StoneTransformationSync>();

        if (sync == null)
        {
            Debug.LogError("[Book Of Stones] StoneTransformationSync not found!");
            return;
        }

        bool wantsStone =
            !StoneTransformation.IsTransformed(character);

        sync.RequestSetStoneState(wantsStone);
    }
}
