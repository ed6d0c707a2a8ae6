using UnityEngine;

/// <summary>
/// Updates the character root matrices of a transformed character's stone material every frame.
/// </summary>
public sealed class StoneMatrixUpdater : MonoBehaviour
{
    /// <summary>
    /// Removes itself once the character is gone or no longer transformed.
    /// </summary>
    private Character character;

    public void Initialize(Character target)
    {
        character = target;
    }

    /// <summary>
    /// LateUpdate sends the matrices after the frame's Update has moved the character.
    /// </summary>
    private void LateUpdate()
    {
        if (character == null)
        {
            Destroy(this);
            return;
        }

        if (!StoneTransformation.IsTransformed(character))
        {
            Destroy(this);
            return;
        }

        StoneTransformation.UpdateCharacterRootMatrices(character);
    }
}
