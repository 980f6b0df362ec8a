/*
 * Geographic scopes with fixed integer codes: a national scope at zero, then cities and regions.
 */
using Risk.Platform.Logic;

namespace Risk.Platform.Logic {
    public enum EnumGeographicScope
    {
        /// <summary>
        /// To be deprecated
        /// </summary>
        Australia = 0,
        Sydney = 1,
        SeQld = 2,
        Melbourne = 3,
        Adelaide = 4,
        Perth = 5,
        Canberra = 6
    }
}
