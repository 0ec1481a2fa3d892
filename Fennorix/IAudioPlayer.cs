/*
 * Contract for three parameterless sound cues: success, error and beep.
 */
namespace Fennorix
{

	public interface IAudioPlayer
    {
        void PlaySuccess();
        void PlayError();
        void PlayBeep();
    }

}
