/*
 * Declares a one-method contract, Open, which takes no arguments and returns nothing.
 */
namespace Fennorix
{
    public interface IAppStoreService
    {
        void Open();
    }
}
