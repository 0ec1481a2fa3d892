/*
 * Contract with Init, whose optional reconstitute flag defaults to false, and Signout.
 */
namespace Fennorix
{
    public interface IMobileServices
    {
        void Init(bool reconstitute = false);

        void Signout();
    }
}
