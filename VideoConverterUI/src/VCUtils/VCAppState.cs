/*
 * Three numbered states: Startup, Idle and Converting, valued 0 to 2.
 */
namespace VCUtils
{
    public enum VCAppState
    {
        Startup = 0,
        Idle = 1,
        Converting = 2,
    }
}
