// Stand-in for the Fidelity laser that FidelityPort drives: the ETX dialect (EtxLaser) with the
// prompt FIDELITY> and its echo and prompt settings under OS: (OS:ECHO, OS:PROMPT).
namespace Stubs
{
    public class FidelityLaser : EtxLaser
    {
        public FidelityLaser() : base("FIDELITY", "OS:", "3.1.4")
        {
        }
    }
}
