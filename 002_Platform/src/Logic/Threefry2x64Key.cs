/*
 * Two 64-bit words forming a Threefry 2x64 key.
 */
namespace Risk.Platform.Logic {
    internal struct threefry2x64_key_t {
        internal ulong v0;
        internal ulong v1;
    }
}
