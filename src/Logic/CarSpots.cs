using System;

namespace Overtime.Logic;

/// <summary>
/// The two places at a stopped car a player can work from, measured in the car's frame: sideways
/// from its middle and along it, the hood towards its front and the trunk at its back.
/// </summary>
public static class CarSpots
{
    /// <summary>How far past the car's end a player may stand and still reach it.</summary>
    public const float EndReach = 1.5f;

    /// <summary>How far inside the car's end the spot starts.</summary>
    public const float EndInset = 0.3f;

    /// <summary>How squarely the view must point along the car, flat: within about 60°.</summary>
    public const float MinFacing = 0.5f;

    /// <summary>
    /// The spot the camera is at and looking into: at the front end looking back along the car is
    /// the hood, at the back end looking forward is the trunk, anything else neither.
    /// </summary>
    public static CarSpot At(float side, float along, float lookSide, float lookAlong, float halfLength, float halfWidth)
    {
        if (!(Math.Abs(side) <= halfWidth)) return CarSpot.Neither;
        float look = (float)Math.Sqrt(lookSide * lookSide + lookAlong * lookAlong);
        if (look <= 0f) return CarSpot.Neither;
        float towards = lookAlong / look;

        float fromEnd = Math.Abs(along) - halfLength;
        if (fromEnd < -EndInset || fromEnd > EndReach) return CarSpot.Neither;
        if (along > 0 && towards <= -MinFacing) return CarSpot.Hood;
        if (along < 0 && towards >= MinFacing) return CarSpot.Trunk;
        return CarSpot.Neither;
    }

    /// <summary>
    /// The spot a player stands at, by position alone, with <paramref name="slack"/> metres of
    /// give all round: the front half is the hood's, the back half the trunk's.
    /// </summary>
    public static CarSpot Where(float side, float along, float halfLength, float halfWidth, float slack)
    {
        slack = Math.Max(0f, slack);
        if (!(Math.Abs(side) <= halfWidth + slack) || !(Math.Abs(along) <= halfLength + EndReach + slack))
            return CarSpot.Neither;
        if (Math.Abs(along) < Math.Max(0f, halfLength - EndInset - slack)) return CarSpot.Neither;
        return along > 0 ? CarSpot.Hood : along < 0 ? CarSpot.Trunk : CarSpot.Neither;
    }
}
