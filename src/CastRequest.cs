using HarmonyLib;
using System.Reflection.Emit;

namespace SkeletonChoice
{
    /// <summary>
    /// Mode and Caster are fixed at creation; Spirit and SelectedCount remain writable.
    /// </summary>
    internal sealed class CastRequest
    {
        internal readonly SummonMode Mode;
        internal readonly Player Caster;

        internal SpiritCast Spirit;
        internal int SelectedCount;

        internal CastRequest(SummonMode mode, Player caster)
        {
            Mode = mode;
            Caster = caster;
        }
    }
}
