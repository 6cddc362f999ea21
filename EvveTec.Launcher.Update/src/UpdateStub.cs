/*
 * Empty placeholder class with no members, state or behaviour.
 */
namespace EvveTec.Launcher.Update;

public class UpdateStub
{
}
