namespace Valsafen
{
    /// <summary>
    /// Which view a renderer of a VRM firstPerson mesh annotation is seen in.
    /// </summary>
    public enum VrmFirstPersonType
    {
        Auto,
        Both,
        FirstPersonOnly,
        ThirdPersonOnly
    }
}
