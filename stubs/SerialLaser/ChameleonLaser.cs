// Stand-in for a Chameleon Ti:Sapphire laser on a serial port that ChameleonPort drives (there is
// none on this machine), run by `mono Stubs.exe serial chameleon PORT`. It speaks the line
// dialect of LineLaser under the prompt CHAMELEON>.
namespace Stubs
{
    public class ChameleonLaser : LineLaser
    {
        protected override bool HeadsAnswersWithCommand
        {
            get { return false; }
        }

        protected override string Model
        {
            get { return "CHAMELEON"; }
        }
    }
}
