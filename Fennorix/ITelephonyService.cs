/*
 * Contract with one method that returns a phone number as a string.
 */
namespace Fennorix
{
	public interface ITelephonyService
	{
		string GetMyPhoneNumber();
	}
}
