using UnityEngine;

/// <summary>A component that looks sprites up by name, such as the reticle choices of SetReticlePref.</summary>
public interface ISpriteHolder
{
    Sprite GetSprite(string name);
}
