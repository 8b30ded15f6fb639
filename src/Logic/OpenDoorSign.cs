/*
 * Immutable value pairing an outside X/Z position with a noticed flag and an integer stage, each
 * fixed at construction.
 */
namespace Overtime.Logic;

public readonly struct OpenDoorSign
{
    public OpenDoorSign(double outsideX, double outsideZ, bool noticed, int stage)
    {
        OutsideX = outsideX;
        OutsideZ = outsideZ;
        Noticed = noticed;
        Stage = stage;
    }

    public double OutsideX { get; }

    public double OutsideZ { get; }

    public bool Noticed { get; }

    public int Stage { get; }
}
