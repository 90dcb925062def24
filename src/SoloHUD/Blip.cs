using UnityEngine;

namespace SoloHUD;

/// <summary>One radar marker: a world position with its colour.</summary>
internal struct Blip
{
    /// <summary>
    /// Blip is a struct, so assigning or passing one copies both fields.
    /// </summary>
    public Vector3 WorldPos;
    public Color Color;
}
