// Stand-in for the Talisker Compact laser that TaliskerCompactPort drives: the ETX dialect
// (EtxLaser) with the prompt RAPIDNX> and its echo and prompt settings under SYS:.
namespace Stubs
{
    public class TaliskerLaser : EtxLaser
    {
        public TaliskerLaser() : base("RAPIDNX", "SYS:", "2.6.2")
        {
        }
    }
}
