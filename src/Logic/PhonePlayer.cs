namespace Overtime.Logic;

/// <summary>A guest near the phone, as the host sees them: whether they have Overtime, where they stand and which way they face, flat.</summary>
public readonly struct PhonePlayer
{
    public PhonePlayer(int id, bool hasOvertime, float x, float z, float facingX, float facingZ)
    {
        Id = id;
        HasOvertime = hasOvertime;
        X = x;
        Z = z;
        FacingX = facingX;
        FacingZ = facingZ;
    }

    public int Id { get; }

    public bool HasOvertime { get; }

    public float X { get; }

    public float Z { get; }

    public float FacingX { get; }

    public float FacingZ { get; }
}
