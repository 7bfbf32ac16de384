/*
 * Permits an action when each party is alive or allowed dead by its flag, and distance is finite
 * and within zero to range.
 */
namespace VikingRevival.Core
{
    public static class AuthorityRange
    {
        public static bool Allows(bool sourceDead, bool targetDead, double distance, double range, bool deadTarget = false, bool deadSource = false) =>
            (deadSource || !sourceDead) && (deadTarget || !targetDead) && !double.IsNaN(distance) && !double.IsInfinity(distance) && distance >= 0 && distance <= range;
    }
}
