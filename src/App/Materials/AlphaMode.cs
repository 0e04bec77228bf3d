namespace App.Materials
{
    /// <summary>
    /// XrgcMaterial.alphaMode as stored in the model: 0 = opaque, 1 = mask, 2 = blend.
    /// </summary>
    internal enum AlphaMode : byte
    {
        Opaque = 0,
        Mask = 1,
        Blend = 2,
    }
}
