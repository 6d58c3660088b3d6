// Stand-in for the RapidSeed seed laser that RapidSeedPort drives: the ETX dialect (EtxLaser)
// with the prompt SEED> and its echo and prompt settings under SYS: (SYS:ECHO, SYS:PROMPT).
namespace Stubs
{
    public class RapidSeedLaser : EtxLaser
    {
        public RapidSeedLaser() : base("SEED", "SYS:", "1.8.0")
        {
        }
    }
}
