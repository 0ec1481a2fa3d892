/*
 * Four search filter choices: admitted, outstanding, all, and left.
 */
namespace Fennorix
{
    public enum SearchFlags
    {
        Admitted,
        Outstanding,
        All,
        Left
    }
}
