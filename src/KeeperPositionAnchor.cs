/*
 * Keeps a character's hip pinned horizontally to where it sat, relative to the character's
 * transform, when Attach ran. Each physics step, the horizontal gap is applied to all ragdoll
 * rigs, leaving vertical motion to physics.
 */
using Photon.Pun;
using UnityEngine;

namespace BingBongContracts;

internal sealed class KeeperPositionAnchor : MonoBehaviour
{
    private Character character;
    private Vector3 localHipAnchor;

    internal static void Attach(Character character)
    {
        var anchor = character.gameObject.AddComponent<KeeperPositionAnchor>();
        anchor.character = character;
        anchor.localHipAnchor = character.transform.InverseTransformPoint(character.refs.hip.Rig.position);
    }

    private void FixedUpdate()
    {
        var translation = transform.TransformPoint(localHipAnchor) - character.refs.hip.Rig.position;
        translation.y = 0f;
        if (translation.sqrMagnitude > 0f)
            character.refs.ragdoll.MoveAllRigsInDirection(translation);
    }
}
