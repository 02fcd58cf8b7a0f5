/*
 * A right-panel content: Enter starts its job (FAR and FRR pass the ControlType to run), Leave
 * stops it when the panel closes.
 */
namespace Torlanex.TestView.RightContent
{
    public interface IRightContent
    {
        void Enter(object state = null);

        void Leave();
    }
}
