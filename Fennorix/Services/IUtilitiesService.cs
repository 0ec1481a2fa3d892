/*
 * Contract with one method that toggles the flashlight on or off.
 */
namespace Fennorix.Services
{
	public interface IUtilitiesService
	{
		void ToggleFlashLight();
	}
}
