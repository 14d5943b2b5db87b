/*
 * Start mode of a Windows service, plus NotFound for a missing service.
 */
namespace IxlaNo.WindowsService
{
    public enum WindowsServiceStartModes
    {
        Boot,
        System,
        Automatic,
        Manual,
        Disabled,
        NotFound
    }
}
