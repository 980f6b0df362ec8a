/*
 * An event's quake hazard at a location: for each cover, the mean damage ratio and the claim
 * chance, plus a liquefaction potential.
 */
using System.Collections.Generic;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators
{
    internal class EventQuakeHazard : EventHazardBase
    {
        public Dictionary<EnumCover, float> Damage;

        public Dictionary<EnumCover, float> Claims;

        public int LiquefactionPotential;

        public int CellIdId;
    }
}
