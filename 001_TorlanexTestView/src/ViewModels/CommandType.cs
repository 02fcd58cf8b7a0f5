/*
 * The panel commands of the FRR/FAR screen. None is the starting value that no command uses, so
 * the first command always changes CurrentCommandType. A capture's end sends its CommandType in
 * FRRFARTestCompleteMessage.Type, where a FAR/FRR run sends ControlType.FARFRR (54), so the values
 * stay below that.
 */
namespace Torlanex.TestView.ViewModels
{
    public enum CommandType
    {
        None = 0,
        CaptureSample,
        CaptureTemplate,
        FAR,
        FRR,
        LookupSamples,
        EnrollPictureAsTemplate,
        Info,
        Settings,
        MoreCommands,
        ImportEvk
    }
}
