/*
 * Declares an empty public class in the voice namespace.
 */
namespace EvveTec.Launcher.Voice;

public class VoiceModule
{
}
